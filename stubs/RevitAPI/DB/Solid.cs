// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A solid made of convex pieces with disjoint interiors (see Polyhedron). Its faces are the planar
    /// boundary parts of the pieces (a face shared by two pieces is inside), joined per plane where they meet.
    /// </summary>
    public class Solid : GeometryObject
    {
        private FaceArray _faces;
        private EdgeArray _edges;

        internal Solid(IEnumerable<Polyhedron> pieces)
        {
            Pieces = pieces.Where(p => p != null).ToList();
        }

        internal List<Polyhedron> Pieces { get; }

        /// <summary>The element whose geometry this is (faces then carry references), and the solid's key in it.</summary>
        internal Element Owner { get; set; }

        internal string Key { get; set; }

        /// <summary>An axis-aligned box, or a box in the coordinates of a transform; for tests and the stand-in.</summary>
        internal static Solid Box(XYZ min, XYZ max, Transform transform = null)
        {
            return new Solid(new[] { Polyhedron.Box(min, max, transform) });
        }

        internal static Solid Box(BoundingBoxXYZ box)
        {
            return Box(box.Min, box.Max, box.Transform);
        }

        public double Volume { get { return Pieces.Sum(p => p.Volume); } }

        public double SurfaceArea { get { return Faces.Cast<Face>().Sum(f => f.Area); } }

        public FaceArray Faces
        {
            get
            {
                if (_faces == null) _faces = new FaceArray(BuildFaces());
                return _faces;
            }
        }

        public EdgeArray Edges
        {
            get
            {
                if (_edges == null) _edges = new EdgeArray(BuildEdges());
                return _edges;
            }
        }

        /// <summary>The axis-aligned box of the solid with an identity transform.</summary>
        public BoundingBoxXYZ GetBoundingBox()
        {
            // Min and Max here are world coordinates under an identity transform; Revit's
            // Solid.GetBoundingBox can return a box whose Min and Max are relative to a
            // non-identity Transform, so code reading it must apply that Transform to get world
            // points.
            return BoundingBoxXYZ.Around(Pieces.SelectMany(p => p.Vertices)) ?? new BoundingBoxXYZ();
        }

        internal XYZ ComputeCentroid()
        {
            double total = 0, x = 0, y = 0, z = 0;
            foreach (var piece in Pieces)
            {
                var volume = piece.Volume;
                var c = piece.Centroid;
                total += volume;
                x += c.X * volume;
                y += c.Y * volume;
                z += c.Z * volume;
            }
            return total <= 0 ? XYZ.Zero : new XYZ(x / total, y / total, z / total);
        }

        internal override GeometryObject Transformed(Transform transform)
        {
            return new Solid(Pieces.Select(p => p.Transformed(transform))) { Owner = Owner, Key = Key };
        }

        /// <summary>Disjoint groups of pieces that touch over a face; each group is one lump.</summary>
        internal List<Solid> Lumps()
        {
            var count = Pieces.Count;
            var parent = Enumerable.Range(0, count).ToArray();
            Func<int, int> find = null;
            find = i => parent[i] == i ? i : (parent[i] = find(parent[i]));
            for (int i = 0; i < count; i++)
                for (int j = i + 1; j < count; j++)
                    if (find(i) != find(j) && ShareFace(Pieces[i], Pieces[j])) parent[find(i)] = find(j);
            return Enumerable.Range(0, count).GroupBy(find).Select(g => new Solid(g.Select(i => Pieces[i]))).ToList();
        }

        private static bool ShareFace(Polyhedron a, Polyhedron b)
        {
            if (!TouchingBoxes(a, b)) return false;
            for (int i = 0; i < a.Faces.Count; i++)
                for (int j = 0; j < b.Faces.Count; j++)
                {
                    if (!Opposite(a, i, b, j)) continue;
                    var common = Polyhedron.PolygonIntersection(a.Faces[i], a.Normals[i], b.Faces[j]);
                    if (common != null && Polyhedron.PolygonArea(common) > 1e-12) return true;
                }
            return false;
        }

        private static bool TouchingBoxes(Polyhedron a, Polyhedron b)
        {
            XYZ aMin, aMax, bMin, bMax;
            a.Bounds(out aMin, out aMax);
            b.Bounds(out bMin, out bMax);
            const double e = 1e-7;
            return aMin.X <= bMax.X + e && bMin.X <= aMax.X + e && aMin.Y <= bMax.Y + e && bMin.Y <= aMax.Y + e
                && aMin.Z <= bMax.Z + e && bMin.Z <= aMax.Z + e;
        }

        /// <summary>Whether face i of a and face j of b lie in one plane and face opposite ways.</summary>
        private static bool Opposite(Polyhedron a, int i, Polyhedron b, int j)
        {
            var n = a.Normals[i];
            if (n.DotProduct(b.Normals[j]) > -1 + 1e-9) return false;
            return Math.Abs(n.DotProduct(b.Faces[j][0] - a.Faces[i][0])) <= 1e-7;
        }

        private List<Face> BuildFaces()
        {
            var parts = new List<XYZ[]>();
            var normals = new List<XYZ>();
            for (int p = 0; p < Pieces.Count; p++)
            {
                var piece = Pieces[p];
                for (int f = 0; f < piece.Faces.Count; f++)
                {
                    var left = new List<XYZ[]> { piece.Faces[f] };
                    for (int q = 0; q < Pieces.Count && left.Count > 0; q++)
                    {
                        if (q == p || !TouchingBoxes(piece, Pieces[q])) continue;
                        var other = Pieces[q];
                        for (int g = 0; g < other.Faces.Count && left.Count > 0; g++)
                        {
                            if (!Opposite(piece, f, other, g)) continue;
                            left = left.SelectMany(part => Polyhedron.PolygonDifference(part, other.Faces[g])).ToList();
                        }
                    }
                    parts.AddRange(left);
                    normals.AddRange(left.Select(x => piece.Normals[f]));
                }
            }
            // Parts of one plane that meet along a side make one face.
            var parent = Enumerable.Range(0, parts.Count).ToArray();
            Func<int, int> find = null;
            find = i => parent[i] == i ? i : (parent[i] = find(parent[i]));
            for (int i = 0; i < parts.Count; i++)
                for (int j = i + 1; j < parts.Count; j++)
                    if (find(i) != find(j) && normals[i].IsAlmostEqualTo(normals[j], 1e-9)
                        && Math.Abs(normals[i].DotProduct(parts[j][0] - parts[i][0])) <= 1e-7 && Adjacent(parts[i], parts[j]))
                        parent[find(i)] = find(j);
            return Enumerable.Range(0, parts.Count).GroupBy(find)
                .Select((g, index) => (Face)new PlanarFace(this, g.Select(i => parts[i]).ToList(), normals[g.First()], index))
                .ToList();
        }

        /// <summary>Whether two coplanar convex polygons share a stretch of a side.</summary>
        private static bool Adjacent(XYZ[] a, XYZ[] b)
        {
            for (int i = 0; i < a.Length; i++)
            {
                var side = new Side(a[i], a[(i + 1) % a.Length], XYZ.Zero);
                for (int j = 0; j < b.Length; j++)
                {
                    XYZ c = b[j], d = b[(j + 1) % b.Length];
                    if (!side.OnLine(c) || !side.OnLine(d)) continue;
                    var low = Math.Max(0, Math.Min(side.At(c), side.At(d)));
                    var high = Math.Min(side.Length, Math.Max(side.At(c), side.At(d)));
                    if (high - low > 1e-7) return true;
                }
            }
            return false;
        }

        private List<Edge> BuildEdges()
        {
            // Sides of the face polygons. A stretch of a side that runs back along a side of a neighbouring face
            // in the same plane lies inside a flat region and is no edge; what is left, merged per line, is.
            var sides = new List<Side>();
            foreach (PlanarFace face in Faces)
                foreach (var polygon in face.Parts)
                    for (int i = 0; i < polygon.Length; i++)
                        sides.Add(new Side(polygon[i], polygon[(i + 1) % polygon.Length], face.FaceNormal));
            var pieces = new List<Side>();
            foreach (var side in sides)
            {
                var covered = new List<double[]>();
                foreach (var other in sides)
                {
                    if (other == side || !other.Normal.IsAlmostEqualTo(side.Normal, 1e-9)) continue;
                    if (other.Direction.DotProduct(side.Direction) > -1 + 1e-9 || !side.OnLine(other.Start) || !side.OnLine(other.End)) continue;
                    covered.Add(new[] { Math.Min(side.At(other.Start), side.At(other.End)), Math.Max(side.At(other.Start), side.At(other.End)) });
                }
                foreach (var interval in Remaining(0, side.Length, covered))
                    pieces.Add(new Side(side.Point(interval[0]), side.Point(interval[1]), side.Normal));
            }
            var edges = new List<Edge>();
            var done = new bool[pieces.Count];
            for (int i = 0; i < pieces.Count; i++)
            {
                if (done[i]) continue;
                var line = pieces[i];
                var group = new List<double[]>();
                for (int j = i; j < pieces.Count; j++)
                {
                    if (done[j] || !line.OnLine(pieces[j].Start) || !line.OnLine(pieces[j].End)) continue;
                    done[j] = true;
                    group.Add(new[] { Math.Min(line.At(pieces[j].Start), line.At(pieces[j].End)), Math.Max(line.At(pieces[j].Start), line.At(pieces[j].End)) });
                }
                foreach (var interval in Union(group))
                    edges.Add(new Edge(line.Point(interval[0]), line.Point(interval[1])));
            }
            return edges;
        }

        private static IEnumerable<double[]> Remaining(double from, double to, List<double[]> covered)
        {
            var start = from;
            foreach (var interval in Union(covered))
            {
                if (interval[0] - start > 1e-7) yield return new[] { start, Math.Min(interval[0], to) };
                start = Math.Max(start, interval[1]);
            }
            if (to - start > 1e-7) yield return new[] { start, to };
        }

        private static List<double[]> Union(List<double[]> intervals)
        {
            var merged = new List<double[]>();
            foreach (var interval in intervals.OrderBy(x => x[0]))
            {
                if (merged.Count > 0 && interval[0] <= merged[merged.Count - 1][1] + 1e-7)
                    merged[merged.Count - 1][1] = Math.Max(merged[merged.Count - 1][1], interval[1]);
                else merged.Add(new[] { interval[0], interval[1] });
            }
            return merged;
        }

        /// <summary>A side of a face polygon, measured along its own line.</summary>
        private sealed class Side
        {
            internal Side(XYZ start, XYZ end, XYZ normal)
            {
                Start = start;
                End = end;
                Normal = normal;
                Length = start.DistanceTo(end);
                Direction = (end - start).Normalize();
            }

            internal XYZ Start { get; }

            internal XYZ End { get; }

            internal XYZ Normal { get; }

            internal XYZ Direction { get; }

            internal double Length { get; }

            internal double At(XYZ point) { return (point - Start).DotProduct(Direction); }

            internal XYZ Point(double at) { return Start + Direction * at; }

            internal bool OnLine(XYZ point)
            {
                var offset = point - Start;
                return (offset - Direction * offset.DotProduct(Direction)).GetLength() <= 1e-7;
            }
        }
    }
}
