// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>An instance of a linked model: it keeps the linked document (null when unloaded) and its placement.</summary>
    public class RevitLinkInstance : Element
    {
        internal Document LinkDocument;

        internal Transform TotalTransform;

        public Document GetLinkDocument() { return LinkDocument; }

        /// <summary>A copy of the link's placement (identity when none was given).</summary>
        public Transform GetTotalTransform() { return (TotalTransform ?? Transform.Identity).Multiply(Transform.Identity); }

        internal override Document GeometryLinkDocument { get { return LinkDocument; } }

        internal override Transform GeometryLinkTransform { get { return GetTotalTransform(); } }
    }
}
