// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The categories of a document (Settings.Categories): every BuiltInCategory the stand-in knows, plus the
    /// other top-level categories that the document's elements carry.
    /// </summary>
    public class Categories : IEnumerable
    {
        private readonly Document _document;

        internal Categories(Document document) { _document = document; }

        public Category get_Item(BuiltInCategory categoryId) { return Category.Of(categoryId); }

        public Category NewSubcategory(Category parentCategory, string name)
        {
            if (parentCategory.SubCategories.Contains(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A subcategory named " + name + " already exists.");
            var subcategory = new Category(new ElementId(_document.NewId()), name) { CategoryType = parentCategory.CategoryType, Owner = _document };
            parentCategory.SubCategories.Items.Add(subcategory);
            return subcategory;
        }

        /// <summary>A category or subcategory of the document by id (null when there is none).</summary>
        internal Category Find(ElementId id)
        {
            foreach (Category category in this)
            {
                if (category.Id == id) return category;
                foreach (Category subcategory in category.SubCategories)
                    if (subcategory.Id == id) return subcategory;
            }
            return null;
        }

        public IEnumerator GetEnumerator()
        {
            var builtIns = Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>()
                .Where(c => c != BuiltInCategory.INVALID).Select(c => Category.Of(c));
            var all = builtIns.Concat(_document.Elements.Select(e => e.Category).Where(c => c != null)).ToList();
            var subcategories = new HashSet<Category>(all.SelectMany(c => c.SubCategories.Items));
            return all.Distinct().Where(c => !subcategories.Contains(c)).GetEnumerator();
        }
    }
}
