// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.UI
{
    public class DockablePaneProviderData
    {
        // Kept as object so the class loads where WPF does not exist.
        private object _frameworkElement;

        internal DockablePaneProviderData()
        {
        }

        public System.Windows.FrameworkElement FrameworkElement
        {
            get { return (System.Windows.FrameworkElement)_frameworkElement; }
            set { _frameworkElement = value; }
        }

        public bool VisibleByDefault { get; set; } = true;

        public DockablePaneState InitialState { get; set; }
    }
}
