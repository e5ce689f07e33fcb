// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>An imported or linked CAD file.</summary>
    public class ImportInstance : Element
    {
        public bool IsLinked { get; internal set; }
    }
}
