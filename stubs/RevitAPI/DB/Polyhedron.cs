// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A convex polyhedron: convex planar polygons, each ordered counter-clockwise about its outward normal.
    /// The stand-in's solids are sets of these with disjoint interiors, so clipping, booleans, volumes and
    /// areas are exact for boxes, prisms and everything cut from them by planes.
    /// </summary>
    internal sealed class Polyhedron
    {
        internal const double Eps = 1e-9;

        internal Polyhedron(List<XYZ[]> faces)
        {
            Faces = faces;
            Normals = faces.Select(PolygonNormal).ToList();
        }

        internal List<XYZ[]> Faces { get; }

        internal List<XYZ> Normals { get; }

        internal IEnumerable<XYZ> Vertices { get { return Faces.SelectMany(f => f); } }

        /// <summary>The box min..max placed by the transform (null means identity).</summary>
        internal static Polyhedron Box(XYZ min, XYZ max, Transform transform)
        {
            var bottom = new[] { new XYZ(min.X, min.Y, min.Z), new XYZ(max.X, min.Y, min.Z), new XYZ(max.X, max.Y, min.Z), new XYZ(min.X, max.Y, min.Z) };
            var prism = Prism(bottom, new XYZ(0, 0, max.Z - min.Z));
            return prism == null || transform == null ? prism : prism.Transformed(transform);
        }

        /// <summary>The convex polygon swept along the vector (null when flat).</summary>
        internal static Polyhedron Prism(IList<XYZ> polygon, XYZ vector)
        {
            var normal = PolygonNormal(polygon.ToArray());
            var height = normal.DotProduct(vector);
            if (Math.Abs(height) < Eps || polygon.Count < 3) return null;
            var basePolygon = height > 0 ? polygon.ToList() : polygon.Reverse().ToList();
            var faces = new List<XYZ[]>();
            faces.Add(Enumerable.Reverse(basePolygon).ToArray());
            faces.Add(basePolygon.Select(p => p + vector).ToArray());
            for (int i = 0; i < basePolygon.Count; i++)
            {
                var a = basePolygon[i];
                var b = basePolygon[(i + 1) % basePolygon.Count];
                faces.Add(new[] { a, b, b + vector, a + vector });
            }
            return new Polyhedron(faces);
        }

        internal Polyhedron Transformed(Transform transform)
        {
            var mirrored = transform.Determinant < 0;
            return new Polyhedron(Faces.Select(f =>
            {
                var points = f.Select(transform.OfPoint).ToArray();
                if (mirrored) Array.Reverse(points);
                return points;
            }).ToList());
        }

        internal double Volume
        {
            get
            {
                var o = Faces[0][0];
                double sum = 0;
                foreach (var face in Faces)
                    for (int i = 1; i + 1 < face.Length; i++)
                        sum += (face[0] - o).DotProduct((face[i] - o).CrossProduct(face[i + 1] - o));
                return sum / 6;
            }
        }

        internal XYZ Centroid
        {
            get
            {
                var o = Faces[0][0];
                double total = 0, x = 0, y = 0, z = 0;
                foreach (var face in Faces)
                    for (int i = 1; i + 1 < face.Length; i++)
                    {
                        var v = (face[0] - o).DotProduct((face[i] - o).CrossProduct(face[i + 1] - o)) / 6;
                        var c = (o + face[0] + face[i] + face[i + 1]) / 4;
                        total += v;
                        x += c.X * v;
                        y += c.Y * v;
                        z += c.Z * v;
                    }
                return Math.Abs(total) < 1e-300 ? o : new XYZ(x / total, y / total, z / total);
            }
        }

        /// <summary>The part with normal·p &lt;= offset; null when nothing of volume is left.</summary>
        internal Polyhedron ClipBelow(XYZ normal, double offset)
        {
            var distances = Faces.Select(f => f.Select(p => normal.DotProduct(p) - offset).ToArray()).ToList();
            if (distances.All(d => d.All(s => s <= Eps))) return this;
            if (distances.All(d => d.All(s => s >= -Eps))) return null;
            var faces = new List<XYZ[]>();
            var cap = new List<XYZ>();
            for (int f = 0; f < Faces.Count; f++)
            {
                var clipped = ClipPolygon(Faces[f], distances[f], cap);
                if (clipped != null) faces.Add(clipped);
            }
            var capPolygon = ConvexOrder(cap, normal);
            if (capPolygon != null) faces.Add(capPolygon);
            if (faces.Count < 4) return null;
            var result = new Polyhedron(faces);
            return result.Volume > 1e-12 ? result : null;
        }

        /// <summary>The part of this piece inside the other convex piece (null when they do not overlap).</summary>
        internal Polyhedron IntersectWith(Polyhedron other)
        {
            if (!BoxesOverlap(this, other)) return null;
            var result = this;
            for (int i = 0; i < other.Faces.Count && result != null; i++)
                result = result.ClipBelow(other.Normals[i], other.Normals[i].DotProduct(other.Faces[i][0]));
            return result;
        }

        /// <summary>This piece minus the other convex piece, as disjoint convex pieces.</summary>
        internal List<Polyhedron> Subtract(Polyhedron other)
        {
            var pieces = new List<Polyhedron>();
            if (!BoxesOverlap(this, other))
            {
                pieces.Add(this);
                return pieces;
            }
            var rest = this;
            for (int i = 0; i < other.Faces.Count && rest != null; i++)
            {
                var n = other.Normals[i];
                var d = n.DotProduct(other.Faces[i][0]);
                var outside = rest.ClipBelow(n.Negate(), -d);
                if (outside != null) pieces.Add(outside);
                rest = rest.ClipBelow(n, d);
            }
            if (rest == null) return pieces;
            // Nothing of this piece lies inside the other one when the inside part has no volume.
            return pieces;
        }

        internal static bool BoxesOverlap(Polyhedron a, Polyhedron b)
        {
            XYZ aMin, aMax, bMin, bMax;
            a.Bounds(out aMin, out aMax);
            b.Bounds(out bMin, out bMax);
            return aMin.X < bMax.X - Eps && bMin.X < aMax.X - Eps && aMin.Y < bMax.Y - Eps && bMin.Y < aMax.Y - Eps
                && aMin.Z < bMax.Z - Eps && bMin.Z < aMax.Z - Eps;
        }

        internal void Bounds(out XYZ min, out XYZ max)
        {
            var points = Vertices.ToList();
            min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
            max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
        }

        /// <summary>Keeps the part of a convex polygon with distance &lt;= 0; points on the plane go to cap.</summary>
        private static XYZ[] ClipPolygon(XYZ[] polygon, double[] distances, List<XYZ> cap)
        {
            var output = new List<XYZ>();
            for (int i = 0; i < polygon.Length; i++)
            {
                var p = polygon[i];
                var q = polygon[(i + 1) % polygon.Length];
                double sp = distances[i], sq = distances[(i + 1) % polygon.Length];
                bool pIn = sp <= Eps, qIn = sq <= Eps;
                if (pIn && Math.Abs(sp) <= Eps) cap.Add(p);
                if (pIn) output.Add(p);
                if (pIn != qIn && Math.Abs(sp) > Eps && Math.Abs(sq) > Eps)
                {
                    var t = sp / (sp - sq);
                    var x = p + (q - p) * t;
                    output.Add(x);
                    cap.Add(x);
                }
                else if (pIn && !qIn && Math.Abs(sp) <= Eps)
                {
                    // p lies on the plane and was already kept.
                }
            }
            return Clean(output.ToArray());
        }

        /// <summary>Removes repeated and collinear points; null when less than a polygon remains.</summary>
        internal static XYZ[] Clean(XYZ[] polygon)
        {
            var points = new List<XYZ>();
            foreach (var p in polygon)
                if (points.Count == 0 || !points[points.Count - 1].IsAlmostEqualTo(p, Eps)) points.Add(p);
            while (points.Count > 1 && points[0].IsAlmostEqualTo(points[points.Count - 1], Eps)) points.RemoveAt(points.Count - 1);
            bool removed = true;
            while (removed && points.Count >= 3)
            {
                removed = false;
                for (int i = 0; i < points.Count && points.Count >= 3; i++)
                {
                    var a = points[(i + points.Count - 1) % points.Count];
                    var b = points[i];
                    var c = points[(i + 1) % points.Count];
                    var ab = b - a;
                    var bc = c - b;
                    var cross = ab.CrossProduct(bc).GetLength();
                    if (cross <= Eps * Math.Max(ab.GetLength() + bc.GetLength(), 1e-12) && ab.DotProduct(bc) >= -Eps)
                    {
                        points.RemoveAt(i);
                        removed = true;
                        i--;
                    }
                }
            }
            if (points.Count < 3) return null;
            return PolygonArea(points.ToArray()) > 1e-14 ? points.ToArray() : null;
        }

        /// <summary>Points of one plane ordered counter-clockwise about the normal (null when less than a polygon).</summary>
        internal static XYZ[] ConvexOrder(List<XYZ> points, XYZ normal)
        {
            var unique = new List<XYZ>();
            foreach (var p in points)
                if (!unique.Any(u => u.IsAlmostEqualTo(p, Eps * 10))) unique.Add(p);
            if (unique.Count < 3) return null;
            var center = unique.Aggregate(XYZ.Zero, (a, b) => a + b) / unique.Count;
            var u0 = Perpendicular(normal);
            var w0 = normal.CrossProduct(u0);
            var ordered = unique.OrderBy(p => Math.Atan2((p - center).DotProduct(w0), (p - center).DotProduct(u0))).ToArray();
            return Clean(ordered);
        }

        internal static XYZ Perpendicular(XYZ normal)
        {
            var n = normal.Normalize();
            var seed = Math.Abs(n.X) < 0.9 ? XYZ.BasisX : XYZ.BasisY;
            return (seed - n * n.DotProduct(seed)).Normalize();
        }

        internal static XYZ PolygonNormal(XYZ[] polygon)
        {
            var sum = XYZ.Zero;
            for (int i = 0; i < polygon.Length; i++)
                sum = sum + polygon[i].CrossProduct(polygon[(i + 1) % polygon.Length]);
            return sum.Normalize();
        }

        internal static double PolygonArea(XYZ[] polygon)
        {
            var sum = XYZ.Zero;
            for (int i = 0; i < polygon.Length; i++)
                sum = sum + polygon[i].CrossProduct(polygon[(i + 1) % polygon.Length]);
            return sum.GetLength() / 2;
        }

        /// <summary>The part of a convex polygon (normal n) inside the other coplanar convex polygon (normal ±n).</summary>
        internal static XYZ[] PolygonIntersection(XYZ[] polygon, XYZ normal, XYZ[] other)
        {
            var otherNormal = PolygonNormal(other);
            var result = polygon;
            for (int i = 0; i < other.Length && result != null; i++)
            {
                var a = other[i];
                var b = other[(i + 1) % other.Length];
                var outward = (b - a).CrossProduct(otherNormal).Normalize();
                result = ClipPolygonPlane(result, outward, outward.DotProduct(a), true);
            }
            return result;
        }

        /// <summary>A convex polygon minus a coplanar convex polygon, as convex pieces.</summary>
        internal static List<XYZ[]> PolygonDifference(XYZ[] polygon, XYZ[] other)
        {
            var pieces = new List<XYZ[]>();
            var otherNormal = PolygonNormal(other);
            var rest = polygon;
            for (int i = 0; i < other.Length && rest != null; i++)
            {
                var a = other[i];
                var b = other[(i + 1) % other.Length];
                var outward = (b - a).CrossProduct(otherNormal).Normalize();
                var d = outward.DotProduct(a);
                var outside = ClipPolygonPlane(rest, outward, d, false);
                if (outside != null) pieces.Add(outside);
                rest = ClipPolygonPlane(rest, outward, d, true);
            }
            return pieces;
        }

        /// <summary>Keeps the part of a polygon below (n·p &lt;= d) or above the plane.</summary>
        private static XYZ[] ClipPolygonPlane(XYZ[] polygon, XYZ normal, double offset, bool below)
        {
            var sign = below ? 1 : -1;
            var distances = polygon.Select(p => sign * (normal.DotProduct(p) - offset)).ToArray();
            if (distances.All(s => s <= Eps)) return polygon;
            if (distances.All(s => s >= -Eps)) return null;
            return ClipPolygon(polygon, distances, new List<XYZ>());
        }
    }
}
