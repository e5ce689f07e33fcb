// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The worksets of a document; tests add them with Add (or the add-in with Workset.Create).</summary>
    public class WorksetTable
    {
        private int _nextId = 1;

        internal WorksetTable(Document document) { }

        internal readonly List<Workset> Worksets = new List<Workset>();

        /// <summary>Who created, last changed and owns each element (WorksharingUtils.GetWorksharingTooltipInfo answers from it).</summary>
        internal readonly Dictionary<ElementId, WorksharingTooltipInfo> TooltipInfo = new Dictionary<ElementId, WorksharingTooltipInfo>();

        internal Workset Add(string name)
        {
            var workset = new Workset(new WorksetId(_nextId++), name);
            Worksets.Add(workset);
            return workset;
        }

        public Workset GetWorkset(WorksetId id) { return Worksets.FirstOrDefault(w => w.Id == id); }

        /// <summary>The workset new elements go on; tests may set it (else the first workset).</summary>
        internal WorksetId ActiveWorksetId;

        public WorksetId GetActiveWorksetId() { return ActiveWorksetId ?? (Worksets.Count > 0 ? Worksets[0].Id : new WorksetId(0)); }

        public static bool IsWorksetNameUnique(Document document, string name)
        {
            return !document.GetWorksetTable().Worksets.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
