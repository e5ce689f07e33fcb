// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A room, space or area. The stand-in's spatial elements are boxes (their model box) with boundary loops.</summary>
    public class SpatialElement : Element
    {
        /// <summary>Boundary loops, each a list of segments.</summary>
        internal readonly List<List<BoundarySegment>> Boundary = new List<List<BoundarySegment>>();

        public double Area { get; internal set; }

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            return Boundary.Select(loop => (IList<BoundarySegment>)loop.ToList()).ToList();
        }

        /// <summary>Whether the point lies in the element's box (faces included).</summary>
        internal bool Contains(XYZ point)
        {
            var box = get_BoundingBox(null);
            if (box == null || point == null) return false;
            var p = box.Transform == null ? point : box.Transform.Inverse.OfPoint(point);
            const double tolerance = 1e-9;
            return p.X >= box.Min.X - tolerance && p.X <= box.Max.X + tolerance
                && p.Y >= box.Min.Y - tolerance && p.Y <= box.Max.Y + tolerance
                && p.Z >= box.Min.Z - tolerance && p.Z <= box.Max.Z + tolerance;
        }
    }
}
