using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evdefen.Commands.DynamoTools;

namespace Evdefen.Commands.PlanPreparation
{
    /// <summary>
    /// «Кладочный план»: the options window over the project's floor plans, then the builder,
    /// then its report.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class MasonryPlanCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // A denied license ends with Cancelled rather than Failed, so no error message is set.
            if (!Evdefen.Licensing.LicenseGate.Allow(GetType())) return Result.Cancelled;
            var uiDocument = data.Application.ActiveUIDocument;
            // Without an active document, or with a family document, the command fails with a
            // message asking to open a project.
            if (uiDocument == null || uiDocument.Document.IsFamilyDocument)
            {
                message = "Откройте проект.";
                return Result.Failed;
            }

            Document document = uiDocument.Document;
            // Only non-template floor plans that have an associated level are offered, sorted by
            // name.
            var plans = new FilteredElementCollector(document).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => v.ViewType == ViewType.FloorPlan && !v.IsTemplate && v.GenLevel != null)
                .OrderBy(v => v.Name).ToList();
            var templates = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
                .Where(v => v.IsTemplate).OrderBy(v => v.Name).ToList();
            var window = new MasonryPlanWindow(plans, templates, MasonryPlanStyle.FromProject(document), "К_",
                document.ActiveView as ViewPlan);
            // With the Revit main window as owner, the dialog stays in front of Revit while it is
            // open.
            new WindowInteropHelper(window).Owner = data.Application.MainWindowHandle;
            if (window.ShowDialog() != true) return Result.Cancelled;

            PlanPreparationReport report = new MasonryPlanBuilder().Run(uiDocument, window.Options);
            var reportWindow = new TextReportWindow("Кладочный план — результат", string.Join("\n", report.Lines));
            new WindowInteropHelper(reportWindow).Owner = data.Application.MainWindowHandle;
            // The report window is modeless, so Execute returns Succeeded while the report stays
            // open.
            reportWindow.Show();
            return Result.Succeeded;
        }
    }
}
