// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>The project information element (Document.ProjectInformation).</summary>
    public class ProjectInfo : Element
    {
    }
}
