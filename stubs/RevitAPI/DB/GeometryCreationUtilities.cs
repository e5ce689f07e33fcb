// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class GeometryCreationUtilities
    {
        /// <summary>
        /// The planar profile (the largest loop, less the other loops as holes) swept along the direction for the
        /// distance. Arcs are taken by their tessellation; the result is exact for straight-sided profiles.
        /// </summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (profileLoops == null || profileLoops.Count == 0 || extrusionDist <= 0 || extrusionDir.IsZeroLength())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile or the extrusion is empty.");
            var vector = extrusionDir.Normalize() * extrusionDist;
            var polygons = profileLoops.Select(Polygon).Where(p => p.Count >= 3)
                .OrderByDescending(p => Polyhedron.PolygonArea(p.ToArray())).ToList();
            if (polygons.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile loop is not closed.");
            var outer = new Solid(ConvexParts(polygons[0]).Select(part => Polyhedron.Prism(part, vector)));
            if (outer.Pieces.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The extrusion direction lies in the profile plane.");
            foreach (var hole in polygons.Skip(1))
            {
                var cutter = new Solid(ConvexParts(hole).Select(part => Polyhedron.Prism(part, vector)));
                outer = BooleanOperationsUtils.ExecuteBooleanOperation(outer, cutter, BooleanOperationsType.Difference);
            }
            return outer;
        }

        private static List<XYZ> Polygon(CurveLoop loop)
        {
            var points = new List<XYZ>();
            foreach (var curve in loop.Curves)
            {
                var tessellation = curve.Tessellate();
                for (int i = 0; i + 1 < tessellation.Count; i++) points.Add(tessellation[i]);
            }
            var cleaned = Polyhedron.Clean(points.ToArray());
            return cleaned == null ? new List<XYZ>() : cleaned.ToList();
        }

        /// <summary>The polygon itself when convex, else its ear-clipped triangles.</summary>
        private static List<List<XYZ>> ConvexParts(List<XYZ> polygon)
        {
            var normal = Polyhedron.PolygonNormal(polygon.ToArray());
            var n = polygon.Count;
            bool convex = true;
            for (int i = 0; i < n && convex; i++)
            {
                var turn = (polygon[(i + 1) % n] - polygon[i]).CrossProduct(polygon[(i + 2) % n] - polygon[(i + 1) % n]);
                if (turn.DotProduct(normal) < -1e-12) convex = false;
            }
            if (convex) return new List<List<XYZ>> { polygon };
            var triangles = new List<List<XYZ>>();
            var rest = polygon.ToList();
            int guard = 0;
            while (rest.Count > 3 && guard++ < 10000)
            {
                bool clipped = false;
                for (int i = 0; i < rest.Count; i++)
                {
                    var a = rest[(i + rest.Count - 1) % rest.Count];
                    var b = rest[i];
                    var c = rest[(i + 1) % rest.Count];
                    if ((b - a).CrossProduct(c - b).DotProduct(normal) <= 1e-12) continue;
                    if (rest.Any(p => p != a && p != b && p != c && InTriangle(p, a, b, c, normal))) continue;
                    triangles.Add(new List<XYZ> { a, b, c });
                    rest.RemoveAt(i);
                    clipped = true;
                    break;
                }
                if (!clipped) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile loop intersects itself.");
            }
            if (rest.Count == 3) triangles.Add(rest);
            return triangles;
        }

        private static bool InTriangle(XYZ p, XYZ a, XYZ b, XYZ c, XYZ normal)
        {
            return (b - a).CrossProduct(p - a).DotProduct(normal) >= -1e-12
                && (c - b).CrossProduct(p - b).DotProduct(normal) >= -1e-12
                && (a - c).CrossProduct(p - c).DotProduct(normal) >= -1e-12;
        }
    }
}
