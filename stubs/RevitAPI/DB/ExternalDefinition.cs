// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name) : base(name) { }
    }
}
