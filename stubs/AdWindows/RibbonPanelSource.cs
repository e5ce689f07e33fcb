// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Windows
{
    public class RibbonPanelSource
    {
        public string Title { get; set; }

        public IList<RibbonItem> Items { get; } = new List<RibbonItem>();
    }
}
