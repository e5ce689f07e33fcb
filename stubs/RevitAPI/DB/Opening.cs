// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>An opening cut in a host; deleting the host deletes it.</summary>
    public class Opening : Element
    {
        internal ElementId HostId = ElementId.InvalidElementId;

        internal override bool DependsOn(ElementId id)
        {
            return base.DependsOn(id) || HostId == id;
        }
    }
}
