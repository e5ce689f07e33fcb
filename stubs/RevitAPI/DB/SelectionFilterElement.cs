// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A saved selection set of element ids.</summary>
    public class SelectionFilterElement : Element
    {
        private readonly HashSet<ElementId> _ids = new HashSet<ElementId>();

        internal SelectionFilterElement(string name)
        {
            Name = name;
        }

        public static SelectionFilterElement Create(Document document, string name)
        {
            // Only other saved selection sets are checked for the name here; in Revit a new filter
            // element's name must be unique among all filter elements, parameter filters included,
            // and Create throws otherwise.
            foreach (var element in document.Elements)
                if (element is SelectionFilterElement && element.Name == name)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Набор выбора с таким именем уже есть.");
            return document.Add(new SelectionFilterElement(name));
        }

        public void SetElementIds(ICollection<ElementId> ids)
        {
            _ids.Clear();
            _ids.UnionWith(ids);
        }

        public bool Contains(ElementId id)
        {
            return _ids.Contains(id);
        }
    }
}
