// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class IntersectionResultArray
    {
        private readonly List<IntersectionResult> _results;

        internal IntersectionResultArray(IEnumerable<IntersectionResult> results) { _results = results.ToList(); }

        public int Size { get { return _results.Count; } }

        public IntersectionResult this[int index] { get { return _results[index]; } }
    }
}
