// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A view filter by categories and an element filter (its rules).</summary>
    public class ParameterFilterElement : Element
    {
        private readonly List<ElementId> _categories;
        private readonly ElementFilter _filter;

        /// <summary>A filter of categories with rules (null: every element of the categories); used by tests.</summary>
        internal ParameterFilterElement(string name, IEnumerable<ElementId> categories, ElementFilter filter)
        {
            Name = name;
            _categories = categories.ToList();
            _filter = filter;
        }

        public ICollection<ElementId> GetCategories()
        {
            return _categories.ToList();
        }

        public ElementFilter GetElementFilter()
        {
            return _filter;
        }
    }
}
