// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>The grid of a curtain wall; the code only asks whether a wall has one.</summary>
    public class CurtainGrid
    {
        internal CurtainGrid() { }
    }
}
