// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.UI
{
    // Names the ApplicationServices types; the project file compiles it once RevitAPI has them.
    public partial class UIControlledApplication
    {
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; internal set; }
    }
}
