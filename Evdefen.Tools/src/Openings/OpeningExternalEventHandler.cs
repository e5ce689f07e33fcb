using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Evdefen.Commands.Collisions;

namespace Evdefen.Commands.Openings
{
    /// <summary>
    /// Serves the results window's requests in Revit's context. The window hands over the selected rows
    /// and the request before raising the event; requests that change the model end with a refresh of
    /// the rows, which reach the window through its dispatcher.
    /// </summary>
    internal sealed class OpeningExternalEventHandler : IExternalEventHandler
    {
        /// <summary>CompareOpenings adds this to the reason of an opening with exactly one matching cube.</summary>
        private const string UniqueMatch = "Геометрическая пара найдена";
        private readonly OpeningCoordinationSettings _settings;
        private readonly Dispatcher _dispatcher;
        private readonly Action<IList<OpeningCheckRow>> _updateRows;
        private List<OpeningCheckRow> _rows = new List<OpeningCheckRow>();

        public OpeningExternalEventHandler(OpeningCoordinationSettings settings, Dispatcher dispatcher, Action<IList<OpeningCheckRow>> updateRows)
        {
            _settings = settings; _dispatcher = dispatcher; _updateRows = updateRows;
        }

        /// <summary>Openings are created only at cubes approved by АР, КР and ИОС.</summary>
        public bool OnlyApproved { get; set; }
        public OpeningCreationScope ResultsScope { get; set; } = OpeningCreationScope.WholeDocument;
        public OpeningRevitRequest Request { get; set; }

        public void SetRows(IList<OpeningCheckRow> rows) { _rows = rows?.ToList() ?? new List<OpeningCheckRow>(); }

        public string GetName() { return EvdefenProduct.Name + " — координация отверстий"; }

