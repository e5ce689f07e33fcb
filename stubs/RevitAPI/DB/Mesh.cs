// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Triangles over a list of vertices.</summary>
    public class Mesh : GeometryObject
    {
        private readonly int[] _indices;

        internal Mesh(IEnumerable<XYZ> vertices, int[] indices)
        {
            Vertices = vertices.ToList();
            _indices = indices;
        }

        public IList<XYZ> Vertices { get; }

        public int NumTriangles { get { return _indices.Length / 3; } }

        public MeshTriangle get_Triangle(int index)
        {
            return new MeshTriangle(this, _indices[3 * index], _indices[3 * index + 1], _indices[3 * index + 2]);
        }

        internal override GeometryObject Transformed(Transform transform)
        {
            return new Mesh(Vertices.Select(transform.OfPoint), _indices);
        }
    }
}
