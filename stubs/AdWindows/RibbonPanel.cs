// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Windows
{
    public class RibbonPanel
    {
    }
}
