// Stand-in for the host's API, written from the add-in's calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private IEnumerable<Workset> _worksets;

        public FilteredWorksetCollector(Document document) { _worksets = document.GetWorksetTable().Worksets.ToList(); }

        public FilteredWorksetCollector OfKind(WorksetKind kind)
        {
            _worksets = _worksets.Where(w => w.Kind == kind).ToList();
            return this;
        }

        public IList<Workset> ToWorksets() { return _worksets.ToList(); }

        public IEnumerator<Workset> GetEnumerator() { return _worksets.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
