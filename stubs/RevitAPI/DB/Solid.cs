// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A solid made of convex pieces with disjoint interiors (see Polyhedron). Its faces are the planar
    /// boundary parts of the pieces; a face shared by two pieces is inside and not a face of the solid.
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
            return BoundingBoxXYZ.Around(Pieces.SelectMany(p => p.Vertices)) ?? new BoundingBoxXYZ();
        }

        public XYZ ComputeCentroid()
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
            var faces = new List<Face>();
            for (int p = 0; p < Pieces.Count; p++)
            {
                var piece = Pieces[p];
                for (int f = 0; f < piece.Faces.Count; f++)
                {
                    var parts = new List<XYZ[]> { piece.Faces[f] };
                    for (int q = 0; q < Pieces.Count && parts.Count > 0; q++)
                    {
                        if (q == p || !TouchingBoxes(piece, Pieces[q])) continue;
                        var other = Pieces[q];
                        for (int g = 0; g < other.Faces.Count && parts.Count > 0; g++)
                        {
                            if (!Opposite(piece, f, other, g)) continue;
                            parts = parts.SelectMany(part => Polyhedron.PolygonDifference(part, other.Faces[g])).ToList();
                        }
                    }
                    foreach (var part in parts)
                        faces.Add(new PlanarFace(this, part, piece.Normals[f], faces.Count));
                }
            }
            return faces;
        }

        private List<Edge> BuildEdges()
        {
            // Each side of a face polygon is an edge, once, unless the faces on both of its sides lie in one plane.
            var sides = new List<Tuple<XYZ, XYZ, PlanarFace>>();
            foreach (PlanarFace face in Faces)
                for (int i = 0; i < face.Polygon.Length; i++)
                    sides.Add(Tuple.Create(face.Polygon[i], face.Polygon[(i + 1) % face.Polygon.Length], face));
            var edges = new List<Edge>();
            var used = new bool[sides.Count];
            for (int i = 0; i < sides.Count; i++)
            {
                if (used[i]) continue;
                used[i] = true;
                var twin = -1;
                for (int j = i + 1; j < sides.Count; j++)
                {
                    if (used[j]) continue;
                    if (sides[j].Item1.IsAlmostEqualTo(sides[i].Item2, 1e-7) && sides[j].Item2.IsAlmostEqualTo(sides[i].Item1, 1e-7))
                    {
                        twin = j;
                        break;
                    }
                }
                if (twin >= 0)
                {
                    used[twin] = true;
                    if (sides[twin].Item3.FaceNormal.IsAlmostEqualTo(sides[i].Item3.FaceNormal, 1e-9)) continue;
                }
                edges.Add(new Edge(sides[i].Item1, sides[i].Item2));
            }
            return edges;
        }
    }
}
