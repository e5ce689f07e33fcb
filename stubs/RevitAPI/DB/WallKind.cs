// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>Kinds of walls the code tells apart; a basic wall has the kind 0.</summary>
    public enum WallKind
    {
        Curtain = 1,
        Stacked = 2,
    }
}
