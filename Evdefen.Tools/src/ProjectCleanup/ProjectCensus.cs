/*
 * Counts usage facts in separate read-only passes over the document. One pass counts instances per
 * type. Another counts how many other types point at an element through element-id parameters. A
 * third records which views and schedules sit on which sheets. Build runs all three passes, and
 * BuildPlacements runs only the sheet pass, leaving the use and reference maps empty. Maps are
 * keyed by integer element id and read through Uses and Refs, which return 0 for unknown ids.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.ProjectCleanup
{
    /// <summary>
    /// Независимые пересчёты использования. Каждый факт засчитывается один раз в
    /// собственном проходе, без Transaction.
    ///
    /// - тип считается «используемым», если на него есть хотя бы один экземпляр;
    /// - элемент, на который ссылается другой типоразмер параметром, получает
    ///   ссылку, даже если собственных копий нет.
    /// </summary>
    internal sealed class ProjectCensus
    {
        /// <summary>Число экземпляров на тип: ElementId типа -> число копий.</summary>
        public Dictionary<int, int> TypeUses { get; } = new Dictionary<int, int>();

        /// <summary>Сколько типоразмеров ссылается на этот элемент через параметр.</summary>
        public Dictionary<int, int> TypeRefs { get; } = new Dictionary<int, int>();

        /// <summary>Один экземпляр на тип, для измерения фактической геометрии.</summary>
        public Dictionary<int, ElementId> SampleOf { get; } = new Dictionary<int, ElementId>();

        /// <summary>Размещения видов и спецификаций на листах.</summary>
        public Dictionary<int, List<string>> OnSheets { get; } = new Dictionary<int, List<string>>();
        /// <summary>
        /// SheetIds holds every sheet; PlacedViewIds holds every view or schedule placed on at
        /// least one sheet.
        /// </summary>
        public HashSet<int> SheetIds { get; } = new HashSet<int>();
        public HashSet<int> PlacedViewIds { get; } = new HashSet<int>();

        public int Uses(ElementId typeId) => TypeUses.TryGetValue(typeId.IntegerValue, out int n) ? n : 0;
        public int Refs(ElementId typeId) => TypeRefs.TryGetValue(typeId.IntegerValue, out int n) ? n : 0;

        public static ProjectCensus Build(Document doc)
        {
            // The passes fill separate maps, so their order does not change the result.
            var census = new ProjectCensus();
            census.CountInstances(doc);
            census.CountReferences(doc);
            census.CountPlacements(doc);
            return census;
        }

        /// <summary>
        /// Только листы и размещения видов на них, без подсчёта экземпляров и ссылок.
        /// </summary>
        public static ProjectCensus BuildPlacements(Document doc)
        {
            var census = new ProjectCensus();
            census.CountPlacements(doc);
            return census;
        }

        private void CountInstances(Document doc)
        {
            foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                try
                {
                    // Elements without a type are skipped; finally still disposes them after
                    // continue.
                    ElementId typeId = element.GetTypeId();
                    if (typeId == null || typeId == ElementId.InvalidElementId)
                        continue;
                    int id = typeId.IntegerValue;
                    TypeUses[id] = TypeUses.TryGetValue(id, out int n) ? n + 1 : 1;

                    // The first FamilyInstance met for a type becomes its sample; other instances
                    // count toward TypeUses but never become samples.
                    if (!SampleOf.ContainsKey(id) && element is FamilyInstance)
                        SampleOf[id] = element.Id;
                }
                finally { element.Dispose(); }
            }
        }

        private void CountReferences(Document doc)
        {
            foreach (Element type in new FilteredElementCollector(doc).WhereElementIsElementType())
            {
                try
                {
                    // Family types are not scanned as referrers, so their parameters add no
                    // references.
                    if (type is FamilySymbol)
                        continue;
                    var ids = new HashSet<int>();
                    foreach (Parameter p in type.Parameters)
                    {
                        if (p.StorageType != StorageType.ElementId)
                            continue;
                        ElementId value = p.AsElementId();
                        // Null, non-positive and self-pointing values are ignored, and the set
                        // counts each target once per type: two parameters of one type pointing at
                        // the same material add 1.
                        if (value == null || value.IntegerValue <= 0 || value == type.Id)
                            continue;
                        if (!ids.Add(value.IntegerValue))
                            continue;
                        TypeRefs[value.IntegerValue] = TypeRefs.TryGetValue(value.IntegerValue, out int n) ? n + 1 : 1;
                    }
                }
                catch { }
                finally { type.Dispose(); }
            }
        }

        private void CountPlacements(Document doc)
        {
            foreach (ViewSheet sheet in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
                SheetIds.Add(sheet.Id.IntegerValue);

            foreach (Viewport viewport in new FilteredElementCollector(doc).OfClass(typeof(Viewport)))
                Place(doc, viewport.ViewId, viewport.SheetId);

            // For schedules, OwnerViewId is taken as the sheet.
            foreach (ScheduleSheetInstance schedule in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)))
                Place(doc, schedule.ScheduleId, schedule.OwnerViewId);
        }

        private void Place(Document doc, ElementId viewId, ElementId sheetId)
        {
            if (viewId == null || viewId == ElementId.InvalidElementId)
                return;
            // An unresolved sheet is recorded as "?"; a view placed several times gets one sheet
            // number per placement.
            string number = (doc.GetElement(sheetId) as ViewSheet)?.SheetNumber ?? "?";
            PlacedViewIds.Add(viewId.IntegerValue);
            if (!OnSheets.TryGetValue(viewId.IntegerValue, out List<string> list))
                OnSheets[viewId.IntegerValue] = list = new List<string>();
            list.Add(number);
        }
    }
}
