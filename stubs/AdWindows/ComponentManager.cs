// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        // Kept as object so the class (and its event) loads where WPF does not exist.
        private static object _ribbon;

        /// <summary>The one ribbon, made on first use.</summary>
        public static RibbonControl Ribbon
        {
            get { return (RibbonControl)(_ribbon ?? (_ribbon = new RibbonControl())); }
        }

        /// <summary>Raised when a ribbon item runs; the args carry the item in their Item property.</summary>
        public static event EventHandler UIElementActivated;

        internal static void RaiseUIElementActivated(RibbonItem item)
        {
            UIElementActivated?.Invoke(null, new UIElementActivatedEventArgs(item));
        }
    }
}
