using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.ScheduleElementFinder
{
    [Transaction(TransactionMode.Manual)]
    public sealed class ScheduleElementFinderCommand : IExternalCommand
    {
        /// <summary>
        /// Only one window is kept per Revit session. Running the command again brings the open
        /// window to the front instead of opening a second one.
        /// </summary>
        private static ScheduleElementFinderWindow _window;
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!Evdefen.Licensing.LicenseGate.Allow(GetType())) return Result.Cancelled;
            if (_window != null && _window.IsLoaded)
            {
                _window.Activate();
                return Result.Succeeded;
            }
            _window = new ScheduleElementFinderWindow();
            // Clearing the field on close lets the next run create a new window.
            _window.Closed += delegate { _window = null; };
            _window.Show();
            // Called after Show, so the window is loaded when the first search is raised.
            _window.Start();
            return Result.Succeeded;
        }
    }
}