        public void Execute(UIApplication app)
        {
            // The request is taken before any work, so a failure does not repeat it on the next raise.
            OpeningRevitRequest request = Request;
            Request = OpeningRevitRequest.None;
            UIDocument ui = app.ActiveUIDocument;
            if (request == OpeningRevitRequest.None || ui == null) return;
            try
            {
                switch (request)
                {
                    case OpeningRevitRequest.Select: ui.Selection.SetElementIds(LocalIds(ui.Document)); return;
                    case OpeningRevitRequest.Zoom: Zoom(ui); return;
                    case OpeningRevitRequest.SectionBoxRows: OpeningSectionBox.FromRecords(ui, _rows.SelectMany(x => new[] { x.CubeRecord, x.OpeningRecord })); return;
                    case OpeningRevitRequest.RefreshResults: break;
                    case OpeningRevitRequest.ManualLink: ManualLink(ui); break;
                    case OpeningRevitRequest.LinkSelected: Link(ui, OpeningCreationScope.Selected); break;
                    case OpeningRevitRequest.LinkView: Link(ui, OpeningCreationScope.ActiveView); break;
                    case OpeningRevitRequest.LinkDocument: Link(ui, OpeningCreationScope.WholeDocument); break;
                    case OpeningRevitRequest.CreateSelected: Create(ui, OpeningCreationScope.Selected); break;
                    case OpeningRevitRequest.CreateView: Create(ui, OpeningCreationScope.ActiveView); break;
                    case OpeningRevitRequest.CreateDocument: Create(ui, OpeningCreationScope.WholeDocument); break;
                }
                List<OpeningCheckRow> rows = Compare(ui, ResultsScope, null);
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => _updateRows(rows)));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex)
            {
                EvdefenLogger.Error("Openings: request " + request + " failed", ex);
                TaskDialog.Show(EvdefenProduct.Name + " — отверстия", ex.Message);
            }
        }

        /// <summary>Local elements of the rows: by id, or by unique id for rows read from a snapshot.</summary>
        private List<ElementId> LocalIds(Document doc)
        {
            return _rows.Select(r => r.LocalElementId != null && r.LocalElementId != ElementId.InvalidElementId ? doc.GetElement(r.LocalElementId)
                    : string.IsNullOrWhiteSpace(r.CubeId) ? null : doc.GetElement(r.CubeId))
                .Where(e => e != null).Select(e => e.Id).Distinct().ToList();
        }

        /// <summary>Local elements are shown; cubes of a link, which Revit cannot show, are zoomed to by their centres.</summary>
        private void Zoom(UIDocument ui)
        {
            List<ElementId> ids = LocalIds(ui.Document);
            if (ids.Count > 0) { ui.ShowElements(ids); return; }
            List<XYZ> points = _rows.Where(r => r.Center != null).Select(r => r.Center).ToList();
            UIView view = points.Count == 0 ? null : ui.GetOpenUIViews().FirstOrDefault(x => x.ViewId == ui.ActiveView.Id);
            if (view == null) return;
            double pad = CubeGeometry.Ft(1000);
            view.ZoomAndCenterRectangle(
                new XYZ(points.Min(x => x.X) - pad, points.Min(x => x.Y) - pad, points.Min(x => x.Z) - pad),
                new XYZ(points.Max(x => x.X) + pad, points.Max(x => x.Y) + pad, points.Max(x => x.Z) + pad));
        }

        /// <summary>
        /// Fresh rows for the model within the scope. Selected keeps the rows whose record (taken by
        /// selectedRecord) is also a record of a row handed over by the window.
        /// </summary>
        private List<OpeningCheckRow> Compare(UIDocument ui, OpeningCreationScope scope, Func<OpeningCheckRow, CubeRecord> selectedRecord)
        {
            Document doc = ui.Document;
            List<OpeningCheckRow> rows = OpeningCoordinationService.CompareOpenings(OpeningCoordinationService.CollectLinkedCubes(doc, _settings),
                OpeningCoordinationService.CollectLocal(doc, _settings, true), _settings);
            if (scope == OpeningCreationScope.Selected)
            {
                var chosen = new HashSet<string>(_rows.Select(selectedRecord).Where(x => x != null).Select(x => x.UniqueId), StringComparer.OrdinalIgnoreCase);
                return rows.Where(r => selectedRecord(r) != null && chosen.Contains(selectedRecord(r).UniqueId)).ToList();
            }
            if (scope != OpeningCreationScope.ActiveView) return rows;
            View view = ui.ActiveView;
            var shown = new HashSet<ElementId>(new FilteredElementCollector(doc, view.Id).OfCategory(BuiltInCategory.OST_GenericModel).WhereElementIsNotElementType().ToElementIds());
            BoundingBoxXYZ crop = view.CropBoxActive ? view.CropBox : null;
            // A row with a local opening is in the view when the view shows the opening; a cube of a
            // link is in it when its centre lies within the crop region (any place without a crop).
            return rows.Where(r => r.LocalElementId != null && r.LocalElementId != ElementId.InvalidElementId ? shown.Contains(r.LocalElementId)
                : crop == null || r.Center != null && Within(crop, r.Center)).ToList();
        }

        private static bool Within(BoundingBoxXYZ crop, XYZ point)
        {
            XYZ p = (crop.Transform ?? Transform.Identity).Inverse.OfPoint(point);
            return p.X >= crop.Min.X && p.X <= crop.Max.X && p.Y >= crop.Min.Y && p.Y <= crop.Max.Y;
        }

        /// <summary>Fills the cube's unique id into every opening in scope that has exactly one geometric match.</summary>
        private void Link(UIDocument ui, OpeningCreationScope scope)
        {
            Document doc = ui.Document;
            List<OpeningCheckRow> pairs = Compare(ui, scope, x => x.OpeningRecord)
                .Where(r => r.State == "ID не заполнен" && r.CubeRecord != null && (r.Details ?? "").Contains(UniqueMatch)).ToList();
            int linked = 0;
            using (var t = new Transaction(doc, EvdefenProduct.Name + " — заполнение ID кубиков"))
            {
                t.Start();
                foreach (OpeningCheckRow row in pairs)
                    if (WriteCubeId(doc.GetElement(row.OpeningRecord.LocalElementId), row.CubeRecord.UniqueId)) linked++;
                t.Commit();
            }
            TaskDialog.Show(EvdefenProduct.Name + " — заполнение ID", "Заполнено ID: " + linked + " из " + pairs.Count + " однозначных пар.");
        }

        /// <summary>The user picks a local opening, then a cube in a link; the opening takes the cube's unique id.</summary>
        private void ManualLink(UIDocument ui)
        {
            Document doc = ui.Document;
            Element opening = doc.GetElement(ui.Selection.PickObject(ObjectType.Element, new LocalFamilyFilter(_settings.OpeningFamilies), "Выберите отверстие"));
            Reference picked = ui.Selection.PickObject(ObjectType.LinkedElement, new LinkedFamilyFilter(_settings.CubeFamilies), "Выберите кубик в связи");
            var cube = (doc.GetElement(picked.ElementId) as RevitLinkInstance)?.GetLinkDocument()?.GetElement(picked.LinkedElementId) as FamilyInstance;
            if (!LocalFamilyFilter.Match(cube, _settings.CubeFamilies)) throw new InvalidOperationException("Выбранный элемент связи не является кубиком настроенных семейств.");
            using (var t = new Transaction(doc, EvdefenProduct.Name + " — привязка отверстия к кубику"))
            {
                t.Start();
                if (!WriteCubeId(opening, cube.UniqueId)) throw new InvalidOperationException("У отверстия нет доступного для записи параметра «" + _settings.CubeIdParameterName + "».");
                t.Commit();
            }
        }

        private bool WriteCubeId(Element opening, string cubeId)
        {
            Parameter p = opening?.LookupParameter(_settings.CubeIdParameterName) ?? opening?.LookupParameter("ID_Кубика");
            return p != null && !p.IsReadOnly && p.StorageType == StorageType.String && p.Set(cubeId);
        }

        /// <summary>
        /// Places the mapped opening family at every cube in scope that has no opening and is not marked
        /// deleted (with «Только согласованные», only at fully approved cubes), sized like the cube and
        /// carrying its unique id.
        /// </summary>
        private void Create(UIDocument ui, OpeningCreationScope scope)
        {
            Document doc = ui.Document;
            List<CubeRecord> cubes = Compare(ui, scope, x => x.CubeRecord)
                .Where(r => r.State == "Нет отверстия" && r.CubeRecord != null && !OpeningCoordinationService.IsDeleted(r.CubeRecord.Status)
                    && (!OnlyApproved || OpeningCoordinationService.IsFullyApproved(r.CubeRecord)))
                .Select(r => r.CubeRecord).ToList();
            var skipped = new List<string>();
            int created = 0;
            using (var t = new Transaction(doc, EvdefenProduct.Name + " — отверстия по кубикам"))
            {
                t.Start();
                foreach (CubeRecord cube in cubes)
                {
                    try { Place(doc, cube); created++; }
                    catch (Exception ex) { skipped.Add(cube.Family + " : " + cube.Type + " [" + cube.ElementId + "]: " + ex.Message); }
                }
                t.Commit();
            }
            TaskDialog.Show(EvdefenProduct.Name + " — создание отверстий", "Создано отверстий: " + created + "."
                + (skipped.Count == 0 ? "" : "\nНе созданы:\n" + string.Join("\n", skipped)));
        }

        private void Place(Document doc, CubeRecord cube)
        {
            OpeningFamilyMapping mapping = _settings.FamilyMappings.FirstOrDefault(x => string.Equals(x.CubeFamily, cube.Family, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(x.CubeType) || string.Equals(x.CubeType, cube.Type, StringComparison.OrdinalIgnoreCase)))
                ?? throw new InvalidOperationException("нет сопоставления семейства отверстия");
            FamilySymbol symbol = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(x => string.Equals(x.FamilyName, mapping.OpeningFamily, StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrWhiteSpace(mapping.OpeningType) || string.Equals(x.Name, mapping.OpeningType, StringComparison.OrdinalIgnoreCase)))
                ?? throw new InvalidOperationException("семейство «" + mapping.OpeningFamily + "» не загружено");
            if (!symbol.IsActive) symbol.Activate();
            bool wall = (cube.GeometryScheme ?? "").StartsWith("Wall", StringComparison.OrdinalIgnoreCase);
            // The host is the wall or slab of the model whose box holds the cube's centre; the level is
            // the highest one at or below the placement point.
            Element host = new FilteredElementCollector(doc).OfClass(wall ? typeof(Wall) : typeof(Floor)).WhereElementIsNotElementType()
                .FirstOrDefault(x => x.get_BoundingBox(null) is BoundingBoxXYZ b && new CubeBounds { Min = b.Min, Max = b.Max }.Overlaps(new CubeBounds { Min = cube.Center, Max = cube.Center }));
            List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(x => x.ProjectElevation).ToList();
            Level level = levels.LastOrDefault(x => x.ProjectElevation <= cube.PlacementPoint.Z + 1e-6) ?? levels.FirstOrDefault();
            FamilyInstance opening = doc.Create.NewFamilyInstance(cube.PlacementPoint, symbol, host, level, StructuralType.NonStructural);
            // A slab opening turns in plan to the cube's width axis; a wall opening follows its wall.
            XYZ hand = opening.HandOrientation;
            if (!wall && hand != null && cube.AxisWidth != null)
            {
                double angle = Math.Atan2(hand.X * cube.AxisWidth.Y - hand.Y * cube.AxisWidth.X, hand.X * cube.AxisWidth.X + hand.Y * cube.AxisWidth.Y);
                if (Math.Abs(angle) > 1e-9)
                    ElementTransformUtils.RotateElement(doc, opening.Id, Line.CreateBound(cube.PlacementPoint, cube.PlacementPoint + XYZ.BasisZ), angle);
            }
            // The opening's depth spans what the cube spans: the wall thickness, or the slab with the
            // cube's extra thickness above (offset 1) and below.
            foreach (var size in new[] { Tuple.Create(mapping.OpeningWidthParameter, cube.Width), Tuple.Create(mapping.OpeningHeightParameter, cube.Height),
                         Tuple.Create(mapping.OpeningDiameterParameter, cube.Diameter), Tuple.Create(mapping.OpeningDepthParameter, wall ? cube.GeometryDepth : cube.GeometryHeight) })
                if (size.Item2 > 1e-9) SetLength(opening, size.Item1, size.Item2);
            SetLength(opening, mapping.OpeningOffset1Parameter, wall ? 0 : cube.Offset1);
            SetLength(opening, mapping.OpeningOffset2Parameter, 0);
            WriteCubeId(opening, cube.UniqueId);
        }

        private static void SetLength(Element e, string name, double value)
        {
            Parameter p = string.IsNullOrWhiteSpace(name) ? null : e.LookupParameter(name);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) p.Set(value);
        }
    }
}
