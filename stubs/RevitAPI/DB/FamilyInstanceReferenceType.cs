// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public enum FamilyInstanceReferenceType
    {
        CenterLeftRight,
        CenterFrontBack,
        Left,
        Right,
        Front,
        Back,
        Bottom,
        Top,
        CenterElevation,
    }
}
