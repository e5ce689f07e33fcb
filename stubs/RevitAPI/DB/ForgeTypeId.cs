// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>An identifier of a spec, unit or group; compared by its TypeId string.</summary>
    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }

        public string TypeId { get; }

        public override bool Equals(object obj)
        {
            var other = obj as ForgeTypeId;
            return other != null && other.TypeId == TypeId;
        }

        public override int GetHashCode() { return TypeId.GetHashCode(); }

        public override string ToString() { return TypeId; }
    }
}
