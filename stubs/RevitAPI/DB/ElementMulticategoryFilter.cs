// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Lets through elements whose category is one of the given built-in categories.
    /// </summary>
    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<int> _categories;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories)
        {
            _categories = new HashSet<int>(categories.Select(c => (int)c));
        }

        internal override bool Passes(Element element) { return element.Category != null && _categories.Contains(element.Category.Id.IntegerValue); }
    }
}
