/*
 * Audits opening cubes against nearby walls, floors, columns and openings, and sends each finding
 * as a CubeToolRow through the output callback. Check is the per-cube entry point. A cube whose
 * status marks it for deletion goes only to CheckDeleted. Other cubes get level, size-multiple,
 * host, wall and floor checks. Host probes, slab pairs, records, the sorted level list and the
 * cube-id index of openings are filled on first use and never cleared here, so later results
 * reflect the model as it was first read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.Openings
{
    internal sealed class CubeAudit
    {
        private readonly OpeningCoordinationSettings _settings;
        private readonly CubeToolsSettings _cubeTools;
        /// <summary>
        /// _model is searched for walls, floors, columns and openings; _cubes is searched for
        /// neighbouring cubes in the wall checks and for live cubes in CheckDeleted.
        /// </summary>
        private readonly CubeSpatialIndex _model;
        private readonly CubeSpatialIndex _cubes;
        private readonly Action<CubeToolRow> _output;
        /// <summary>
        /// Filled once from the document of the first cube that reaches CheckLevel, sorted by
        /// ascending ProjectElevation.
        /// </summary>
        private List<Level> _levels;
        /// <summary>
        /// Built lazily by OpeningsLinkedTo; keys are compared case-insensitively.
        /// </summary>
        private Dictionary<string, List<CubeModelItem>> _openingsByCubeId;
        public string StatusParameterName { get { return _settings.StatusParameterName; } }
        /// <summary>
        /// Keyed by cube Key. Probes whose intersection test failed stay in the list with a null
        /// result, so Hosts can report them as unknown.
        /// </summary>
        private readonly Dictionary<string, List<HostProbe>> _preparedHosts = new Dictionary<string, List<HostProbe>>();
        /// <summary>
        /// Intersects is null when CubeGeometry.Intersects threw for this pair.
        /// </summary>
        private sealed class HostProbe { public CubeModelItem Item; public bool? Intersects; }
        /// <summary>
        /// Per cube Key: Item1 and Item2 are the slab below and its top-face Z, Item3 and Item4 the
        /// slab above and its bottom-face Z. A null value is stored as well, so a failed search is
        /// not repeated.
        /// </summary>
        private readonly Dictionary<string, Tuple<CubeModelItem, double, CubeModelItem, double>> _preparedSlabs = new Dictionary<string, Tuple<CubeModelItem, double, CubeModelItem, double>>();
        /// <summary>
        /// Null records, for elements that are not family instances, are cached too.
        /// </summary>
        private readonly Dictionary<string, CubeRecord> _records = new Dictionary<string, CubeRecord>();

        public CubeAudit(OpeningCoordinationSettings settings, CubeSpatialIndex model, CubeSpatialIndex cubes, Action<CubeToolRow> output)
        { _settings = settings; _cubeTools = settings.CubeTools; _model = model; _cubes = cubes; _output = output; }

        /// <summary>
        /// LinkInstanceId is 0 for a cube in the host document, and Center is null when the cube
        /// has no box.
        /// </summary>
        public CubeToolRow Row(CubeModelItem cube, string status, string rule, string reason)
        {
            return new CubeToolRow
            {
                CubeId = cube.Element.Id.IntegerValue,
                CubeUniqueId = cube.Element.UniqueId,
                Status = status,
                ModelStatus = CubeGeometry.ParameterText(cube.Element, _settings.StatusParameterName),
                Section = CubeGeometry.ParameterText(cube.Element, _cubeTools.DisciplineParameter),
                Level = CubeGeometry.LevelName(cube),
                Rule = rule,
                Reason = reason,
                LinkInstanceId = cube.Link == null ? 0 : cube.Link.Id.IntegerValue,
                Center = cube.Box == null ? null : cube.Box.Center
            };
        }
        private void Report(CubeModelItem cube, string status, string rule, string text) { _output(Row(cube, status, rule, text)); }

        /// <summary>
        /// Computes host probes and the slab pair once per cube Key; a repeat call returns early
        /// and keeps the first results.
        /// </summary>
        public void Prepare(CubeModelItem cube)
        {
            if (cube == null || _preparedHosts.ContainsKey(cube.Key)) return;
            var hosts = new List<HostProbe>();
            // Only host-eligible walls, floors and non-ignored columns become probes, so openings
            // and other categories are never hosts.
            foreach (var item in _model.Near(cube.Box).Where(x => x.HostEligible && (x.Element is Wall || x.Element is Floor || IsColumn(x) && !IsIgnoredColumn(x))))
            {
                bool? intersects;
                // A failing geometry test is recorded as unknown rather than aborting the probe
                // list for the cube.
                try { intersects = CubeGeometry.Intersects(cube, item, _cubeTools.UseGeometry); }
                catch { intersects = null; }
                hosts.Add(new HostProbe { Item = item, Intersects = intersects });
            }
            _preparedHosts[cube.Key] = hosts;
            _preparedSlabs[cube.Key] = FindSlabs(cube);
        }

        /// <summary>
        /// Calls Prepare on demand, then returns only the probes that surely intersect. With
        /// reportUnknown set, each probe that threw yields one "Проверить" row.
        /// </summary>
        public List<CubeModelItem> Hosts(CubeModelItem cube, bool reportUnknown)
        {
            List<HostProbe> probes;
            if (!_preparedHosts.TryGetValue(cube.Key, out probes)) { Prepare(cube); probes = _preparedHosts[cube.Key]; }
            if (reportUnknown)
            {
                foreach (var unknown in probes.Where(x => x.Intersects == null))
                    Report(cube, "Проверить", "Геометрия", "Не удалось определить пересечение с элементом АР " + unknown.Item.Element.Id + ".");
            }
            return probes.Where(x => x.Intersects == true).Select(x => x.Item).ToList();
        }
        /// <summary>
        /// Counts both the structural and the architectural column categories; an element without a
        /// category is not a column.
        /// </summary>
        public static bool IsColumn(CubeModelItem x) { return x.Element.Category != null && (x.Element.Category.Id.IntegerValue == (int)BuiltInCategory.OST_StructuralColumns || x.Element.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Columns); }
        private bool IsIgnoredColumn(CubeModelItem item)
        {
            if (!IsColumn(item)) return false;
            // The element name and its family name are joined with ';' and searched for any
            // configured part. For example, the setting "abc;;xyz" tests "abc" and "xyz"
            // case-insensitively and skips the empty part.
            var symbol = item.Element as FamilyInstance; string family = symbol != null && symbol.Symbol != null ? symbol.Symbol.FamilyName ?? "" : "";
            string text = item.Element.Name + ";" + family;
            return (_cubeTools.IgnoredColumnNameParts ?? "").Split(new[] { ';' }).Any(x => !string.IsNullOrWhiteSpace(x) && text.IndexOf(x.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
        }
        /// <summary>
        /// Passes the level's project elevation through the cube's Transform, so it can be compared
        /// with Z values taken from the cube.
        /// </summary>
        private static double Elev(CubeModelItem cube, Level level) { return cube.Transform.OfPoint(new XYZ(0, 0, level.ProjectElevation)).Z; }
        public void Check(CubeModelItem cube)
        {
            string modelStatus = CubeGeometry.ParameterText(cube.Element, _settings.StatusParameterName);
            // A cube with a delete status gets only the linked-opening checks; its geometry and
            // hosts are not audited.
            if (CubeGeometry.IsDeleteStatus(cube.Element, _settings.StatusParameterName)) { CheckDeleted(cube, modelStatus); return; }
            var record = RecordOf(cube);
            // A GeometryScheme starting with "Floor" selects the floor interpretation: the second
            // size is labelled as length, and the level reference and offset use the placement
            // face.
            bool horizontal = (record.GeometryScheme ?? "").StartsWith("Floor", StringComparison.OrdinalIgnoreCase);
            // The offset from the level is measured from the placement point for floor cubes that
            // have one, from the axis for round cubes, and otherwise from the box bottom. All
            // three are converted to mm before the multiple check.
            var level = CubeGeometry.ElementLevel(cube.Element); if (level == null) { Report(cube, "Ошибка", "Уровень", "У кубика не задан уровень. Ближайший уровень не подставляется автоматически."); } else { CheckLevel(cube, level, horizontal); if (horizontal && record.PlacementPoint != null) CheckMultiple(cube, CubeGeometry.Mm(record.PlacementPoint.Z - Elev(cube, level)), "Смещение грани размещения относительно уровня"); else if (cube.IsRound && cube.AxisPoint != null) CheckMultiple(cube, CubeGeometry.Mm(cube.AxisPoint.Z - Elev(cube, level)), "Смещение оси относительно уровня"); else CheckMultiple(cube, CubeGeometry.Mm(cube.Box.Min.Z - Elev(cube, level)), "Смещение низа относительно уровня"); }
            // A diameter above 1e-9 replaces width and height; a size that is zero or negative is
            // reported as unread instead of being checked.
            foreach (var d in record.Diameter > 1e-9 ? new[] { Tuple.Create("Диаметр", record.Diameter) } : new[] { Tuple.Create("Ширина", record.Width), Tuple.Create(horizontal ? "Длина" : "Высота", record.Height) })
                if (d.Item2 > 0) CheckMultiple(cube, CubeGeometry.Mm(d.Item2), d.Item1); else Report(cube, "Проверить", "Размеры", "Не прочитан размер «" + d.Item1 + "». Проверьте сопоставление параметров семейства.");
            var hosts = Hosts(cube, true);
            // No hosts is only a "Проверить" row; the loop below then simply does nothing.
            if (hosts.Count == 0) Report(cube, "Проверить", "Основание", "Не найдено пересечение с отобранной стеной или плитой АР. Возможны проём в уже вырезанной стене, неверный фильтр либо отсутствие основания.");
            foreach (var host in hosts)
            {
                // When UseGeometry is off, the column hit comes from bounding boxes, which the
                // message notes.
                if (IsColumn(host) && !IsIgnoredColumn(host)) Report(cube, "Ошибка", "Колонны", "Кубик пересекает колонну АР " + host.Element.Id + (_cubeTools.UseGeometry ? "." : " по BBox; требуется геометрическое подтверждение."));
                else if (host.Element is Wall) CheckWall(cube, host);
                else if (host.Element is Floor) CheckFloor(cube, host);
            }
            // Added once per cube whenever bounding boxes were used, whatever the other outcomes
            // were.
            if (!_cubeTools.UseGeometry) Report(cube, "Проверить", "Точность", "Использован BBox. Геометрические зазоры и пересечения предварительные, особенно для повёрнутых и сложных элементов.");
        }
        private void CheckLevel(CubeModelItem cube, Level level, bool floor)
        {
            if (_levels == null) _levels = new FilteredElementCollector(cube.Element.Document).OfClass(typeof(Level)).Cast<Level>().OrderBy(x => x.ProjectElevation).ToList();
            // A floor cube is compared 300 mm above its top, so a level at the slab top still
            // counts. For example, with levels at 0 and 3000 mm and a cube spanning 2800–3000 mm,
            // the reference is 3300 mm and the chosen level is 3000.
            double reference = floor ? cube.Box.Max.Z + CubeGeometry.Ft(300) : cube.Box.Min.Z + CubeGeometry.Ft(_cubeTools.NumericTolerance);
            // Because _levels is sorted ascending, LastOrDefault picks the highest level at or
            // below the reference. If there is none, best is null and the check passes.
            var best = _levels.LastOrDefault(x => Elev(cube, x) <= reference);
            // Compares transformed elevations rather than level identity, so a different level at
            // the same height, within tolerance, still passes.
            if (best != null && Math.Abs(Elev(cube, best) - Elev(cube, level)) >= CubeGeometry.Ft(_cubeTools.NumericTolerance))
                Report(cube, "Ошибка", "Уровень", "Привязан к уровню «" + level.Name + "», а по положению относится к уровню «" + best.Name + "» ("
                    + "смещение от уровня " + CubeGeometry.Mm(cube.Box.Min.Z - Elev(cube, level)).ToString("0")
                    + " мм). Привяжите кубик к уровню своего этажа.");
            else
                Report(cube, "Пройдено", "Уровень", "Привязан к уровню «" + level.Name + "».");
        }
        private CubeRecord RecordOf(CubeModelItem item)
        {
            CubeRecord record;
            if (_records.TryGetValue(item.Key, out record)) return record;
            var fi = item.Element as FamilyInstance;
            // A local cube is read with ReadLocal; a linked one is read through its link instance
            // with ReadLinked.
            record = fi == null ? null : (item.Link == null ? OpeningCoordinationService.ReadLocal(fi, _settings, item.IsOpening) : OpeningCoordinationService.ReadLinked(fi, item.Link, _settings, item.IsOpening));
            _records[item.Key] = record;
            return record;
        }
        private static string CubeIdOf(CubeRecord record)
        {
            string value;
            // Returns an empty string for a null record, a missing "$cubeId" entry or a null
            // value, so callers can test Length.
            return record != null && record.Parameters.TryGetValue("$cubeId", out value) ? (value ?? "").Trim() : "";
        }
        private List<CubeModelItem> OpeningsLinkedTo(string uniqueId)
        {
            List<CubeModelItem> items;
            if (_openingsByCubeId == null)
            {
                // Indexes every opening in _model once. Openings whose record read throws, or that
                // have an empty cube id, are left out.
                _openingsByCubeId = new Dictionary<string, List<CubeModelItem>>(StringComparer.OrdinalIgnoreCase);
                foreach (var opening in _model.All().Where(x => x.IsOpening))
                {
                    string id; try { id = CubeIdOf(RecordOf(opening)); } catch { continue; }
                    if (id.Length == 0) continue;
                    List<CubeModelItem> list;
                    if (!_openingsByCubeId.TryGetValue(id, out list)) _openingsByCubeId[id] = list = new List<CubeModelItem>();
                    list.Add(opening);
                }
            }
            // The cached list itself is returned; when nothing matches, a new empty list is
            // returned.
            return _openingsByCubeId.TryGetValue(uniqueId ?? "", out items) ? items : new List<CubeModelItem>();
        }
        // Совпадение отверстия АР и кубика без участия параметра «ID кубика».
        private bool SameOpening(CubeRecord opening, CubeRecord cube)
        {
            // A null record on either side is never a match.
            return opening != null && cube != null
                && OpeningCoordinationService.SameHostedPositionForLink(opening, cube, _settings.PositionToleranceMm)
                && OpeningCoordinationService.SameProfileParameters(opening, cube, _settings.SizeToleranceMm);
        }
        /// <summary>
        /// Reports openings that still refer to a deleted cube, or that sit where it was. Openings
        /// tied to live cubes are counted instead of reported.
        /// </summary>
        private void CheckDeleted(CubeModelItem cube, string modelStatus)
        {
            string idName = string.IsNullOrWhiteSpace(_settings.CubeIdParameterName) ? "ID кубика" : _settings.CubeIdParameterName;
            var record = RecordOf(cube);
            // The search pad is the larger of the position tolerance and the numeric tolerance, in
            // feet.
            double pad = CubeGeometry.Ft(Math.Max(_settings.PositionToleranceMm, _cubeTools.NumericTolerance));
            List<CubeRecord> live = null;
            Func<CubeModelItem, bool> isLiveCube = x => x.Key != cube.Key && !CubeGeometry.IsDeleteStatus(x.Element, _settings.StatusParameterName);
            Func<CubeModelItem, bool> isLiveOpening = x => x.IsOpening && x.Box.Overlaps(cube.Box, pad);
            // The live cubes near the pad are gathered only on first use and then reused for every
            // opening checked below. Cubes with a delete status, the cube itself and cubes without
            // a record are excluded.
            Func<List<CubeRecord>> live1 = () => live ?? (live = _cubes.Near(cube.Box, pad).Where(isLiveCube).Select(RecordOf).Where(x => x != null).ToList());
            bool found = false;
            // Every opening whose cube id names this cube is an error. The message only differs by
            // whether a live cube matches it by position and profile.
            foreach (var opening in OpeningsLinkedTo(cube.Element.UniqueId))
            {
                var openingRecord = RecordOf(opening);
                var match = live1().FirstOrDefault(x => SameOpening(openingRecord, x));
                Report(cube, "Ошибка", "Статус", "Отверстие АР " + opening.Element.Id + " связано с этим кубиком через «" + idName
                    + "», а у кубика статус «" + modelStatus + "». " + (match != null
                        ? "По положению и габаритам отверстие совпадает с действующим кубиком " + match.ElementId + " — обновите «" + idName + "» в отверстии."
                        : "Отверстие нужно удалить или перепривязать к действующему кубику."));
                found = true;
            }
            int linkedLive = 0;
            // Openings are taken only if their box overlaps the cube box within the pad.
            foreach (var opening in _model.Near(cube.Box, pad).Where(isLiveOpening))
            {
                var openingRecord = RecordOf(opening);
                // Any opening that carries a cube id, including one naming this cube, is counted
                // as linked and not judged by geometry.
                if (CubeIdOf(openingRecord).Length > 0) { linkedLive++; continue; }
                bool identical = SameOpening(openingRecord, record);
                var live2 = live1().FirstOrDefault(x => SameOpening(openingRecord, x));
                // An unlinked opening that matches only this cube is an error. One that matches
                // both this cube and a live cube is ambiguous. One that matches neither gets the
                // offset and size details. One that matches only a live cube counts as linked.
                if (identical && live2 == null)
                    Report(cube, "Ошибка", "Статус", "Отверстие АР " + opening.Element.Id + " без «" + idName + "» совпадает с кубиком со статусом «" + modelStatus + "» по положению (±"
                        + _settings.PositionToleranceMm + " мм) и профилю (±" + _settings.SizeToleranceMm + " мм).");
                else if (identical)
                    Report(cube, "Проверить", "Статус", "Отверстие АР " + opening.Element.Id + " без «" + idName + "» совпадает и с этим кубиком «" + modelStatus + "», и с действующим кубиком " + live2.ElementId + ". Заполните «" + idName + "» в отверстии, чтобы связь была однозначной.");
                else if (live2 == null)
                    Report(cube, "Проверить", "Статус", "Отверстие АР " + opening.Element.Id + " без «" + idName + "» пересекает кубик «" + modelStatus + "», но не совпадает ни с ним, ни с действующим кубиком: смещение "
                        + OpeningCoordinationService.PositionDeltaSummary(openingRecord, record) + ", отверстие " + OpeningCoordinationService.DimensionSummary(openingRecord) + ", кубик " + OpeningCoordinationService.DimensionSummary(record) + ". Проверьте, по какому кубику оно построено.");
                else { linkedLive++; continue; }
                found = true;
            }
            // Passes only when no row above was reported; linkedLive changes the wording only.
            if (!found)
                Report(cube, "Пройдено", "Статус", "Отверстий АР по кубику со статусом «" + modelStatus + "» нет" + (linkedLive > 0 ? "; отверстия на этом месте относятся к действующим кубикам." : "."));
        }
        private void CheckMultiple(CubeModelItem cube, double value, string label)
        {
            // Pass or fail comes from CubeRuleMath.Multiple with the configured step and
            // tolerance; the value is printed with at most two decimals.
            Report(cube, CubeRuleMath.Multiple(value, _cubeTools.RoundingStep, _cubeTools.NumericTolerance) ? "Пройдено" : "Ошибка", "Кратность", label + ": " + value.ToString("0.##") + " мм; шаг " + _cubeTools.RoundingStep + " мм.");
        }
        public Tuple<CubeModelItem, double, CubeModelItem, double> Slabs(CubeModelItem cube)
        {
            Tuple<CubeModelItem, double, CubeModelItem, double> pair;
            // A null pair cached by Prepare or by an earlier call is returned as is, without a new
            // search.
            if (_preparedSlabs.TryGetValue(cube.Key, out pair)) return pair;
            pair = FindSlabs(cube);
            _preparedSlabs[cube.Key] = pair;
            return pair;
        }

        private Tuple<CubeModelItem, double, CubeModelItem, double> FindSlabs(CubeModelItem cube)
        {
            CubeModelItem below = null, above = null; double lower = double.NegativeInfinity, upper = double.PositiveInfinity;
            // For each nearby floor, the top face below the cube centre and the bottom face above
            // it are kept. The highest top and the lowest bottom are chosen, which CheckFloor also
            // treats as top and bottom when it takes their difference as a thickness.
            foreach (var item in _model.Near(cube.Box).Where(x => x.Element is Floor))
            {
                var b = CubeGeometry.FloorSurface(item, cube.Box.Center, true); var a = CubeGeometry.FloorSurface(item, cube.Box.Center, false);
                if (b != null && b.Value <= cube.Box.Center.Z && b.Value > lower) { lower = b.Value; below = item; }
                if (a != null && a.Value >= cube.Box.Center.Z && a.Value < upper) { upper = a.Value; above = item; }
            }
            // If either slab is missing the result is null, so callers handle a missing pair
            // rather than a partial one.
            return below == null || above == null ? null : Tuple.Create(below, lower, above, upper);
        }
        private void CheckWall(CubeModelItem cube, CubeModelItem wall)
        {
            // If a value matches both groups, the rule label is "Кладка", but the monolith checks
            // below still run because monolith is also true.
            string value = CubeGeometry.ParameterText(wall.Element, _cubeTools.WallParameter); bool masonry = CubeToolsSettings.Matches(value, _cubeTools.MasonryValues); bool monolith = CubeToolsSettings.Matches(value, _cubeTools.ConcreteValues); string rule = masonry ? "Кладка" : monolith ? "Монолит" : "Стена";
            if (!masonry && !monolith) { Report(cube, "Проверить", rule, "Для значения «" + value + "» не определена группа правил."); return; }
            // The pier or shear-wall flag is an error but does not stop the remaining wall checks.
            if (monolith && !string.IsNullOrWhiteSpace(_cubeTools.StructuralRoleParameter) && CubeToolsSettings.Matches(CubeGeometry.ParameterText(wall.Element, _cubeTools.StructuralRoleParameter), _cubeTools.ForbiddenWallValues)) Report(cube, "Ошибка", rule, "Стена " + wall.Element.Id + " обозначена как пилон / диафрагма жёсткости.");
            // Without a frame, meaning a curved or sloped wall, every later wall check is skipped.
            var frame = CubeGeometry.WallFrame(wall, false); if (frame == null) { Report(cube, "Проверить", rule, "Криволинейная или наклонная стена: автоматическая проверка зазоров не выполнена."); return; }
            // In the wall frame, X runs along the wall and Y is vertical. side is the smaller
            // distance from the cube to either wall end, in mm. For example, with a 250 mm
            // threshold, side 240 and tolerance 1, 241 < 250 fails.
            var c = CubeGeometry.Project(cube, frame, _cubeTools.UseGeometry); var w = CubeGeometry.Project(wall, frame, _cubeTools.UseGeometry); double need = masonry ? _cubeTools.MasonryGap : _cubeTools.ConcreteGap; double side = CubeGeometry.Mm(Math.Min(c.Min.X - w.Min.X, w.Max.X - c.Max.X)); Report(cube, side + _cubeTools.NumericTolerance < need ? "Ошибка" : "Пройдено", rule, "Минимум до торца стены " + wall.Element.Id + ": " + side.ToString("0.##") + " мм; порог " + need + " мм.");
            // A round cube with an axis is tied by its axis position along the wall; other cubes
            // are tied by their near edge.
            bool round = cube.IsRound && cube.AxisPoint != null; double insertX = round ? frame.Inverse.OfPoint(cube.AxisPoint).X : c.Min.X; CheckMultiple(cube, CubeGeometry.Mm(insertX - w.Min.X), round ? "Привязка оси к левому торцу стены" : "Привязка к левому торцу стены");
            // For masonry, only a small gap above the cube fails. With a 250 mm gap setting and
            // tolerance 1, a gap of 100 fails, while 0.5 (touching) or 300 passes. Every wall type
            // then checks the tie to the lower slab top.
            var slabs = Slabs(cube); if (slabs == null) Report(cube, "Проверить", rule, "Не определена пара горизонтальных плит под/над кубиком; проверьте фильтр плит и их геометрию.");
            else { double gap = CubeGeometry.Mm(slabs.Item4 - cube.Box.Max.Z); if (masonry) Report(cube, gap > _cubeTools.NumericTolerance && gap < _cubeTools.MasonryGap - _cubeTools.NumericTolerance ? "Ошибка" : "Пройдено", rule, "Зазор до нижней грани верхней плиты: " + gap.ToString("0.##") + " мм. Зазор менее " + _cubeTools.MasonryGap + " мм следует убрать, доведя отверстие до плиты."); CheckMultiple(cube, CubeGeometry.Mm((round ? cube.AxisPoint.Z : cube.Box.Min.Z) - slabs.Item2), round ? "Привязка оси к верхней грани нижней плиты" : "Привязка к верхней грани нижней плиты"); }
            // Neighbouring cubes are searched within the required gap and must surely intersect
            // the same wall.
            foreach (var other in _cubes.Near(cube.Box, CubeGeometry.Ft(need)).Where(x => x.Key != cube.Key && x.Box.Overlaps(wall.Box)))
            {
                bool? hasIntersection = CubeGeometry.Intersects(other, wall, _cubeTools.UseGeometry); if (hasIntersection != true) continue;
                // The gaps along the wall and vertically are combined as a straight-line distance.
                // For example, gaps of 90 and 120 mm give 150 mm, which fails against 200.
                var o = CubeGeometry.Project(other, frame, _cubeTools.UseGeometry); double dx = CubeRuleMath.Gap(c.Min.X, c.Max.X, o.Min.X, o.Max.X), dz = CubeRuleMath.Gap(c.Min.Y, c.Max.Y, o.Min.Y, o.Max.Y); double distance = CubeGeometry.Mm(Math.Sqrt(dx * dx + dz * dz));
                if (distance < need - _cubeTools.NumericTolerance) Report(cube, "Ошибка", rule, "До кубика " + other.Element.Id + ": " + distance.ToString("0.##") + " мм; требуется не менее " + need + " мм или объединение отверстий.");
                // Horizontal ranges that overlap, with a vertical gap, mean the two cubes are
                // stacked in the masonry wall.
                if (masonry && CubeRuleMath.Overlap(c.Min.X, c.Max.X, o.Min.X, o.Max.X, 0) && dz > 0) Report(cube, "Проверить", rule, "Кубики " + cube.Element.Id + " и " + other.Element.Id + " расположены друг над другом. Проверить нависающий простенок и необходимость единого контура.");
            }
            if (monolith) CheckRowElevation(cube, wall, frame, c, rule);
            if (monolith) Report(cube, "Проверить", rule, "Проверить деформационные швы" + (string.IsNullOrWhiteSpace(_cubeTools.StructuralRoleParameter) ? ", пилоны/диафрагмы" : "") + " и расположение под дверным проёмом этажом выше. Эти признаки нельзя надёжно установить только по габаритам.");
        }
        /// <summary>
        /// Lists other cubes in the same wall, within 3000 mm along it, whose bottoms differ from
        /// this cube's bottom by more than the tolerance but by less than 300 mm.
        /// </summary>
        private void CheckRowElevation(CubeModelItem cube, CubeModelItem wall, Transform frame, CubeBounds b, string rule)
        {
            double pad = CubeGeometry.Ft(3000);
            double segment = CubeGeometry.Ft(300);
            double tolerance = CubeGeometry.Ft(_cubeTools.NumericTolerance);
            var rowed = new List<string>();
            foreach (var other in _cubes.Near(cube.Box, pad).Where(x => x.Key != cube.Key && x.Box.Overlaps(wall.Box)))
            {
                bool? intersects = CubeGeometry.Intersects(other, wall, _cubeTools.UseGeometry); if (intersects != true) continue;
                var o = CubeGeometry.Project(other, frame, _cubeTools.UseGeometry); if (CubeRuleMath.Gap(b.Min.X, b.Max.X, o.Min.X, o.Max.X) > pad) continue;
                // With tolerance 1, a cube 50 mm higher is listed as "+50 мм". Equal bottoms, or a
                // difference of 400 mm, are ignored.
                double delta = Math.Abs(o.Min.Y - b.Min.Y); if (delta <= tolerance || delta >= segment) continue;
                rowed.Add(other.Element.Id + " (" + CubeGeometry.Mm(o.Min.Y - b.Min.Y).ToString("+0;-0") + " мм)");
            }
            if (rowed.Count > 0) Report(cube, "Проверить", rule, "Отверстия в ряд с почти одинаковой отметкой низа: " + string.Join(", ", rowed) + ". Рекомендуется единая высотная отметка.");
        }
        /// <summary>
        /// The required clearance from concrete walls and columns is two thicknesses of this slab,
        /// measured at the cube centre.
        /// </summary>
        private void CheckFloor(CubeModelItem cube, CubeModelItem floor)
        {
            double? lowerTop = CubeGeometry.FloorSurface(floor, cube.Box.Center, true), upperBottom = CubeGeometry.FloorSurface(floor, cube.Box.Center, false);
            if (lowerTop == null || upperBottom == null) { Report(cube, "Проверить", "Перекрытия", "Не определена толщина горизонтальной плиты в месте кубика."); return; }
            // Kept in feet. For example, a 200 mm slab gives 400 mm, which also serves as the
            // search pad below.
            double required = 2 * (lowerTop.Value - upperBottom.Value);
            // The && clauses bind before ||, so the filter keeps concrete walls or non-ignored
            // columns.
            foreach (var element in _model.Near(cube.Box, required).Where(x => x.Element is Wall && CubeToolsSettings.Matches(CubeGeometry.ParameterText(x.Element, _cubeTools.WallParameter), _cubeTools.ConcreteValues) || IsColumn(x) && !IsIgnoredColumn(x)))
            {
                // Elements whose box does not reach the slab's height range, with tolerance, are
                // skipped.
                if (element.Box.Max.Z < upperBottom.Value - CubeGeometry.Ft(_cubeTools.NumericTolerance) || element.Box.Min.Z > lowerTop.Value + CubeGeometry.Ft(_cubeTools.NumericTolerance)) continue;
                double dx = CubeRuleMath.Gap(cube.Box.Min.X, cube.Box.Max.X, element.Box.Min.X, element.Box.Max.X), dz = CubeRuleMath.Gap(cube.Box.Min.Y, cube.Box.Max.Y, element.Box.Min.Y, element.Box.Max.Y); double strip = Math.Sqrt(dx * dx + dz * dz);
                // The bounding-box plan distance screens out far elements; only the close ones get
                // the exact geometric measurement.
                if (strip >= required - CubeGeometry.Ft(_cubeTools.NumericTolerance)) continue;
                if (_cubeTools.UseGeometry) { var distance = CubeGeometry.PlanDistance(cube, element); if (distance == null) { Report(cube, "Проверить", "Перекрытия", "Не получен контур конструкции " + element.Element.Id + " для проверки двух толщин плиты."); continue; } strip = distance.Value; }
                // With bounding boxes only, a close element is always "Проверить". With geometry,
                // the measured distance decides between error and pass.
                Report(cube, (!_cubeTools.UseGeometry ? "Проверить" : strip < required - CubeGeometry.Ft(_cubeTools.NumericTolerance) ? "Ошибка" : "Пройдено"), "Перекрытия", (_cubeTools.UseGeometry ? "По проекции геометрии до " : "По BBox до ") + (IsColumn(element) ? "колонны " : "стены ") + element.Element.Id + ": " + CubeGeometry.Mm(strip).ToString("0.##") + " мм; две толщины плиты: " + CubeGeometry.Mm(required).ToString("0.##") + " мм.");
            }
            // Added for every floor host, whatever the results above.
            Report(cube, "Проверить", "Перекрытия", "Проверить зону между колоннами и конструктивное согласование отверстия; автоматическая проверка не заменяет решение конструктора.");
        }
    }

}
