// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class LinkLoadResult
    {
        internal LinkLoadResult(ElementId elementId) { ElementId = elementId; }

        /// <summary>The new link type.</summary>
        public ElementId ElementId { get; }
    }
}
