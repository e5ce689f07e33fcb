// Stand-in for the host's API, written from the add-in's calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class PhaseArray : IEnumerable
    {
        private readonly List<Phase> _items;

        internal PhaseArray(IEnumerable<Phase> phases) { _items = phases.ToList(); }

        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
    }
}
