// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Lets through elements of the class or of its subclasses.</summary>
    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;

        public ElementClassFilter(Type type) { _type = type; }

        internal override bool Passes(Element element) { return _type.IsInstanceOfType(element); }
    }
}
