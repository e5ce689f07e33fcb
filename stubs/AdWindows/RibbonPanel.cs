// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Windows
{
    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }

        public bool IsVisible { get; set; } = true;
    }
}
