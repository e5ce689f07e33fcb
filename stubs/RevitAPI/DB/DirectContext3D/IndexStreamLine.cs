// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB.DirectContext3D
{
    public class IndexStreamLine
    {
        private readonly IndexBuffer _buffer;

        internal IndexStreamLine(IndexBuffer buffer) { _buffer = buffer; }

        public void AddLine(IndexLine line) { _buffer.Add(line.Indices); }
    }
}
