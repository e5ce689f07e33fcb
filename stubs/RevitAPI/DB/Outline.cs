// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint)
        {
            MinimumPoint = minimumPoint;
            MaximumPoint = maximumPoint;
        }

        public XYZ MinimumPoint { get; }

        public XYZ MaximumPoint { get; }

        /// <summary>Whether the box min..max overlaps this outline, touching within tolerance counting; for filters.</summary>
        internal bool Intersects(XYZ min, XYZ max, double tolerance)
        {
            return min.X <= MaximumPoint.X + tolerance && MinimumPoint.X <= max.X + tolerance
                && min.Y <= MaximumPoint.Y + tolerance && MinimumPoint.Y <= max.Y + tolerance
                && min.Z <= MaximumPoint.Z + tolerance && MinimumPoint.Z <= max.Z + tolerance;
        }

        /// <summary>Whether the point lies inside this outline within tolerance; for filters.</summary>
        internal bool Contains(XYZ point, double tolerance)
        {
            return point.X >= MinimumPoint.X - tolerance && point.X <= MaximumPoint.X + tolerance
                && point.Y >= MinimumPoint.Y - tolerance && point.Y <= MaximumPoint.Y + tolerance
                && point.Z >= MinimumPoint.Z - tolerance && point.Z <= MaximumPoint.Z + tolerance;
        }
    }
}
