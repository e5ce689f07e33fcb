// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest
    {
        Accepted,
        Pending,
        Denied,
        TimedOut
    }
}
