// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.UI
{
    /// <summary>A registered pane: shown or hidden, starting as its provider's VisibleByDefault says.</summary>
    public class DockablePane
    {
        private bool _shown;

        internal DockablePane(DockablePaneId id, string title, bool shown)
        {
            Id = id;
            Title = title;
            _shown = shown;
        }

        internal DockablePaneId Id { get; }

        internal string Title { get; }

        public bool IsShown()
        {
            return _shown;
        }

        public void Show()
        {
            _shown = true;
        }

        public void Hide()
        {
            _shown = false;
        }
    }
}
