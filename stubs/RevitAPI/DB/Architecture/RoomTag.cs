// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>A room tag.</summary>
    public class RoomTag : SpatialElementTag
    {
        internal RoomTag(ElementId viewId, ElementId roomId, XYZ point) : base(viewId, roomId, point)
        {
            Category = Category.Of(BuiltInCategory.OST_RoomTags);
        }

        public Room Room { get { return Document?.GetElement(TaggedElementId) as Room; } }

        internal override SpatialElementTag NewCopy(ElementId viewId, XYZ point)
        {
            return new RoomTag(viewId, TaggedElementId, point);
        }
    }
}
