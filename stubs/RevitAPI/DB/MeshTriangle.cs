// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class MeshTriangle
    {
        private readonly Mesh _mesh;
        private readonly int[] _indices;

        internal MeshTriangle(Mesh mesh, int a, int b, int c)
        {
            _mesh = mesh;
            _indices = new[] { a, b, c };
        }

        public uint get_Index(int corner) { return (uint)_indices[corner]; }
    }
}
