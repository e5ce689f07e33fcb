// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A category; built-in ones have the BuiltInCategory's number as their id.</summary>
    public class Category
    {
        private static readonly Dictionary<BuiltInCategory, Category> BuiltIns = new Dictionary<BuiltInCategory, Category>();

        internal Category(ElementId id, string name)
        {
            Id = id;
            Name = name;
        }

        public ElementId Id { get; }

        public string Name { get; }

        /// <summary>The one category object of a built-in category (names are the enum names unless a test gives one).</summary>
        internal static Category Of(BuiltInCategory builtIn, string name = null)
        {
            Category category;
            lock (BuiltIns)
            {
                if (!BuiltIns.TryGetValue(builtIn, out category))
                    BuiltIns[builtIn] = category = new Category(new ElementId(builtIn), name ?? builtIn.ToString().Replace("OST_", ""));
            }
            return category;
        }
    }
}
