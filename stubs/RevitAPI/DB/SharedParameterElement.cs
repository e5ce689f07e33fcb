// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The element a shared parameter has in a document; its definition's id is this element's id.</summary>
    public class SharedParameterElement : Element
    {
        internal SharedParameterElement(InternalDefinition definition, Guid guid)
        {
            Definition = definition;
            GuidValue = guid;
            Name = definition.Name;
        }

        internal InternalDefinition Definition { get; }

        public Guid GuidValue { get; }

        public InternalDefinition GetDefinition() { return Definition; }

        public static SharedParameterElement Lookup(Document document, Guid guid)
        {
            return document.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);
        }
    }
}
