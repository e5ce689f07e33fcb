// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, ElementBinding>> _items;
        private int _index = -1;

        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, ElementBinding>> items) { _items = items; }

        public void Reset() { _index = -1; }

        public bool MoveNext() { return ++_index < _items.Count; }

        public Definition Key { get { return _index >= 0 && _index < _items.Count ? _items[_index].Key : null; } }

        public object Current { get { return _index >= 0 && _index < _items.Count ? _items[_index].Value : null; } }
    }
}
