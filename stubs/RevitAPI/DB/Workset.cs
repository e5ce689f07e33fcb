// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class Workset
    {
        internal Workset(WorksetId id, string name)
        {
            Id = id;
            Name = name;
        }

        public WorksetId Id { get; }

        public string Name { get; internal set; }

        public bool IsOpen { get; internal set; } = true;

        internal WorksetKind Kind { get; set; } = WorksetKind.UserWorkset;

        /// <summary>Adds a user workset to the document's workset table.</summary>
        public static Workset Create(Document document, string name)
        {
            return document.GetWorksetTable().Add(name);
        }
    }
}
