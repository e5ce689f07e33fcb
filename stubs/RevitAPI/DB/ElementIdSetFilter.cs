// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Lets through only elements whose id is in a non-empty set.
    /// </summary>
    public class ElementIdSetFilter : ElementFilter
    {
        private readonly HashSet<ElementId> _ids;

        public ElementIdSetFilter(ICollection<ElementId> ids)
        {
            if (ids == null || ids.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The id set is empty.");
            _ids = new HashSet<ElementId>(ids);
        }

        internal override bool Passes(Element element) { return _ids.Contains(element.Id); }
    }
}
