// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string id, string name)
        {
            Id = id;
            Name = name;
            Definitions = new Definitions(file, this);
        }

        internal string Id { get; }

        internal string Name { get; }

        public Definitions Definitions { get; }
    }
}
