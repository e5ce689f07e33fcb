// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A stand-in document: it holds the elements that a test (or RevitHost) adds.</summary>
    public partial class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();
        private int _nextId = 100000;
        private Autodesk.Revit.Creation.Document _create;

        public Autodesk.Revit.Creation.Document Create { get { return _create ?? (_create = new Autodesk.Revit.Creation.Document(this)); } }

        /// <summary>Adds an element, giving it an id and a unique id; used by tests and the stand-in's Create methods.</summary>
        internal T Add<T>(T element) where T : Element
        {
            if (element.Id == ElementId.InvalidElementId) element.Id = new ElementId(_nextId++);
            else _nextId = Math.Max(_nextId, element.Id.IntegerValue + 1);
            if (string.IsNullOrEmpty(element.UniqueId)) element.UniqueId = Guid.NewGuid().ToString() + "-" + element.Id.IntegerValue.ToString("x8");
            element.Document = this;
            _elements[element.Id] = element;
            return element;
        }

        /// <summary>Every element of the document, in the order they were added.</summary>
        internal IEnumerable<Element> Elements { get { return _elements.Values.OrderBy(e => e.Id.IntegerValue).ToList(); } }

        internal bool Contains(ElementId id) { return id != null && _elements.ContainsKey(id); }

        public Element GetElement(ElementId id)
        {
            Element element;
            return id != null && _elements.TryGetValue(id, out element) ? element : null;
        }

        public Element GetElement(string uniqueId)
        {
            return _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        }

        /// <summary>Deletes the element and what depends on it (elements whose DependsOn names it); returns all deleted ids.</summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            var deleted = new List<ElementId>();
            Remove(id, deleted);
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var deleted = new List<ElementId>();
            foreach (var id in ids.ToList()) Remove(id, deleted);
            return deleted;
        }

        private void Remove(ElementId id, List<ElementId> deleted)
        {
            Element element;
            if (id == null || !_elements.TryGetValue(id, out element)) return;
            _elements.Remove(id);
            deleted.Add(id);
            foreach (var dependent in _elements.Values.Where(e => e.DependsOn(id)).ToList()) Remove(dependent.Id, deleted);
        }
    }
}
