// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>The type of a host object (wall, floor, roof, ceiling types); it keeps a layer structure.</summary>
    public class HostObjAttributes : ElementType
    {
        /// <summary>The type's layers; null for types without a layer structure.</summary>
        internal CompoundStructure Structure;

        /// <summary>A copy of the type's layers: changes apply only through SetCompoundStructure.</summary>
        public CompoundStructure GetCompoundStructure() { return Structure?.Copy(); }

        public void SetCompoundStructure(CompoundStructure structure) { Structure = structure?.Copy(); }
    }
}
