// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB.DirectContext3D
{
    public class VertexStreamPositionNormalColored
    {
        private readonly VertexBuffer _buffer;

        internal VertexStreamPositionNormalColored(VertexBuffer buffer) { _buffer = buffer; }

        public void AddVertex(VertexPositionNormalColored vertex)
        {
            _buffer.Add(vertex.Position, vertex.Normal, vertex.Color, VertexPositionNormalColored.GetSizeInFloats());
        }
    }
}
