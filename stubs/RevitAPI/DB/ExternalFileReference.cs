// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class ExternalFileReference
    {
        private readonly ModelPath _path;

        internal ExternalFileReference(ModelPath path) { _path = path; }

        public ModelPath GetAbsolutePath() { return _path; }
    }
}
