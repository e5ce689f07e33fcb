// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A room, space or area. The stand-in's spatial elements are boxes (BoxMin..BoxMax, in model coordinates)
    /// with boundary loops of segments.
    /// </summary>
    public class SpatialElement : Element
    {
        internal XYZ BoxMin;

        internal XYZ BoxMax;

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
            // Pending the geometry family's XYZ: BoxMin.X <= point.X <= BoxMax.X, and the same for Y and Z.
            return false;
        }
    }
}
