// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB.DirectContext3D
{
    public class IndexStreamTriangle
    {
        private readonly IndexBuffer _buffer;

        internal IndexStreamTriangle(IndexBuffer buffer) { _buffer = buffer; }

        public void AddTriangle(IndexTriangle triangle) { _buffer.Add(triangle.Indices); }
    }
}
