// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A room, space or area tag in a view: a point (its LocationPoint, so moving the tag moves it) and the
    /// tagged element; its box in a view is a text-sized rectangle around the point.
    /// </summary>
    public class SpatialElementTag : Element
    {
        internal SpatialElementTag(ElementId viewId, ElementId taggedElementId, XYZ point)
        {
            OwnerViewId = viewId;
            TaggedElementId = taggedElementId;
            Location = new LocationPoint(point);
        }

        internal ElementId TaggedElementId { get; }

        /// <summary>The text the tag shows: set by tests, else the name of the tagged element.</summary>
        internal string Text { get; set; }

        internal string ShownText { get { return Text ?? Document?.GetElement(TaggedElementId)?.Name ?? string.Empty; } }

        /// <summary>A tag goes with the room, space or area it tags.</summary>
        internal override bool DependsOn(ElementId id)
        {
            return base.DependsOn(id) || TaggedElementId == id;
        }

        internal override BoundingBoxXYZ ComputeBoundingBox(View view)
        {
            view = view ?? Document?.GetElement(OwnerViewId) as View;
            return IndependentTag.TextBox(view, (Location as LocationPoint)?.Point, ShownText, false);
        }

        internal override Element CopyToView(View view)
        {
            var copy = NewCopy(view.Id, (Location as LocationPoint)?.Point);
            copy.TypeId = TypeId;
            copy.Category = Category;
            copy.Text = Text;
            return copy;
        }

        internal virtual SpatialElementTag NewCopy(ElementId viewId, XYZ point)
        {
            return new SpatialElementTag(viewId, TaggedElementId, point);
        }
    }
}
