// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>A railing: its path, its rails, and whether it differs from its type (CanReset).</summary>
    public class Railing : Element
    {
        internal readonly List<Curve> Path = new List<Curve>();

        internal readonly List<ElementId> HandRailIds = new List<ElementId>();

        public ElementId TopRail { get; internal set; } = ElementId.InvalidElementId;

        public bool CanReset { get; internal set; }

        public IList<Curve> GetPath() { return Path.ToList(); }

        public IList<ElementId> GetHandRails() { return HandRailIds.ToList(); }

        /// <summary>Puts the railing back to its type; afterwards there is nothing left to reset.</summary>
        public void Reset() { CanReset = false; }
    }
}
