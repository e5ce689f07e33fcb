// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Windows
{
    public class RibbonItem
    {
        public string Id { get; set; }

        public string Text { get; set; }

        public bool ShowText { get; set; } = true;
    }
}
