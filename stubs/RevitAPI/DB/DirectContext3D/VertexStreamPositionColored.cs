// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB.DirectContext3D
{
    public class VertexStreamPositionColored
    {
        private readonly VertexBuffer _buffer;

        internal VertexStreamPositionColored(VertexBuffer buffer) { _buffer = buffer; }

        public void AddVertex(VertexPositionColored vertex)
        {
            _buffer.Add(vertex.Position, null, vertex.Color, VertexPositionColored.GetSizeInFloats());
        }
    }
}
