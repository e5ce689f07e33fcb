// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A model's path as the host keeps it; the stand-in holds the user-visible text (a file path or RSN://host/path).</summary>
    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }

        internal string Path { get; }
    }
}
