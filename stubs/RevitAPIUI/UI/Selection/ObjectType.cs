// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Element,
        LinkedElement,
        Face
    }
}
