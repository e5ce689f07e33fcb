/*
 * Runs the cube check over a model and a linked model as a Revit external-event handler that works
 * in short slices. Each Execute call advances a phase machine for about 100 ms, or one batch of
 * section creation, reports progress through the step callback, and leaves _position where the
 * next call resumes. The phases read cubes of the configured families, index host walls, floors
 * and openings, and prepare the cubes in scope. They then either audit requirements or analyze
 * wall section groups and create sections in undo-grouped batches. DocumentChanged marks the run
 * dirty on outside edits, and _ownWrite mutes that flag for the handler's own writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Evdefen.Commands.Collisions;

namespace Evdefen.Commands.Openings
{
    internal sealed partial class CubeToolsHandler : IExternalEventHandler, IDisposable
    {
        private readonly UIApplication _app;
        private readonly Document _doc;
        /// <summary>
        /// Chooses the pipeline: true builds section groups, sections and dimensions; false only
        /// prepares and checks requirements.
        /// </summary>
        private readonly bool _sectionsMode;
        private readonly OpeningCoordinationSettings _settings;
        private readonly Action<CubeToolRow> _row;
        /// <summary>
        /// Progress callback taking message, position, total and a flag; the flag is true only for
        /// interim reports from a running slice, and stops and selection results pass false.
        /// </summary>
        private readonly Action<string, int, int, bool> _step;
        /// <summary>
        /// Cubes inside the chosen scope, which phases 2 to 4 walk; _cubes indexes every matching
        /// cube regardless of scope.
        /// </summary>
        private readonly List<CubeModelItem> _selected = new List<CubeModelItem>();
        private readonly Stopwatch _elapsed = new Stopwatch();
        /// <summary>
        /// Times the current phase; Phase and Stop append its duration to _timings, which every
        /// progress message repeats.
        /// </summary>
        private Stopwatch _phaseTime = new Stopwatch();
        private readonly List<string> _timings = new List<string>();
        /// <summary>
        /// The other model: with _reverse it supplies the cubes, otherwise the host walls, floors
        /// and openings.
        /// </summary>
        private Document _ar;
        private RevitLinkInstance _link;
        /// <summary>
        /// _phase selects the branch in Execute (0 to 4), _position is the cursor into that phase's
        /// list, and _total is its length for progress.
        /// </summary>
        private int _linkId, _scope, _phase, _position, _total;
        /// <summary>
        /// _ownWrite is set around the handler's own transactions so DocumentChanged ignores them;
        /// _dirty is set by outside changes and stops the run on the next slice.
        /// </summary>
        private bool _reverse, _reverseRequest, _scopeAll, _starting, _dirty, _ownWrite;
        private bool _disposed;
        private List<CubeBounds> _regions;
        private List<CubeToolRow> _select;
        private bool _show, _open, _crop;
        private string _phaseName;
        /// <summary>
        /// Closing is deferred: the next Execute sees the stored callback, removes the service
        /// view, disposes the handler and then invokes the callback.
        /// </summary>
        public void RequestClose(Action completed) { CancelRequested = true; _closeCompleted = completed; }
        public bool CancelRequested { get; set; }
        private Action _closeCompleted;

        /// <summary>
        /// Candidate cube ids walked in phase 0; _linkedIds holds the host element ids walked in
        /// phase 1.
        /// </summary>
        private List<ElementId> _localIds;
        private List<ElementId> _linkedIds;
        /// <summary>
        /// Integer ids of the cubes in scope in direct mode; phase 0 tests membership here instead
        /// of using regions.
        /// </summary>
        private HashSet<int> _scopeIds;
        /// <summary>
        /// Index of host elements filled in phase 1; _cubes indexes cubes filled in phase 0, and
        /// both feed the audit and sections.
        /// </summary>
        private CubeSpatialIndex _model;
        private CubeSpatialIndex _cubes;
        private CubeAudit _audit;
        private CubeSections _sections;
        private List<CubeSectionGroup> _groups;

        public CubeToolsHandler(UIApplication app, Document doc, bool sections, OpeningCoordinationSettings settings,
            Action<CubeToolRow> row, Action<string, int, int, bool> step)
        {
            _app = app; _doc = doc; _sectionsMode = sections; _settings = settings; _row = row; _step = step;
            // The subscription lives until Dispose removes it, so every handler must be disposed.
            app.Application.DocumentChanged += DocumentChanged;
        }
        public void Dispose()
        {
            // Flags are set before unsubscribing so any later Execute returns early and a running
            // loop sees cancellation.
            _disposed = true;
            CancelRequested = true;
            _app.Application.DocumentChanged -= DocumentChanged;
            Clear();
        }
        private void DocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            // && binds tighter than ||, so the transaction-name test applies only to committed
            // operations; those named like the sections transaction, and anything during
            // _ownWrite, are the handler's own.
            if (_ownWrite || e.Operation == UndoOperation.TransactionCommitted
                && _sections != null && e.GetTransactionNames().Contains(_sections.TransactionName)) return;
            // Only changes to the checked model or the other model invalidate the indexes.
            if (_doc.Equals(e.GetDocument()) || (_ar != null && _ar.Equals(e.GetDocument()))) _dirty = true;
        }
        public string GetName() { return EvdefenProduct.Name + " — кубики: разрезы и требования"; }

        /// Короткий запрос диалога (id + область), выбор — подготовленным списком в конце.
        public void StartRequest(int link, int scope, bool reverse = false)
        {
            // Start runs on the next Execute; clearing _select ensures a leftover selection
            // request does not take that call instead.
            _linkId = link; _scope = scope; _reverseRequest = reverse; _starting = true; CancelRequested = false;
            _select = null;
        }
        public void SelectRequest(List<CubeToolRow> rows, bool show, bool open, bool crop = false)
        {
            // Served ahead of any running phase on the next Execute, without advancing the run.
            _select = rows; _show = show; _open = open; _crop = crop;
        }

        public void Execute(UIApplication app)
        {
            // The close path takes priority over everything else, including a disposed handler.
            if (_closeCompleted != null)
            {
                // Kept locally because the finally block nulls the field before invoking it.
                Action completed = _closeCompleted;
                DeleteServiceView();
                try { Dispose(); }
                catch (Exception ex) { EvdefenLogger.Error("Cube tools: close failed", ex); }
                finally { _closeCompleted = null; completed(); }
                return;
            }
            // After disposal every index is null, so no phase may run.
            if (_disposed) return;
            try
            {
                // Results and indexes belong to the launching model, so another active document
                // aborts; the exception reaches the outer catch and Stop.
                if (!_doc.IsValidObject || app.ActiveUIDocument == null || !_doc.Equals(app.ActiveUIDocument.Document))
                    throw new InvalidOperationException(
                        "Активируйте модель, из которой запущена проверка. Запуск из другого документа не выполняется.");
                if (_select != null)
                {
                    // A selection failure is only reported; the run state stays as it was.
                    try { Select(app.ActiveUIDocument); }
                    catch (Exception ex) { _step(ex.Message, 0, 1, false); return; }
                    _step(_crop ? "3D-вид обрезан по кубику." : "Выбор обновлён.", 0, 1, false);
                    return;
                }
                if (_starting)
                {
                    // Cleared before Start so a failing Start is not repeated on the next call.
                    _starting = false;
                    Start(app.ActiveUIDocument);
                }
                if (CancelRequested) { Stop("Прервано. Уже созданные разрезы и полученные результаты сохранены."); return; }
                if (_dirty) { Stop("Модель изменилась во время обработки. Результаты частичные; запустите заново."); return; }
                // The link can be unloaded between slices, which would invalidate _ar and every
                // linked element.
                if (_ar == null || !_ar.IsValidObject || _link == null || !_link.IsValidObject || _link.GetLinkDocument() == null)
                    throw new InvalidOperationException(
                        _reverse ? "Связь с кубиками выгружена или недоступна." : "Связь АР выгружена или недоступна.");
                // Each continue jumps to the while test, so the 100 ms budget and cancellation are
                // checked after every item.
                Stopwatch watch = Stopwatch.StartNew();
                do
                {
                    if (_phase == 0)
                    {
                        if (_position >= _localIds.Count)
                        {
                            // With no cube in scope, later phases have nothing to process, so the
                            // run ends here.
                            if (_selected.Count == 0) { Stop(_reverse ? "В выбранной области нет кубиков настроенных семейств в связи." : "В выбранной области нет кубиков настроенных семейств."); return; }
                            Phase(1, "Индекс АР", _linkedIds.Count); continue;
                        }
                        // In reverse mode the cubes live in the other model and need the link
                        // instance for their transform.
                        Document localDoc = _reverse ? _ar : _doc;
                        RevitLinkInstance localLink = _reverse ? _link : null;
                        FamilyInstance instance = localDoc.GetElement(_localIds[_position++]) as FamilyInstance;
                        // Family names compare case-insensitively, and an empty or blank Type
                        // accepts every type: a rule with Family "Cube" and no Type accepts an
                        // instance of family "cube" of any type.
                        if (instance == null || !_settings.CubeFamilies.Any(r => string.Equals(r.Family, instance.Symbol.FamilyName, StringComparison.OrdinalIgnoreCase) &&
                                (string.IsNullOrWhiteSpace(r.Type) || string.Equals(r.Type, instance.Symbol.Name, StringComparison.OrdinalIgnoreCase)))) continue;
                        CubeModelItem broken = CubeModelItem.Read(instance, localLink);
                        if (broken == null)
                        {
                            // A cube without readable size is reported only when it lies in scope;
                            // out-of-scope ones are dropped silently.
                            if (_reverse ? _scopeAll : _scopeIds.Contains(instance.Id.IntegerValue))
                                _row(new CubeToolRow { CubeId = instance.Id.IntegerValue, CubeUniqueId = instance.UniqueId, Status = "Проверить", Rule = "Геометрия", Reason = "Не получены габариты кубика." });
                            continue;
                        }
                        broken.ApplyWallCubeDimensions(_reverse ? OpeningCoordinationService.ReadLinked(instance, _link, _settings, false) : OpeningCoordinationService.ReadLocal(instance, _settings, false));
                        // Every matching cube is indexed, so the audit sees neighbours outside the
                        // scope too.
                        _cubes.Add(broken);
                        // Reverse mode keeps cubes overlapping any region within
                        // CubeGeometry.Ft(50), or all cubes; direct mode uses the scope ids.
                        if (_reverse ? (_scopeAll || _regions.Any(r => broken.Box.Overlaps(r, CubeGeometry.Ft(50)))) : _scopeIds.Contains(instance.Id.IntegerValue)) _selected.Add(broken);
                        continue;
                    }
                    if (_phase == 1)
                    {
                        if (_position >= _linkedIds.Count)
                        {
                            // Built only here, once both indexes are complete.
                            _audit = new CubeAudit(_settings, _model, _cubes, _row);
                            if (_sectionsMode) _sections = new CubeSections(_doc, _settings.CubeTools, _audit, _model, _cubes, _selected, _row);
                            Phase(2, _sectionsMode ? "Поиск стен и плит" : "Подготовка 3D-геометрии", _selected.Count); continue;
                        }
                        // Hosts come from the opposite side to the cubes.
                        Document hostDoc = _reverse ? _doc : _ar;
                        Element element = hostDoc.GetElement(_linkedIds[_position++]);
                        if (element == null) continue;
                        CubeToolsSettings tools = _settings.CubeTools;
                        FamilyInstance family = element as FamilyInstance;
                        // strict marks elements of the configured opening families; they are
                        // indexed as openings.
                        bool strict = family != null && _settings.OpeningFamilies.Any(r => string.Equals(r.Family, family.Symbol.FamilyName, StringComparison.OrdinalIgnoreCase) &&
                            (string.IsNullOrWhiteSpace(r.Type) || string.Equals(r.Type, family.Symbol.Name, StringComparison.OrdinalIgnoreCase)));
                        // Generic models are indexed only as openings, and floors only when their
                        // parameter value is listed in the settings.
                        if (element.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_GenericModel && !strict) continue;
                        if (element is Floor && !CubeToolsSettings.Matches(
                            CubeGeometry.ParameterText(element, tools.FloorParameter), tools.FloorValues)) continue;
                        // The link is passed only in direct mode, where the hosts sit in the
                        // linked model.
                        CubeModelItem item = CubeModelItem.Read(element, _reverse ? null : _link);
                        if (item == null) continue;
                        item.IsOpening = strict;
                        // Only walls get HostEligible from the wall parameter; other elements keep
                        // the default.
                        if (element is Wall) item.HostEligible = CubeToolsSettings.Matches(
                            CubeGeometry.ParameterText(element, tools.WallParameter), tools.WallValues);
                        _model.Add(item);
                        continue;
                    }
                    if (_phase == 2)
                    {
                        if (_position >= _selected.Count)
                        {
                            if (!_sectionsMode) Phase(3, "Проверка требований", _selected.Count);
                            else
                            {
                                // Copied once so phases 3 and 4 index a fixed list by _position.
                                _groups = _sections.Groups.ToList();
                                _ownWrite = true;
                                // The ray view is the handler's own write, so _ownWrite keeps it
                                // from marking the run dirty.
                                try { _sections.CreateRayView(); }
                                finally { _ownWrite = false; }
                                Phase(3, "Поиск целей размеров", _groups.Count);
                            }
                            continue;
                        }
                        CubeModelItem current = _selected[_position++];
                        // Failures turn into rows for that cube, so one bad cube does not stop the
                        // run.
                        try { if (_sectionsMode) _sections.Add(current); else _audit.Prepare(current); }
                        catch (Exception ex) { _row(_audit.Row(current, "Проверить", "Обработка", ex.Message)); }
                        continue;
                    }
                    if (_phase == 3)
                    {
                        if (!_sectionsMode)
                        {
                            if (_position >= _selected.Count) { Stop("Проверка завершена. Кубиков: " + _selected.Count + "."); return; }
                            CubeModelItem item = _selected[_position++];
                            try { _audit.Check(item); }
                            catch (Exception ex) { _row(_audit.Row(item, "Проверить", "Проверка", ex.Message)); }
                            continue;
                        }
                        if (_position >= _groups.Count)
                        {
                            // ресурсы проекции удаляются до и независимо от финальной транзакции разрезов
                            _ownWrite = true;
                            // Removed before phase 4, so section batches run without the
                            // projection view in the model.
                            try { _sections.DeleteRayView(); }
                            finally { _ownWrite = false; }
                            Phase(4, "Создание разрезов и размеров", _groups.Count); continue;
                        }
                        CubeSectionGroup group = _groups[_position++];
                        try { _sections.Analyze(group); }
                        catch (Exception ex) { foreach (CubeModelItem item in group.Cubes) _row(_audit.Row(item, "Ошибка", "Поиск размеров", "Стена " + group.Wall.Element.Id + ": " + ex.Message)); }
                        continue;
                    }
                    if (_position >= _groups.Count) { Stop("Обработка завершена. Групп стен/этажей: " + _groups.Count + ". Результат создания — в таблице."); return; }
                    // Up to ten groups per batch: with _position 20 and 25 groups, end is 25 and
                    // the batch is named "…21–25".
                    int end = Math.Min(_position + 10, _groups.Count);
                    _ownWrite = true;
                    try
                    {
                        // The group is assimilated into one undo step; any other status throws,
                        // and the outer catch stops the run.
                        using (TransactionGroup batch = new TransactionGroup(_doc, EvdefenProduct.Name + " — разрезы по кубикам " + (_position + 1) + "–" + end))
                        {
                            batch.Start();
                            while (_position < end)
                            {
                                CubeSectionGroup group = _groups[_position++];
                                // A failed group is reported and the batch continues with the next
                                // group.
                                try { _sections.Create(group); }
                                catch (Exception ex) { foreach (CubeModelItem item in group.Cubes) _row(_audit.Row(item, "Ошибка", "Разрезы", "Стена " + group.Wall.Element.Id + ": " + ex.Message)); }
                            }
                            if (batch.Assimilate() != TransactionStatus.Committed)
                                throw new InvalidOperationException("Revit не объединил пакет разрезов в одно действие отмены.");
                        }
                    }
                    finally { _ownWrite = false; }
                    // Exactly one batch per Execute, whatever time is left.
                    break;
                } while (watch.ElapsedMilliseconds < 100 && !CancelRequested);
                // Example: "Индекс АР: 350 / 1200. 4.2 с." followed by the finished phase times
                // joined by " · ".
                _step(_phaseName + ": " + _position + " / " + _total + ". " + _elapsed.Elapsed.TotalSeconds.ToString("0.0") + " с. " + string.Join(" · ", _timings), _position, _total, true);
            }
            catch (Exception ex) { Stop("Остановлено: " + ex.Message); }
        }

        /// Область проверки: вся модель, пересечение с габаритом выделенного или подрезка активного вида.
        private void BuildRegions(UIDocument ui)
        {
            // Scope 2 means the whole model, 0 means the selection's bounding boxes, and any other
            // value means the active view.
            _regions = new List<CubeBounds>();
            if (_scope == 2) { _scopeAll = true; return; }
            if (_scope == 0)
            {
                foreach (ElementId id in ui.Selection.GetElementIds())
                {
                    Element e = _doc.GetElement(id);
                    // Link instances are skipped; each box is moved into model coordinates by its
                    // transform, or by identity when the box has none.
                    BoundingBoxXYZ box = e == null || e is RevitLinkInstance ? null : e.get_BoundingBox(null);
                    if (box != null) _regions.Add(new CubeBounds { Min = box.Min, Max = box.Max }.In(box.Transform ?? Transform.Identity));
                }
                if (_regions.Count == 0)
                    throw new InvalidOperationException("Выделите элементы АР (стены, перекрытия, проёмы): проверяются кубики из связи, пересекающие выделенное.");
                return;
            }
            View view = ui.ActiveView;
            // Starts from a ±1e7 box so that only the axes narrowed below are limited.
            XYZ min = new XYZ(-1e7, -1e7, -1e7), max = new XYZ(1e7, 1e7, 1e7);
            bool cropped = false;
            // An active crop box narrows all three axes after moving it into model coordinates.
            if (view.CropBoxActive && view.CropBox != null)
            {
                BoundingBoxXYZ box = view.CropBox;
                CubeBounds global = new CubeBounds { Min = box.Min, Max = box.Max }.In(box.Transform ?? Transform.Identity);
                min = global.Min; max = global.Max; cropped = true;
            }
            // A plan view's height range overrides the crop box's Z limits.
            if (view is ViewPlan plan && plan.GenLevel != null)
            {
                double lower = plan.GenLevel.ProjectElevation;
                // The nearest level more than 1e-6 above the plan's level bounds the range from
                // above.
                Level upper = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                    .Where(x => x.ProjectElevation > lower + 0.000001).OrderBy(x => x.ProjectElevation).FirstOrDefault();
                // Example: level at 3000 and the next at 6000 gives Z from 3000 −
                // CubeGeometry.Ft(500) to 6000; with no higher level the top is 3000 +
                // CubeGeometry.Ft(4000).
                min = new XYZ(min.X, min.Y, lower - CubeGeometry.Ft(500));
                max = new XYZ(max.X, max.Y, upper?.ProjectElevation ?? lower + CubeGeometry.Ft(4000));
                cropped = true;
            }
            // A view with neither crop nor plan level does not narrow anything, so every cube
            // counts.
            if (!cropped) { _scopeAll = true; return; }
            _regions.Add(new CubeBounds { Min = min, Max = max });
        }

        private void Phase(int phase, string name, int total)
        {
            // Records the finished phase before switching; the first call records nothing unless
            // the phase stopwatch is already running.
            if (_phaseTime.IsRunning) _timings.Add(_phaseName + " " + _phaseTime.Elapsed.TotalSeconds.ToString("0.0") + " с");
            // Each phase walks its own list from the start.
            _phase = phase; _phaseName = name; _total = total; _position = 0;
            _phaseTime.Restart();
        }

        private void Stop(string message)
        {
            // The service view is removed even when the run stops mid-phase.
            DeleteServiceView();
            _elapsed.Stop();
            if (_phaseTime.IsRunning)
            {
                _phaseTime.Stop();
                // The interrupted phase's time is also recorded, so the final message covers every
                // phase that ran.
                _timings.Add(_phaseName + " " + _phaseTime.Elapsed.TotalSeconds.ToString("0.0") + " с");
            }
            _step(message + " " + string.Join(" · ", _timings), _position, _total, false);
            // Cleared after the report, because the message uses _position and _total.
            Clear();
        }

        private void DeleteServiceView()
        {
            // The service view exists only in sections mode, and only while _sections is alive.
            if (_sectionsMode && _sections != null && _doc.IsValidObject)
            {
                // _ownWrite prevents the deletion from marking the run dirty; failures are logged
                // so closing can go on.
                try { _ownWrite = true; _sections.DeleteRayView(); }
                catch (Exception ex) { EvdefenLogger.Error("Cube tools: service 3D view cleanup failed", ex); }
                finally { _ownWrite = false; }
            }
        }

        private void Clear()
        {
            // _selected is readonly, so it is emptied in place; the other collections are
            // released.
            _regions = null; _selected.Clear(); _model = null; _cubes = null; _audit = null;
            _sections = null; _groups = null; _localIds = null; _linkedIds = null;
        }

        /// <summary>Выбор кубиков и опциональное открытие разреза.</summary>
        private void Select(UIDocument ui)
        {
            List<CubeToolRow> rows = _select;
            // Cleared first so each request runs once, even if it throws.
            _select = null;
            // Cropping uses the first row only.
            if (_crop) { CropCube(ui, rows[0]); return; }
            if (_open)
            {
                // Takes the first positive ViewId; with none, id 0 finds no view and the request
                // fails with a message.
                int viewId = rows.Select(r => r.ViewId).FirstOrDefault(x => x > 0);
                View view = _doc.GetElement(new ElementId(viewId)) as View;
                if (view == null) throw new InvalidOperationException("Разрез не найден.");
                ui.RequestViewChange(view);
                return;
            }
            // Rows from a link select the link instance in the host model.
            List<CubeToolRow> items = rows.Where(r => r.LinkInstanceId > 0).ToList();
            if (items.Count > 0)
            {
                List<ElementId> sel = items.Select(r => new ElementId(r.LinkInstanceId)).Distinct().Where(x => _doc.GetElement(x) != null).ToList();
                ui.Selection.SetElementIds(sel);
                List<XYZ> points = items.Where(r => r.Center != null).Select(r => r.Center).ToList();
                // активный вид разрезов — показ кубика = приближение без переключения вида
                UIView view = _show && points.Count > 0 ? ui.GetOpenUIViews().FirstOrDefault(x => x.ViewId == ui.ActiveView.Id) : null;
                if (view != null)
                {
                    // Example: centers from X 0 to 10 get a rectangle from −CubeGeometry.Ft(1000)
                    // to 10 + CubeGeometry.Ft(1000) on each axis.
                    double pad = CubeGeometry.Ft(1000);
                    view.ZoomAndCenterRectangle(
                        new XYZ(points.Min(x => x.X) - pad, points.Min(x => x.Y) - pad, points.Min(x => x.Z) - pad),
                        new XYZ(points.Max(x => x.X) + pad, points.Max(x => x.Y) + pad, points.Max(x => x.Z) + pad));
                }
                return;
            }
            // Local cubes are found by UniqueId, and rows whose element no longer exists are
            // dropped.
            List<ElementId> ids = rows.Select(r => string.IsNullOrWhiteSpace(r.CubeUniqueId) ? null : _doc.GetElement(r.CubeUniqueId)).Where(e => e != null).Select(e => e.Id).Distinct().ToList();
            ui.Selection.SetElementIds(ids);
            // Without _show only the selection changes.
            if (_show && ids.Count > 0) ui.ShowElements(ids);
        }

        private void CropCube(UIDocument ui, CubeToolRow row)
        {
            RevitLinkInstance link = null;
            Document cubeDoc = _doc;
            if (row.LinkInstanceId > 0)
            {
                link = _doc.GetElement(new ElementId(row.LinkInstanceId)) as RevitLinkInstance;
                // The cube is read from the link's document, and its record uses that instance's
                // transform.
                cubeDoc = link?.GetLinkDocument();
                if (cubeDoc == null) throw new InvalidOperationException("Связь с кубиком выгружена или недоступна.");
            }
            FamilyInstance instance = string.IsNullOrWhiteSpace(row.CubeUniqueId) ? null : cubeDoc.GetElement(row.CubeUniqueId) as FamilyInstance;
            if (instance == null) throw new InvalidOperationException("Кубик не найден. Запустите проверку заново.");
            // The same readers as phase 0, so the section box matches the checked geometry.
            CubeRecord cube = link == null ? OpeningCoordinationService.ReadLocal(instance, _settings, false)
                                           : OpeningCoordinationService.ReadLinked(instance, link, _settings, false);
            OpeningSectionBox.FromCube(ui, cube);
            // The selection is emptied after the 3D view is cropped to the cube.
            ui.Selection.SetElementIds(System.Array.Empty<ElementId>());
        }
    }
}
