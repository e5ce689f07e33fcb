// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class ElementWorksetFilter : ElementFilter
    {
        private readonly WorksetId _worksetId;
        private readonly bool _inverted;

        public ElementWorksetFilter(WorksetId worksetId, bool inverted)
        {
            _worksetId = worksetId;
            _inverted = inverted;
        }

        internal override bool Passes(Element element) { return (element.WorksetId == _worksetId) != _inverted; }
    }
}
