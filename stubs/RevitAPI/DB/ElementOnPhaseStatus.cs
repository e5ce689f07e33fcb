// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public enum ElementOnPhaseStatus
    {
        Past = 1,
        Existing = 2,
        Demolished = 3,
        New = 4,
        Temporary = 5,
        Future = 6,
    }
}
