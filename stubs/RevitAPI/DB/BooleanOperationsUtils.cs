// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Exact booleans on the stand-in's solids (sets of convex pieces).</summary>
    public static class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            switch (booleanType)
            {
                case BooleanOperationsType.Intersect:
                    return new Solid(solid0.Pieces.SelectMany(a => solid1.Pieces.Select(a.IntersectWith)));
                case BooleanOperationsType.Difference:
                    return new Solid(Subtract(solid0.Pieces, solid1.Pieces));
                default:
                    return new Solid(solid0.Pieces.Concat(Subtract(solid1.Pieces, solid0.Pieces)));
            }
        }

        /// <summary>The part of the solid on the side the plane's normal points to.</summary>
        public static Solid CutWithHalfSpace(Solid solid, Plane plane)
        {
            var normal = plane.Normal.Negate();
            var offset = normal.DotProduct(plane.Origin);
            return new Solid(solid.Pieces.Select(p => p.ClipBelow(normal, offset)));
        }

        private static List<Polyhedron> Subtract(IEnumerable<Polyhedron> pieces, IList<Polyhedron> cutters)
        {
            var rest = pieces.ToList();
            foreach (var cutter in cutters)
                rest = rest.SelectMany(p => p.Subtract(cutter)).ToList();
            return rest;
        }
    }
}
