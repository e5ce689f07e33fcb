// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Windows
{
    public class RibbonTab
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Title { get; set; }

        public IList<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }
}
