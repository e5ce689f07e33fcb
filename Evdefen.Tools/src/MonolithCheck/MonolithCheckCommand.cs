/*
 * Runs an AR–KZh reconciliation against the project's loaded Revit links and shows the results in
 * a modeless window. It first checks the license and refocuses any window that is already open.
 * Otherwise it lists the distinct link names, collects settings in a modal dialog and saves them.
 * It then runs the check behind a progress window and opens the result window. The static window
 * reference keeps at most one result window per session.
 */
using System;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evdefen.Commands.Collisions;
using Evdefen.Licensing;

namespace Evdefen.Commands.MonolithCheck
{
    [Transaction(TransactionMode.Manual)]
    public sealed class MonolithCheckCommand : IExternalCommand
    {
        /// <summary>
        /// Shared across invocations so that a second run reuses the open window. It is reset to
        /// null by the window's Closed handler.
        /// </summary>
        private static MonolithCheckWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.Allow(GetType()))
            {
                return Result.Cancelled;
            }
            try
            {
                // A visible window is restored if minimized and focused, and no new check is
                // started; its existing service and results stay in place.
                if (_window != null && _window.IsVisible)
                {
                    if (_window.WindowState == WindowState.Minimized)
                    {
                        _window.WindowState = WindowState.Normal;
                    }
                    _window.Activate();
                    return Result.Succeeded;
                }

                UIDocument uiDocument = commandData.Application.ActiveUIDocument;
                Document document = uiDocument.Document;
                // Distinct by name, so two loaded instances of the same link show up once in the
                // settings dialog.
                var links = MonolithCheckService.LoadedLinks(document).Select(MonolithCheckService.LinkName).Distinct().ToList();
                if (links.Count == 0)
                {
                    TaskDialog.Show("Сверка АР–КЖ", "В проекте нет загруженных Revit-связей. Загрузите связь КЖ и повторите.");
                    return Result.Cancelled;
                }

                var settings = MonolithCheckSettings.Load();
                View activeView = uiDocument.ActiveView;
                bool scopedByView = MonolithCheckService.CanScope(activeView);
                var settingsWindow = new MonolithCheckSettingsWindow(document, settings, links,
                    scopedByView ? activeView : null);
                if (settingsWindow.ShowDialog() != true)
                {
                    return Result.Cancelled;
                }
                settings.Save();

                // The active view is passed only if the user asked for view scoping and CanScope
                // accepted the view; otherwise the service gets null.
                var service = new MonolithCheckService(document, settings, settings.CheckActiveView && scopedByView ? activeView : null);
                MonolithCheckResult initial;
                try
                {
                    // A cancel in the progress window ends the command as Cancelled, not Failed,
                    // and no result window is created.
                    initial = MonolithProgressWindow.Run(progress => service.Run(progress));
                }
                catch (OperationCanceledException)
                {
                    return Result.Cancelled;
                }

                _window = new MonolithCheckWindow(service, initial);
                // Clearing the static field on close lets the next Execute build a fresh window
                // instead of activating a closed one.
                _window.Closed += (s, e) => _window = null;
                _window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Setting message hands the error text back to Revit alongside Result.Failed; the
                // error is also logged and shown to the user.
                message = ex.Message;
                EvdefenLogger.Error("Сверка АР–КЖ", ex);
                TaskDialog.Show("Сверка АР–КЖ", "Не удалось выполнить сверку:\n" + ex.Message);
                return Result.Failed;
            }
        }
    }
}
