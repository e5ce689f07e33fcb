// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>Data types of parameters (the ones the add-in names).</summary>
    public static class SpecTypeId
    {
        internal const string Prefix = "spec:";

        public static class String
        {
            public static ForgeTypeId Text { get { return new ForgeTypeId(Prefix + "string.text"); } }
        }

        public static class Reference
        {
            public static ForgeTypeId Material { get { return new ForgeTypeId(Prefix + "reference.material"); } }
        }
    }
}
