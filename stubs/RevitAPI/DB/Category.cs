// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A category; built-in ones have the BuiltInCategory's number as their id.</summary>
    public partial class Category
    {
        private static readonly Dictionary<BuiltInCategory, Category> BuiltIns = new Dictionary<BuiltInCategory, Category>();

        internal Category(ElementId id, string name)
        {
            Id = id;
            Name = name;
            SubCategories = new CategoryNameMap();
        }

        public ElementId Id { get; }

        public string Name { get; }

        /// <summary>Model unless set; built-in tag categories are Annotation.</summary>
        public CategoryType CategoryType { get; internal set; } = CategoryType.Model;

        /// <summary>Whether project and shared parameters can be bound to it (model categories by default).</summary>
        public bool AllowsBoundParameters { get; internal set; } = true;

        public CategoryNameMap SubCategories { get; }

        /// <summary>The document a subcategory was made in (null for built-in categories, which all documents share).</summary>
        internal Document Owner { get; set; }

        /// <summary>The one category object of a built-in category.</summary>
        internal static Category Of(BuiltInCategory builtIn)
        {
            Category category;
            lock (BuiltIns)
            {
                if (!BuiltIns.TryGetValue(builtIn, out category))
                {
                    BuiltIns[builtIn] = category = new Category(new ElementId(builtIn), builtIn.ToString().Replace("OST_", ""));
                    if (builtIn.ToString().EndsWith("Tags", StringComparison.Ordinal))
                    {
                        category.CategoryType = CategoryType.Annotation;
                        category.AllowsBoundParameters = false;
                    }
                }
            }
            return category;
        }

        public static Category GetCategory(Document document, BuiltInCategory categoryId)
        {
            return document.Settings.Categories.get_Item(categoryId);
        }

        public static Category GetCategory(Document document, ElementId categoryId)
        {
            return document.Settings.Categories.Find(categoryId);
        }
    }
}
