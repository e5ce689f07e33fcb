// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public static class WorksharingUtils
    {
        /// <summary>The element's creator, last editor and owner as a test recorded them (empty otherwise).</summary>
        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId)
        {
            if (!document.Contains(elementId)) throw new Autodesk.Revit.Exceptions.ArgumentException("No element " + elementId + ".");
            WorksharingTooltipInfo info;
            return document.GetWorksetTable().TooltipInfo.TryGetValue(elementId, out info) ? info : new WorksharingTooltipInfo();
        }
    }
}
