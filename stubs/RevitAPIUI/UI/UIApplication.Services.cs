// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        private Autodesk.Revit.ApplicationServices.Application _application;

        /// <summary>The application set for the session, else the active document's.</summary>
        public Autodesk.Revit.ApplicationServices.Application Application
        {
            get { return _application ?? ActiveUIDocument?.Document?.Application; }
            internal set { _application = value; }
        }
    }
}
