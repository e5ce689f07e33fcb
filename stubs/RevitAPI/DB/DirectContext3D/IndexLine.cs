// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB.DirectContext3D
{
    public class IndexLine
    {
        public IndexLine(int index0, int index1) { Indices = new[] { index0, index1 }; }

        internal int[] Indices { get; }

        public static int GetSizeInShortInts() { return 2; }
    }
}
