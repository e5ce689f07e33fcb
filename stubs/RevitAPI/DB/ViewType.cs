// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined = 0,
        FloorPlan,
        CeilingPlan,
        Elevation,
        ThreeD,
        Schedule,
        DrawingSheet,
        ProjectBrowser,
        DraftingView,
        Legend,
        SystemBrowser,
        EngineeringPlan,
        AreaPlan,
        Section,
        Detail,
        Internal,
    }
}
