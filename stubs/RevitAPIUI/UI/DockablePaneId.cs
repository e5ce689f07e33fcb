// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.UI
{
    /// <summary>Compared by its Guid.</summary>
    public class DockablePaneId
    {
        private readonly Guid _guid;

        public DockablePaneId(Guid guid)
        {
            _guid = guid;
        }

        public override bool Equals(object obj)
        {
            var other = obj as DockablePaneId;
            return other != null && other._guid == _guid;
        }

        public override int GetHashCode()
        {
            return _guid.GetHashCode();
        }
    }
}
