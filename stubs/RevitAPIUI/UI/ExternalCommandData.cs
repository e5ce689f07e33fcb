// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.UI
{
    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }
}
