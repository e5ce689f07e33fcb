// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>Lets through elements that pass either filter.</summary>
    public class LogicalOrFilter : ElementFilter
    {
        private readonly ElementFilter _first;
        private readonly ElementFilter _second;

        public LogicalOrFilter(ElementFilter first, ElementFilter second) { _first = first; _second = second; }

        internal override bool Passes(Element element) { return _first.Passes(element) || _second.Passes(element); }
    }
}
