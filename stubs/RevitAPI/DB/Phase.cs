// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A phase; the document's phase order is the order in which the phases were added.</summary>
    public class Phase : Element
    {
    }
}
