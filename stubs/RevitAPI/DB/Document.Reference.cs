// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        partial void ElementIdOf(Reference reference, ref ElementId id) { id = reference.ElementId; }
    }
}
