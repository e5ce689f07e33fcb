// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB.DirectContext3D
{
    public class IndexTriangle
    {
        public IndexTriangle(int index0, int index1, int index2) { Indices = new[] { index0, index1, index2 }; }

        internal int[] Indices { get; }

        public static int GetSizeInShortInts() { return 3; }
    }
}
