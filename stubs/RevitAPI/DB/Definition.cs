// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A parameter definition: a name, a data type and a group.</summary>
    public class Definition
    {
        internal Definition(string name) { Name = name; }

        public string Name { get; }

        public BuiltInParameterGroup ParameterGroup { get; internal set; } = BuiltInParameterGroup.PG_DATA;

        /// <summary>The data type (SpecTypeId...); an empty id when none was given.</summary>
        internal ForgeTypeId DataType { get; set; } = new ForgeTypeId("");

        internal ForgeTypeId GroupType { get; set; } = new ForgeTypeId("");

        public ForgeTypeId GetDataType() { return DataType; }

        public ForgeTypeId GetGroupTypeId() { return GroupType; }

        private StorageType? _storageType;

        /// <summary>The storage a parameter of this definition gets: set by a test, else from the data type.</summary>
        internal StorageType StorageType
        {
            get
            {
                if (_storageType.HasValue) return _storageType.Value;
                var id = DataType == null ? "" : DataType.TypeId;
                if (id.Length == 0 || id == SpecTypeId.String.Text.TypeId) return StorageType.String;
                return id == SpecTypeId.Reference.Material.TypeId ? StorageType.ElementId : StorageType.Double;
            }
            set { _storageType = value; }
        }
    }
}
