// Stand-in for the host's API, written from the add-in's calls.
// The add-in imports this namespace and uses none of its types; this internal marker lets the import resolve.
namespace Autodesk.Revit.DB.Electrical
{
    internal static class NamespaceMarker
    {
    }
}
