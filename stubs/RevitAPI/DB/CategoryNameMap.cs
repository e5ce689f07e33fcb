// Stand-in for the host's API, written from the add-in's calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Subcategories of a category, by name.</summary>
    public class CategoryNameMap : IEnumerable
    {
        internal readonly List<Category> Items = new List<Category>();

        internal CategoryNameMap() { }

        public int Size { get { return Items.Count; } }

        public bool Contains(string key) { return Items.Any(c => c.Name == key); }

        public Category get_Item(string key) { return Items.FirstOrDefault(c => c.Name == key); }

        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }
}
