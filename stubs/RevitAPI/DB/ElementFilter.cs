// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A filter of elements; each kind says in Passes which elements it lets through.</summary>
    public abstract class ElementFilter
    {
        internal ElementFilter() { }

        internal abstract bool Passes(Element element);

        public bool PassesFilter(Element element) { return element != null && Passes(element); }
    }
}
