// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The parameter bindings of a document (Document.ParameterBindings). Binding an external definition gives the
    /// document a SharedParameterElement for its GUID, whose InternalDefinition becomes the key. Elements of the
    /// bound categories then show the parameter (Element.LookupParameter and the like).
    /// </summary>
    public class BindingMap
    {
        private readonly Document _document;
        internal readonly List<KeyValuePair<Definition, ElementBinding>> Items = new List<KeyValuePair<Definition, ElementBinding>>();

        internal BindingMap(Document document) { _document = document; }

        public bool Insert(Definition key, ElementBinding item, BuiltInParameterGroup parameterGroup)
        {
            var definition = Internal(key);
            if (definition == null || item == null || IndexOf(definition) >= 0) return false;
            definition.ParameterGroup = parameterGroup;
            Items.Add(new KeyValuePair<Definition, ElementBinding>(definition, item));
            return true;
        }

        public bool ReInsert(Definition key, ElementBinding item, BuiltInParameterGroup parameterGroup)
        {
            var definition = Internal(key);
            if (definition == null || item == null) return false;
            var index = IndexOf(definition);
            if (index >= 0) Items.RemoveAt(index);
            definition.ParameterGroup = parameterGroup;
            Items.Add(new KeyValuePair<Definition, ElementBinding>(definition, item));
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() { return new DefinitionBindingMapIterator(Items.ToList()); }

        /// <summary>Definitions bound to the element's category (instance bindings reach non-type elements only).</summary>
        internal IEnumerable<InternalDefinition> DefinitionsFor(Element element)
        {
            if (element.Category == null || element is ElementType) yield break;
            foreach (var item in Items.ToList())
            {
                var binding = item.Value as InstanceBinding;
                if (binding != null && binding.Categories.Items.Any(c => c.Id == element.Category.Id))
                    yield return (InternalDefinition)item.Key;
            }
        }

        private int IndexOf(Definition definition) { return Items.FindIndex(i => i.Key == definition); }

        private InternalDefinition Internal(Definition key)
        {
            var external = key as ExternalDefinition;
            if (external == null) return key as InternalDefinition;
            var existing = SharedParameterElement.Lookup(_document, external.GUID);
            if (existing != null) return existing.GetDefinition();
            return _document.AddSharedParameter(external.Name, external.GUID, external.DataType);
        }
    }
}
