// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public enum FailureSeverity
    {
        Warning = 1,
        Error = 2,
    }
}
