// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.UI
{
    /// <summary>0 (no named value) is the answer of a dialog with no default button.</summary>
    public enum TaskDialogResult
    {
        Yes = 1
    }
}
