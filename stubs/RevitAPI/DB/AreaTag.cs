// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>An area tag.</summary>
    public class AreaTag : SpatialElementTag
    {
        internal AreaTag(ElementId viewId, ElementId areaId, XYZ point) : base(viewId, areaId, point)
        {
        }

        public Area Area { get { return Document?.GetElement(TaggedElementId) as Area; } }

        internal override SpatialElementTag NewCopy(ElementId viewId, XYZ point)
        {
            return new AreaTag(viewId, TaggedElementId, point);
        }
    }
}
