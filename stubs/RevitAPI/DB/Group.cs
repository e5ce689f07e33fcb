// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A group instance; its type is a GroupType (TypeId) and it keeps its members' ids.</summary>
    public class Group : Element
    {
        internal readonly List<ElementId> MemberIds = new List<ElementId>();

        public GroupType GroupType { get { return Document?.GetElement(TypeId) as GroupType; } }

        public IList<ElementId> GetMemberIds() { return MemberIds.ToList(); }
    }
}
