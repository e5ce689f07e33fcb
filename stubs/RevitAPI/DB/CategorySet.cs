// Stand-in for the host's API, written from the add-in's calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class CategorySet : IEnumerable
    {
        internal readonly List<Category> Items = new List<Category>();

        /// <summary>
        /// Internal here, unlike Revit's public CategorySet constructor.
        /// </summary>
        internal CategorySet() { }

        public bool Insert(Category category)
        {
            if (category == null || Items.Any(c => c.Id == category.Id)) return false;
            Items.Add(category);
            return true;
        }

        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }
}
