// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get { return new ForgeTypeId("unit:millimeters"); } }
    }
}
