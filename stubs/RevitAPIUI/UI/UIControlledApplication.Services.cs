// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.UI
{
    public partial class UIControlledApplication
    {
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; internal set; }
    }
}
