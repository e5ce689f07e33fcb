// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.DirectContext3D
{
    /// <summary>Holds the indices written through its streams while mapped.</summary>
    public class IndexBuffer
    {
        public IndexBuffer(int sizeInShortInts) { SizeInShortInts = sizeInShortInts; }

        internal int SizeInShortInts { get; }

        internal bool IsMapped { get; private set; }

        /// <summary>
        /// Keeps the indices as a list for tests; Revit passes them to the graphics card.
        /// </summary>
        internal List<int> Indices { get; } = new List<int>();

        public void Map(int sizeInShortInts)
        {
            if (sizeInShortInts > SizeInShortInts) throw new Autodesk.Revit.Exceptions.ArgumentException("The mapped size exceeds the buffer.");
            IsMapped = true;
        }

        public void Unmap() { IsMapped = false; }

        public IndexStreamTriangle GetIndexStreamTriangle() { return new IndexStreamTriangle(this); }

        public IndexStreamLine GetIndexStreamLine() { return new IndexStreamLine(this); }

        internal void Add(int[] indices)
        {
            if (!IsMapped) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");
            if (Indices.Count + indices.Length > SizeInShortInts) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is full.");
            foreach (var index in indices)
            {
                if (index < 0 || index > ushort.MaxValue) throw new Autodesk.Revit.Exceptions.ArgumentException("The index does not fit a short int.");
                Indices.Add(index);
            }
        }
    }
}
