// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB.Mechanical
{
    /// <summary>A space tag.</summary>
    public class SpaceTag : SpatialElementTag
    {
        internal SpaceTag(ElementId viewId, ElementId spaceId, XYZ point) : base(viewId, spaceId, point)
        {
        }

        public Space Space { get { return Document?.GetElement(TaggedElementId) as Space; } }

        internal override SpatialElementTag NewCopy(ElementId viewId, XYZ point)
        {
            return new SpaceTag(viewId, TaggedElementId, point);
        }
    }
}
