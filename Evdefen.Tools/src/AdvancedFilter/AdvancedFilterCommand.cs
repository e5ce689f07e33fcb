/*
 * Opens the advanced filter tool as a single modeless window. If the licence check passes, it
 * brings an already loaded window to the front; otherwise it creates and shows a new one.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.AdvancedFilter
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public sealed class AdvancedFilterCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData d, ref string m, ElementSet e)
        {
            if (!Evdefen.Licensing.LicenseGate.Allow(GetType())) return Result.Cancelled;
            if (_window != null && _window.IsLoaded) { _window.Activate(); return Result.Succeeded; }
            _window = new AdvancedFilterWindow();
            // Clearing the static field when the window closes lets the next run create a new
            // window instead of calling Activate on a closed one.
            _window.Closed += (s, a) => _window = null;
            _window.Show();
            return Result.Succeeded;
        }
        static AdvancedFilterWindow _window;
    }
}
