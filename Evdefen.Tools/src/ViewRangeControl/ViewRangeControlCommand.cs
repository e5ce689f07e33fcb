using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.ViewRangeControl
{
    /// <summary>
    /// Modeless window for the active plan's view range or the active section's bounds.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ViewRangeControlCommand : IExternalCommand
    {
        private static ViewRangeWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!Evdefen.Licensing.LicenseGate.Allow(GetType())) return Result.Cancelled;
            // One window per session; a repeated run brings it to the front.
            if (_window != null && _window.IsLoaded)
            {
                _window.Activate();
                return Result.Succeeded;
            }

            var handler = new ViewRangeHandler();
            // The window is modeless, so its changes go through an ExternalEvent.
            var exEvent = ExternalEvent.Create(handler);
            _window = new ViewRangeWindow(handler, exEvent);
            _window.Closed += (s, e) => { exEvent.Dispose(); _window = null; };
            _window.Show();
            return Result.Succeeded;
        }
    }
}
