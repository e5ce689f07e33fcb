// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A planar face made of convex parts, each running counter-clockwise about the outward normal.</summary>
    public class PlanarFace : Face
    {
        internal PlanarFace(Solid solid, List<XYZ[]> parts, XYZ normal, int index) : base(solid, index)
        {
            Parts = parts;
            FaceNormal = normal;
        }

        internal List<XYZ[]> Parts { get; }

        public XYZ FaceNormal { get; }

        /// <summary>A point of the face (a corner).</summary>
        public XYZ Origin { get { return Parts[0][0]; } }

        public override double Area { get { return Parts.Sum(p => Polyhedron.PolygonArea(p)); } }

        /// <summary>A fan of triangles over each convex part.</summary>
        public override Mesh Triangulate()
        {
            var vertices = new List<XYZ>();
            var indices = new List<int>();
            foreach (var part in Parts)
            {
                var first = vertices.Count;
                vertices.AddRange(part);
                for (int i = 1; i + 1 < part.Length; i++) indices.AddRange(new[] { first, first + i, first + i + 1 });
            }
            return new Mesh(vertices, indices.ToArray());
        }

        /// <summary>Whether a point of the face's plane lies on the face.</summary>
        internal bool Contains(XYZ point)
        {
            return Parts.Any(polygon =>
            {
                for (int i = 0; i < polygon.Length; i++)
                {
                    var a = polygon[i];
                    var b = polygon[(i + 1) % polygon.Length];
                    if ((b - a).CrossProduct(point - a).DotProduct(FaceNormal) < -1e-9) return false;
                }
                return true;
            });
        }
    }
}
