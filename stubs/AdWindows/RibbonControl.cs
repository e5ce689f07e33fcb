// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Windows
{
    /// <summary>The ribbon: a WPF element (the add-in walks its visual tree) holding the tabs.</summary>
    public class RibbonControl : System.Windows.FrameworkElement
    {
        public IList<RibbonTab> Tabs { get; } = new List<RibbonTab>();
    }
}
