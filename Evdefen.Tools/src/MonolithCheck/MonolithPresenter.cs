using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.MonolithCheck
{
    /// <summary>Сверка АР–КЖ: показ выбранных расхождений в Revit.</summary>
    internal static class MonolithPresenter
    {
        /// <summary>
        /// Разница рисуется всегда; с участниками — ещё серые тела КЖ и выбор элементов АР;
        /// со связью — в выбор добавляются и экземпляры связи КЖ.
        /// </summary>
        public static void Show(UIDocument ui, MonolithCheckService service, List<MonolithDiscrepancy> rows, MonolithShowMode mode)
        {
            var selection = new List<ElementId>();
            List<MonolithMesh> context = null;
            if (mode != MonolithShowMode.DifferenceOnly)
            {
                service.Participants(rows, out var arElements, out context);
                selection.AddRange(arElements);
                if (mode == MonolithShowMode.ParticipantsWithLink)
                    selection.AddRange(service.LinkInstanceIds);
            }
            MonolithDiffGraphics.Show(ui.Document, rows, context);
            ui.Selection.SetElementIds(selection);
            ui.RefreshActiveView();
        }
    }
}
