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
            var window = _window;
            // Started once the window has loaded, as a search raised before that is dropped.
            window.Loaded += delegate { window.Start(); };
            _window.Show();
            return Result.Succeeded;
        }
    }
}
