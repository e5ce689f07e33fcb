/*
 * Opens the project cleanup window for the active Revit project after a licence check, or brings
 * an already loaded window to the front. Any exception is logged, shown in a dialog and reported
 * to Revit as Failed with its message.
 */
using System;
using Evdefen.Commands.Collisions;

namespace Evdefen.Commands.ProjectCleanup
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ProjectCleanupCommand : Autodesk.Revit.UI.IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData,
            ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            // A refused licence ends the command as Cancelled before the document is checked.
            if (!Evdefen.Licensing.LicenseGate.Allow(GetType()))
                return Autodesk.Revit.UI.Result.Cancelled;
            try
            {
                Autodesk.Revit.UI.UIDocument uidoc = commandData.Application.ActiveUIDocument;
                // A missing active document or a family document is rejected.
                if (uidoc == null || uidoc.Document.IsFamilyDocument)
                {
                    Autodesk.Revit.UI.TaskDialog.Show("Очистка проекта", "Откройте проект Revit.");
                    return Autodesk.Revit.UI.Result.Cancelled;
                }
                if (ProjectCleanupWindow.Current != null && ProjectCleanupWindow.Current.IsLoaded)
                {
                    // Окно уже открыто: возвращаем его наверх.
                    ProjectCleanupWindow.Current.Activate();
                    return Autodesk.Revit.UI.Result.Succeeded;
                }
                // Storing the window in Current lets a later call activate it instead of opening a
                // second one while it stays loaded.
                ProjectCleanupWindow.Current = new ProjectCleanupWindow(uidoc);
                ProjectCleanupWindow.Current.Show();
                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                EvdefenLogger.Error("Очистка проекта", ex);
                Autodesk.Revit.UI.TaskDialog.Show("Очистка проекта", "Не удалось выполнить очистку:\n" + ex.Message);
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }
}
