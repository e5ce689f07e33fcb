using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evdefen.Licensing;

namespace Evdefen.Commands.RoomWallParameters
{
    [Transaction(TransactionMode.Manual)]
    public sealed class RoomWallParametersCommand : IExternalCommand
    {
        /// <summary>
        /// Only one window is kept per Revit session. Running the command again brings the open
        /// window to the front instead of opening a second one.
        /// </summary>
        private static RoomWallParametersWindow _window;
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!LicenseGate.Allow(GetType()))
                return Result.Cancelled;
            if (_window != null && _window.IsLoaded)
            {
                _window.Activate();
                return Result.Succeeded;
            }
            _window = new RoomWallParametersWindow();
            // Clearing the field on close lets the next run create a new window.
            _window.Closed += delegate { _window = null; };
            _window.Show();
            // Called after Show, so the window already exists and is loaded when the parameter
            // lists are requested.
            _window.InitializeParameters();
            return Result.Succeeded;
        }
    }
}
