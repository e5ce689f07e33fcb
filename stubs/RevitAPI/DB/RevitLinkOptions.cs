// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class RevitLinkOptions
    {
        public RevitLinkOptions(bool relative) { IsRelative = relative; }

        internal bool IsRelative { get; }
    }
}
