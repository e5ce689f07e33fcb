// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public static class SpecUtils
    {
        public static bool IsSpec(ForgeTypeId typeId)
        {
            return typeId != null && typeId.TypeId.StartsWith(SpecTypeId.Prefix, System.StringComparison.Ordinal);
        }
    }
}
