// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new Autodesk.Revit.Exceptions.ArgumentException("The path is empty.");
            return new ModelPath(path);
        }

        public static string ConvertModelPathToUserVisiblePath(ModelPath path) { return path.Path; }
    }
}
