using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.WallAssemblies
{
    /// Точка входа окна «Пироги стен» из ленты.
    [Transaction(TransactionMode.Manual)]
    public sealed class WallAssemblyCommand : IExternalCommand
    {
        private static WallAssemblyWindow _window;

        /// <summary>
        /// Only one window is kept open: a repeated run brings it to the front. The window is
        /// modeless and reads the active view through its own ExternalEvent.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!Evdefen.Licensing.LicenseGate.Allow(GetType())) return Result.Cancelled;
            var uiDocument = data.Application.ActiveUIDocument;
            if (uiDocument == null || uiDocument.Document.IsFamilyDocument)
            {
                message = "Откройте проект.";
                return Result.Failed;
            }

            if (_window != null && _window.IsLoaded)
            {
                _window.Activate();
                return Result.Succeeded;
            }

            _window = new WallAssemblyWindow();
            _window.Closed += delegate { _window = null; };
            _window.Show();
            _window.RefreshGroups();
            return Result.Succeeded;
        }
    }
}
