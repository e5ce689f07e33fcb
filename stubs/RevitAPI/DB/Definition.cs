// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class Definition
    {
        internal Definition(string name) { Name = name; }

        public string Name { get; }
    }
}
