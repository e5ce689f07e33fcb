// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>Lets through element types, or, inverted, the elements that are not types.</summary>
    public class ElementIsElementTypeFilter : ElementFilter
    {
        private readonly bool _inverted;

        public ElementIsElementTypeFilter(bool inverted) { _inverted = inverted; }

        internal override bool Passes(Element element) { return element is ElementType != _inverted; }
    }
}
