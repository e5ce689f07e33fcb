// Stand-in for the host's API, written from the add-in's calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _items;

        internal ParameterSet(IEnumerable<Parameter> parameters) { _items = parameters.ToList(); }

        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
    }
}
