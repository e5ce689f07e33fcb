// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A piece of a spatial element's boundary and the element that bounds it.</summary>
    public class BoundarySegment
    {
        private readonly Curve _curve;

        internal BoundarySegment(ElementId elementId, Curve curve)
        {
            ElementId = elementId ?? ElementId.InvalidElementId;
            _curve = curve;
        }

        public ElementId ElementId { get; }

        public Curve GetCurve() { return _curve; }
    }
}
