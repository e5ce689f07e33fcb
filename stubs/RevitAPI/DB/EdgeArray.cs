// Stand-in for the host's API, written from the add-in's calls.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class EdgeArray : IEnumerable
    {
        private readonly List<Edge> _edges;

        internal EdgeArray(List<Edge> edges) { _edges = edges; }

        public int Size { get { return _edges.Count; } }

        public IEnumerator GetEnumerator() { return _edges.GetEnumerator(); }
    }
}
