// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A group instance; its type is a GroupType (TypeId); its members are the elements whose GroupId names it.</summary>
    public class Group : Element
    {
        public GroupType GroupType { get { return Document?.GetElement(TypeId) as GroupType; } }

        public IList<ElementId> GetMemberIds()
        {
            return Document == null ? new List<ElementId>()
                : Document.Elements.Where(e => e.GroupId == Id).Select(e => e.Id).ToList();
        }
    }
}
