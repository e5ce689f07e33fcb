// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Filters the document's elements when enumerated. A view-scoped collector takes what the view shows
    /// (View.Shows), element types excluded.
    /// </summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _document;
        private readonly View _view;
        private readonly List<Func<Element, bool>> _filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The document is null.");
        }

        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            _view = document.GetElement(viewId) as View;
            if (_view == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The id " + viewId + " is not a view of the document.");
        }

        public FilteredElementCollector OfClass(Type type) { return Where(e => type.IsInstanceOfType(e)); }

        public FilteredElementCollector OfCategory(BuiltInCategory category) { return Where(e => e.Category != null && e.Category.Id.IntegerValue == (int)category); }

        public FilteredElementCollector WhereElementIsElementType() { return Where(e => e is ElementType); }

        public FilteredElementCollector WhereElementIsNotElementType() { return Where(e => !(e is ElementType)); }

        public FilteredElementCollector WhereElementIsViewIndependent() { return Where(e => !e.ViewSpecific); }

        public FilteredElementCollector WherePasses(ElementFilter filter) { return Where(filter.Passes); }

        public IList<Element> ToElements() { return this.ToList(); }

        public ICollection<ElementId> ToElementIds() { return this.Select(e => e.Id).ToList(); }

        public int GetElementCount() { return this.Count(); }

        /// <summary>
        /// With no filter added, this stub yields every element; Revit throws an
        /// InvalidOperationException when a collector with no filter applied is iterated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator()
        {
            IEnumerable<Element> elements = _document.Elements;
            if (_view != null) elements = elements.Where(e => !(e is ElementType) && _view.Shows(e));
            return elements.Where(e => _filters.All(f => f(e))).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        private FilteredElementCollector Where(Func<Element, bool> filter)
        {
            _filters.Add(filter);
            return this;
        }
    }
}
