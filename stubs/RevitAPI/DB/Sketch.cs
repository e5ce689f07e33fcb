// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A sketch owned by an element (e.g. an edited wall profile); it depends on its owner.</summary>
    public class Sketch : Element
    {
        internal ElementId OwnerId = ElementId.InvalidElementId;

        internal override bool DependsOn(ElementId id)
        {
            return base.DependsOn(id) || OwnerId == id;
        }
    }
}
