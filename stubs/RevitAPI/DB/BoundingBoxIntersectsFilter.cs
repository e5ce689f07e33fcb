// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Lets through elements whose bounding box meets the outline. The box test itself lives with the geometry
    /// types (BoundingBoxIntersectsFilter.Geometry.cs, the partial method Intersects); without it nothing passes.
    /// </summary>
    public partial class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _outline;

        public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }

        internal override bool Passes(Element element)
        {
            var passes = false;
            Intersects(element, ref passes);
            return passes;
        }

        partial void Intersects(Element element, ref bool passes);
    }
}
