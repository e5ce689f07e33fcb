// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Windows
{
    internal sealed class UIElementActivatedEventArgs : EventArgs
    {
        internal UIElementActivatedEventArgs(RibbonItem item)
        {
            Item = item;
        }

        public RibbonItem Item { get; }
    }
}
