// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A dimension type; its text size is a parameter (TEXT_SIZE).</summary>
    public class DimensionType : ElementType
    {
        /// <summary>A linear dimension type with 2.5 mm text; used by tests.</summary>
        internal DimensionType()
        {
            AddParameter("Размер текста", StorageType.Double, BuiltInParameter.TEXT_SIZE).Set(2.5 / 304.8);
        }

        public DimensionStyleType StyleType { get; internal set; } = DimensionStyleType.Linear;
    }
}
