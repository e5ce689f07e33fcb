/*
 * Opens a single modeless collisions window from a Revit command, after a license check, and keeps
 * it showing the current project's title. Static fields hold the window across command runs, so a
 * second run brings the open window forward instead of opening another. The project events are
 * hooked up only once and reach whatever window is open at the time.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Evdefen.Licensing;

namespace Evdefen.Commands.Collisions
{
    [Transaction(TransactionMode.Manual)]
    public class CollisionsCommand : IExternalCommand
    {
        private static Views.MainWindow _window;
        private static bool _projectEventsSubscribed;

        public Result Execute(
          ExternalCommandData commandData,
          ref string message,
          ElementSet elements)
        {
            if (!LicenseGate.Allow(GetType()))
            {
                return Result.Cancelled;
            }

            if (_window != null && _window.IsVisible)
            {
                _window.Activate();
                return Result.Succeeded;
            }

            UIApplication uiApp = commandData.Application;
            SubscribeProjectEvents(uiApp);
            _window = new Views.MainWindow(uiApp);
            // Clearing the field on close lets the next run create a new window.
            _window.Closed += (sender, args) => _window = null;
            _window.Show();
            return Result.Succeeded;
        }

        private static void SubscribeProjectEvents(UIApplication application)
        {
            if (_projectEventsSubscribed)
            {
                return;
            }

            // The flag keeps later runs from attaching duplicate handlers; they stay attached
            // after the window closes, and the null check makes them do nothing then.
            _projectEventsSubscribed = true;

            application.ViewActivated += (sender, args) => _window?.ShowProjectTitle(args.Document?.Title);
            // After a close, the title comes from the remaining active document, or null if none
            // is open.
            application.Application.DocumentClosed += (sender, args) => _window?.ShowProjectTitle(application.ActiveUIDocument?.Document?.Title);
        }
    }
}
