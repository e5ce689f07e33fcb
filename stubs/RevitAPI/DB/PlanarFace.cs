// Stand-in for the host's API, written from the add-in's calls.
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A convex planar face: its polygon runs counter-clockwise about the outward normal.</summary>
    public class PlanarFace : Face
    {
        internal PlanarFace(Solid solid, XYZ[] polygon, XYZ normal, int index) : base(solid, index)
        {
            Polygon = polygon;
            FaceNormal = normal;
        }

        internal XYZ[] Polygon { get; }

        public XYZ FaceNormal { get; }

        /// <summary>A point of the face (its first corner).</summary>
        public XYZ Origin { get { return Polygon[0]; } }

        public override double Area { get { return Polyhedron.PolygonArea(Polygon); } }

        /// <summary>A fan of triangles over the convex polygon.</summary>
        public override Mesh Triangulate()
        {
            var indices = Enumerable.Range(1, Polygon.Length - 2).SelectMany(i => new[] { 0, i, i + 1 }).ToArray();
            return new Mesh(Polygon, indices);
        }
    }
}
