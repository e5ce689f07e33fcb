// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>One warning of a model (Document.GetWarnings).</summary>
    public class FailureMessage
    {
        internal FailureMessage() { }
    }
}
