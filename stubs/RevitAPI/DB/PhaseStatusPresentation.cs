// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>How a phase filter presents a status; 0 (no name: the add-in names no other) means shown.</summary>
    public enum PhaseStatusPresentation
    {
        DontShow = 1,
    }
}
