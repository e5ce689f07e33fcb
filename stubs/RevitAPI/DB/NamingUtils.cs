// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public static class NamingUtils
    {
        /// <summary>A name is valid when it is not blank and has none of the characters names may not hold.</summary>
        public static bool IsValidName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && name.IndexOfAny("\\:{}[]|;<>?`~".ToCharArray()) < 0;
        }
    }
}
