// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Windows
{
    /// <summary>A pulldown, split button or stacked group: the add-in finds its buttons through an "Items" property.</summary>
    internal sealed class RibbonItemGroup : RibbonItem
    {
        public IList<RibbonItem> Items { get; } = new List<RibbonItem>();
    }
}
