/*
 * Builds Revit section views along walls that host wall cubes, and dimensions each cube to its
 * nearest neighbouring faces. CreateRayView picks the section and dimension types and makes a
 * service 3D view for ray search. Add sorts cubes into groups keyed by wall chain and the slab
 * pair around them. Analyze collects candidate faces per group and picks each cube's nearest
 * target along and across the wall. Create builds or reuses the section, draws dimension chains,
 * then swaps the view for a detailed duplicate; DeleteRayView removes the service view. Results
 * leave as audit rows through the output callback.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evdefen.Commands.Openings
{
    /// <summary>
    /// Holds state for one run over one document and selection. Analyze throws unless CreateRayView
    /// ran first, and Create throws unless Analyze ran for the same group key.
    /// </summary>
    internal sealed class CubeSections
    {
        private readonly Document _doc;
        private readonly CubeToolsSettings _settings;
        private readonly CubeAudit _audit;
        /// <summary>
        /// _index supplies the walls, floors and grids; _cubes supplies the other cubes whose faces
        /// become dimension targets.
        /// </summary>
        private readonly CubeSpatialIndex _index, _cubes;
        private readonly IList<CubeModelItem> _selected;
        private readonly Action<CubeToolRow> _output;
        /// <summary>
        /// Keys of cubes that Add has settled: placed in a group, or dropped as non-wall or marked
        /// for deletion. Cubes that only got a Note are not added here, so a later Add tries them
        /// again.
        /// </summary>
        private readonly HashSet<string> _assigned = new HashSet<string>();
        /// <summary>
        /// When two Add calls produce the same group key, the first stored group is kept and later
        /// cubes are appended to it.
        /// </summary>
        private readonly Dictionary<string, CubeSectionGroup> _groups = new Dictionary<string, CubeSectionGroup>();
        /// <summary>
        /// Maps a group key to the finished, duplicated view, so a repeated Create adds dimensions
        /// to that view instead of making a new one.
        /// </summary>
        private readonly Dictionary<string, ElementId> _createdViews = new Dictionary<string, ElementId>();
        /// <summary>
        /// Targets are computed once per group key in Analyze and read again by DimensionChain for
        /// the grid datum.
        /// </summary>
        private readonly Dictionary<string, List<Target>> _targets = new Dictionary<string, List<Target>>();
        /// <summary>
        /// Filled by Analyze and required by Create; Create throws if the group key is absent.
        /// </summary>
        private readonly Dictionary<string, List<CubePlan>> _plans = new Dictionary<string, List<CubePlan>>();
        /// <summary>
        /// Built from the service 3D view with link lookup on; RayTargets uses it only when the
        /// group's wall comes from a link.
        /// </summary>
        private ReferenceIntersector _ray;
        /// <summary>
        /// Both the reach of a candidate target sideways from a cube in Analyze and the along-axis
        /// reach that joins cubes into one cluster.
        /// </summary>
        private static readonly double NeighborCorridor = CubeGeometry.Ft(3000);
        private ElementId _rayViewId = ElementId.InvalidElementId;
        private ElementId _sectionTypeId = ElementId.InvalidElementId;
        private ElementId _dimensionTypeId = ElementId.InvalidElementId;
        /// <summary>
        /// Eight hex digits of a new Guid make every instance's transaction name distinct; every
        /// Transaction this class opens uses it.
        /// </summary>
        public string TransactionName { get; } =
            EvdefenProduct.Name + " — разрезы кубиков " + Guid.NewGuid().ToString("N").Substring(0, 8);
        public IEnumerable<CubeSectionGroup> Groups => _groups.Values;
        public CubeSections(Document doc, CubeToolsSettings settings, CubeAudit audit, CubeSpatialIndex index,
            CubeSpatialIndex cubes, IList<CubeModelItem> selected, Action<CubeToolRow> output)
        {
            _doc = doc;
            _settings = settings;
            _audit = audit;
            _index = index;
            _cubes = cubes;
            _selected = selected;
            _output = output;
        }
        /// <summary>
        /// Disposes the intersector first, then deletes the service view in its own transaction.
        /// </summary>
        public void DeleteRayView()
        {
            _ray?.Dispose(); _ray = null;
            // Covers both a view that was never made and one the user already deleted; either way
            // only the id is reset.
            if (_rayViewId == ElementId.InvalidElementId || _doc.GetElement(_rayViewId) == null)
            { _rayViewId = ElementId.InvalidElementId; return; }
            using (var t = new Transaction(_doc, TransactionName)) { t.Start(); _doc.Delete(_rayViewId); t.Commit(); }
            _rayViewId = ElementId.InvalidElementId;
        }
        /// <summary>
        /// Picks the section and dimension types for Create, and makes the service 3D view whose ray
        /// search sees the links; DeleteRayView removes it.
        /// </summary>
        public void CreateRayView()
        {
            var types = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();
            // With a blank setting the first section family type found is taken; otherwise only an
            // exact name match counts.
            var sectionType = types.FirstOrDefault(IsViewType)
                ?? throw new InvalidOperationException(string.IsNullOrWhiteSpace(_settings.SectionTypeName) ? "В проекте нет типа разреза." : "Не найден тип разреза «" + _settings.SectionTypeName + "».");
            var view3DType = types.FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional)
                ?? throw new InvalidOperationException("В проекте нет типа 3D-вида.");
            _sectionTypeId = sectionType.Id;
            // A blank or unknown dimension type leaves the id invalid, and Create uses the default type.
            _dimensionTypeId = new FilteredElementCollector(_doc).OfClass(typeof(DimensionType)).Cast<DimensionType>().FirstOrDefault(IsDimensionType)?.Id ?? ElementId.InvalidElementId;
            using (var t = new Transaction(_doc, TransactionName))
            {
                t.Start();
                // The intersector is built after Commit, from the committed view, so RayTargets
                // can hit geometry inside Revit links.
                var view = View3D.CreateIsometric(_doc, view3DType.Id);
                view.Name = UniqueName(EvdefenProduct.Name + " — поиск граней кубиков");
                _rayViewId = view.Id;
                t.Commit();
                _ray = new ReferenceIntersector(view) { FindReferencesInRevitLinks = true };
            }
        }
        /// <summary>
        /// Reports the cube with status "Проверить" under "Разрезы" without marking it assigned.
        /// </summary>
        private void Note(CubeModelItem cube, string text) => _output(_audit.Row(cube, "Проверить", "Разрезы", text));
        /// <summary>
        /// Places a cube and the unassigned selected cubes sharing its wall chain and slab pair
        /// into one group; failures only write a Note.
        /// </summary>
        public void Add(CubeModelItem cube)
        {
            if (_assigned.Contains(cube.Key)) return;
            if (!cube.IsWallCube)
            { _assigned.Add(cube.Key); return; }
            if (CubeGeometry.IsDeleteStatus(cube.Element, _audit.StatusParameterName))
            { _assigned.Add(cube.Key); return; }
            // Walls are ranked by overlap volume with the cube, largest first, with element id
            // breaking ties. For example, a wall sharing 6 cubic units wins over one sharing 2.
            var walls = _index.Near(cube.Box)
                .Where(x => x.HostEligible && x.Element is Wall && x.Box.Overlaps(cube.Box))
                .OrderByDescending(x => OverlapVolume(cube.Box, x.Box)).ThenBy(x => x.Element.Id.IntegerValue).ToList();
            if (walls.Count == 0) { Note(cube, "Нет стены АР по фильтру и выбранному режиму пересечений. Разрез не создан."); return; }
            // The first wall in that order with a usable frame becomes the group wall; WallFrame
            // returning null rejects a wall here.
            var wall = walls.FirstOrDefault(x => CubeGeometry.WallFrame(x, _settings.ReverseDirection) != null);
            if (wall == null) { Note(cube, "Все найденные стены криволинейные или наклонные; нужен ручной разрез."); return; }
            var levels = _audit.Slabs(cube);
            // Item2 and Item4 are the bottom and top elevations used as the group range; a gap
            // under CubeGeometry.Ft(10) counts as no slab pair.
            if (levels == null || levels.Item4 - levels.Item2 < CubeGeometry.Ft(10))
            { Note(cube, "Не найдены две подходящие плиты вокруг кубика. Разрез стены " + wall.Element.Id + " не создан."); return; }
            var group = new CubeSectionGroup
            { Wall = wall, Lower = levels.Item1, Bottom = levels.Item2, Upper = levels.Item3, Top = levels.Item4 };
            // The chain is built even when the key already exists, so it is used for the cube
            // sweep below even if the stored group is kept.
            group.Walls.AddRange(WallChain(wall, group.Bottom, group.Top));
            CubeSectionGroup existing;
            if (!_groups.TryGetValue(group.Key, out existing)) _groups[group.Key] = existing = group;
            // Pulls in every selected wall cube that is unassigned, not marked for deletion, has
            // its center Z between the slabs, and overlaps any chain wall.
            foreach (var other in _selected
                .Where(x => !_assigned.Contains(x.Key) && x.IsWallCube && !CubeGeometry.IsDeleteStatus(x.Element, _audit.StatusParameterName)
                    && x.Box.Center.Z >= group.Bottom && x.Box.Center.Z <= group.Top
                    && group.Walls.Any(w => w.Box.Overlaps(x.Box))))
            { existing.Cubes.Add(other); _assigned.Add(other.Key); }
            // Only when the sweep found nothing does the triggering cube itself join, so a group
            // never stays empty.
            if (existing.Cubes.Count == 0) { existing.Cubes.Add(cube); _assigned.Add(cube.Key); }
        }
        /// <summary>
        /// Grows a chain of parallel, straight walls around the seed, within the slab range, until
        /// a pass adds nothing. The result is sorted along the seed's axis.
        /// </summary>
        private List<CubeModelItem> WallChain(CubeModelItem seed, double bottom, double top)
        {
            var frame = CubeGeometry.WallFrame(seed, _settings.ReverseDirection);
            var candidates = _index.All().Where(x => x.HostEligible && x.Element is Wall
                && x.Box.Max.Z >= bottom && x.Box.Min.Z <= top && CubeGeometry.WallFrame(x, _settings.ReverseDirection) != null).ToList();
            var result = new List<CubeModelItem> { seed };
            bool changed;
            do
            {
                changed = false;
                // Bounds are taken at the start of each pass, so a wall added in this pass widens
                // the reach only from the next pass.
                var bounds = CubeBounds.Of(result.SelectMany(x => CubeGeometry.Project(x, frame, true).Corners()));
                foreach (var candidate in candidates.Where(x => !result.Contains(x)).ToList())
                {
                    // Parallel means the absolute dot product of the two wall axes is within
                    // 0.0001 of 1, so walls facing the opposite way still count.
                    if (Math.Abs(Math.Abs(CubeGeometry.WallFrame(candidate, _settings.ReverseDirection).BasisX.DotProduct(frame.BasisX)) - 1.0) > 0.0001) continue;
                    var box = CubeGeometry.Project(candidate, frame, true);
                    // At least one projected depth limit must lie within CubeGeometry.Ft(100) of
                    // the seed's frame plane.
                    if (Math.Min(Math.Abs(box.Min.Z), Math.Abs(box.Max.Z)) > CubeGeometry.Ft(100)) continue;
                    // The along-axis gap to the chain so far must not exceed CubeGeometry.Ft(100);
                    // repeated passes let a wall join through a wall added earlier.
                    if (CubeRuleMath.Gap(bounds.Min.X, bounds.Max.X, box.Min.X, box.Max.X) > CubeGeometry.Ft(100)) continue;
                    result.Add(candidate); changed = true;
                }
            } while (changed);
            // The seed stays in the result; sorting by projected Min.X gives the chain in order
            // along the wall.
            return result.OrderBy(x => CubeGeometry.Project(x, frame, true).Min.X).ToList();
        }
        /// <summary>
        /// Each axis contributes its overlap length, clamped at zero. For example, X ranges [0,4]
        /// and [2,6] give 2; with Y 3 and Z 1 the volume is 6. Touching boxes give 0.
        /// </summary>
        private static double OverlapVolume(CubeBounds a, CubeBounds b)
            => Math.Max(0, Math.Min(a.Max.X, b.Max.X) - Math.Max(a.Min.X, b.Min.X))
             * Math.Max(0, Math.Min(a.Max.Y, b.Max.Y) - Math.Max(a.Min.Y, b.Min.Y))
             * Math.Max(0, Math.Min(a.Max.Z, b.Max.Z) - Math.Max(a.Min.Z, b.Min.Z));

        /// <summary>
        /// For each cube, decides which neighbouring face to dimension to horizontally and
        /// vertically. The decision is stored as a CubePlan per cube in _plans.
        /// </summary>
        public void Analyze(CubeSectionGroup group)
        {
            if (_ray == null) throw new InvalidOperationException("Служебный поиск граней не инициализирован.");
            var frame = CubeGeometry.WallFrame(group.Wall, _settings.ReverseDirection);
            List<Target> targets;
            // Targets is lazy; ToList forces it once per group key, and later Analyze calls reuse
            // the cached list.
            if (!_targets.TryGetValue(group.Key, out targets)) _targets[group.Key] = targets = Targets(group, frame).ToList();
            var result = new List<CubePlan>();
            foreach (var cube in group.Cubes)
            {
                // b is the cube's box in the wall frame, where X runs along the wall and Y is the
                // vertical coordinate used for dimensions.
                var b = CubeGeometry.Project(cube, frame, true); var plan = new CubePlan { Cube = cube };
                foreach (var horizontal in new[] { true, false })
                {
                    var axis = horizontal ? frame.BasisX : frame.BasisY;
                    // The ray pass returns the nearest linked hit on each side: Item1 is the
                    // negative side and Item2 the positive side. Its coincidence tolerance is at
                    // least CubeGeometry.Ft(1).
                    var hidden = RayTargets(_ray, group, b, axis, frame, horizontal,
                        CubeGeometry.Ft(Math.Max(1, _settings.NumericTolerance)));
                    foreach (var positive in new[] { false, true })
                    {
                        // A cube without a planar face at this side keeps a SidePlan with no
                        // target and an infinite distance.
                        var source = CubeGeometry.Extreme(cube, axis, positive);
                        var label = horizontal ? positive ? "справа" : "слева" : positive ? "сверху" : "снизу";
                        var side = new SidePlan { Horizontal = horizontal, Positive = positive, Source = source, Label = label };
                        if (source != null)
                        {
                            var start = source.Origin.DotProduct(axis);
                            // A candidate must belong to another owner and match the orientation.
                            // It must be non-linked unless it is a grid datum, stay within
                            // NeighborCorridor sideways, and lie beyond the cube on this side
                            // within tolerance. Distance mixes axial offset d and sideways gap q:
                            // d=300, q=400 gives 500. Candidates within tolerance of zero drop
                            // out.
                            var candidates = targets.Where(t => t.OwnerKey != cube.Key && t.Horizontal == horizontal && (!IsLinked(t.Face.Reference) || t.IsDatum)
                                    && PerpendicularGap(t.Box, b, horizontal) <= NeighborCorridor
                                    && (horizontal ? positive ? t.Box.Min.X >= b.Max.X - CubeGeometry.Ft(_settings.NumericTolerance) : t.Box.Max.X <= b.Min.X + CubeGeometry.Ft(_settings.NumericTolerance)
                                       : positive ? t.Box.Min.Y >= b.Max.Y - CubeGeometry.Ft(_settings.NumericTolerance) : t.Box.Max.Y <= b.Min.Y + CubeGeometry.Ft(_settings.NumericTolerance)))
                                .Select(t => { var d = (t.Face.Origin.DotProduct(axis) - start) * (positive ? 1 : -1); var q = PerpendicularGap(t.Box, b, horizontal); return new Candidate { Target = t, Distance = Math.Sqrt(d * d + q * q) }; })
                                .Where(t => t.Distance > CubeGeometry.Ft(_settings.NumericTolerance)).ToList();
                            // The ray hit competes by pure axial distance from the cube face,
                            // without the sideways term.
                            var opening = positive ? hidden.Item2 : hidden.Item1;
                            if (opening != null) candidates.Add(new Candidate { Target = opening, Distance = Math.Abs((opening.Face.Origin - source.Origin).DotProduct(axis)) });
                            var nearest = candidates.OrderBy(t => t.Distance).FirstOrDefault();
                            // The chosen target's reference is stored as a stable string now, so
                            // Create can rebuild it after regeneration.
                            side.Target = nearest?.Target; side.Distance = nearest?.Distance ?? double.PositiveInfinity; Freeze(side.Target);
                        }
                        plan.Sides.Add(side);
                    }
                    // Of the two sides, only the nearer one with a target is kept. For example,
                    // left at 400 and right at 250 keeps right. If neither has a target, the
                    // negative side stays as a placeholder.
                    var kept = plan.Sides.Where(x => x.Horizontal == horizontal).OrderBy(x => x.Distance).FirstOrDefault(x => x.Target != null) ?? plan.Sides.FirstOrDefault(x => x.Horizontal == horizontal);
                    plan.Sides.RemoveAll(x => x.Horizontal == horizontal && !ReferenceEquals(x, kept));
                }
                result.Add(plan);
            }
            // Re-running Analyze replaces the previous plans for this group key.
            _plans[group.Key] = result;
        }
        /// <summary>
        /// Makes or reuses the section for a group and draws dimension chains from its plans. It
        /// commits, swaps the view for a duplicate, then emits one row per cube.
        /// </summary>
        public void Create(CubeSectionGroup group)
        {
            var sectionType = _doc.GetElement(_sectionTypeId) as ViewFamilyType;
            var dimensionType = _dimensionTypeId == ElementId.InvalidElementId ? null : _doc.GetElement(_dimensionTypeId) as DimensionType;
            // Depends on CreateRayView having stored the section type id; without it the lookup
            // yields null and this throws.
            if (sectionType == null) throw new InvalidOperationException("Тип разреза удалён после анализа.");
            List<CubePlan> plans;
            if (!_plans.TryGetValue(group.Key, out plans)) throw new InvalidOperationException("Для группы не подготовлен план размеров.");
            var frame = CubeGeometry.WallFrame(group.Wall, _settings.ReverseDirection);
            // The crop spans the whole wall chain, not only the group wall.
            var wall = CubeBounds.Of(group.Walls.SelectMany(x => CubeGeometry.Project(x, frame, true).Corners()));
            var margin = CubeGeometry.Ft(_settings.SectionMargin);
            // The depth range is the frame Z of the walls and cubes, widened by the margin on both
            // sides.
            var minU = group.Walls.Min(x => CubeGeometry.Project(x, frame, true).Min.Z) - margin;
            var maxU = group.Walls.Max(x => CubeGeometry.Project(x, frame, true).Max.Z) + margin;
            foreach (var cube in group.Cubes)
            {
                var b = CubeGeometry.Project(cube, frame, true);
                minU = Math.Min(minU, b.Min.Z - margin); maxU = Math.Max(maxU, b.Max.Z + margin);
            }
            var transform = Transform.Identity; transform.BasisX = frame.BasisX; transform.BasisY = frame.BasisY; transform.BasisZ = frame.BasisZ;
            // Moving the origin to minU along the view's depth axis lets the box depth run from 0
            // to maxU - minU.
            transform.Origin = frame.Origin + frame.BasisZ * minU;
            // Vertical limits are the slab elevations taken relative to the frame origin's Z, each
            // widened by the margin.
            var box = new BoundingBoxXYZ { Transform = transform, Min = new XYZ(wall.Min.X - margin, group.Bottom - frame.Origin.Z - margin, 0),
                Max = new XYZ(wall.Max.X + margin, group.Top - frame.Origin.Z + margin, maxU - minU) };
            var rows = new List<CubeToolRow>(); var warnings = new List<string>();
            ElementId finished = ElementId.InvalidElementId;
            using (var t = new Transaction(_doc, TransactionName))
            {
                t.Start(); var options = t.GetFailureHandlingOptions();
                // The preprocessor collects failure texts into warnings and drops warnings; an
                // error rolls the whole transaction back.
                options.SetFailuresPreprocessor(new CubeSectionFailures(warnings)); options.SetClearAfterRollback(true); t.SetFailureHandlingOptions(options);
                ElementId createdViewId;
                ViewSection view;
                // A repeated Create for the same key throws if the user deleted the stored view.
                if (_createdViews.TryGetValue(group.Key, out createdViewId))
                    view = _doc.GetElement(createdViewId) as ViewSection
                        ?? throw new InvalidOperationException("Созданный разрез удалён.");
                else
                {
                    view = ViewSection.CreateSection(_doc, sectionType.Id, box);
                    // The template is cleared before scale, detail level and crop are set, so the
                    // template does not control those properties.
                    view.ViewTemplateId = ElementId.InvalidElementId;
                    view.Name = UniqueName(_settings.SectionPrefix + " — стена " + group.Wall.Element.Id + " — " + CubeGeometry.LevelName(group.Cubes[0]));
                    view.Scale = _settings.Scale; view.DetailLevel = ViewDetailLevel.Fine; view.CropBoxActive = true;
                    var farClip = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
                    // The far clip offset is set to the computed view depth; the far clipping
                    // mode is set after the view is duplicated in FinalizeView.
                    if (farClip != null && !farClip.IsReadOnly) farClip.Set(maxU - minU);
                }
                // Regenerate before dimensioning so the new view's geometry exists for the
                // references.
                finished = view.Id; _doc.Regenerate();
                var offset = CubeGeometry.Ft(_settings.DimensionOffset);
                var committedDimensions = new List<string>(); int created = 0;
                // Chains run horizontal first, then vertical, one chain per cluster of nearby
                // cubes.
                foreach (var horizontal in new[] { true, false })
                    foreach (var cluster in Clusters(plans, frame, horizontal))
                    {
                        string why;
                        var ok = DimensionChain(view, group, cluster, frame, horizontal, offset, dimensionType, out why);
                        if (ok) created++;
                        // A failed chain, or a successful one that left cubes unreferenced, adds a
                        // message and turns every row to "Проверить".
                        if (!ok || !string.IsNullOrEmpty(why)) committedDimensions.Add((horizontal ? "горизонтальная" : "вертикальная") + " цепочка: " + why);
                    }
                foreach (var plan in plans)
                {
                    var cube = plan.Cube;
                    // All cubes in the group share one row text: the count of created chains and
                    // the joined messages.
                    var row = _audit.Row(cube, committedDimensions.Count == 0 ? "Создано" : "Проверить", "Разрезы", "Размеров: " + created + ". " + string.Join("; ", committedDimensions));
                    row.ViewId = view.Id.IntegerValue; row.ViewName = view.Name; rows.Add(row);
                }
                // A rollback from the preprocessor lands here, and the collected Revit messages go
                // into the exception.
                if (t.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit отменил текущую операцию: " + string.Join("; ", warnings));
            }
            // From here on the group key points to the duplicate, and the original view id is
            // gone.
            finished = FinalizeView(finished); _createdViews[group.Key] = finished;
            var result = _doc.GetElement(finished) as ViewSection;
            foreach (var row in rows)
            {
                row.ViewId = finished.IntegerValue;
                if (result != null) row.ViewName = result.Name;
            }
            foreach (var row in rows)
            {
                // Any collected Revit message, duplicates removed, marks every row for checking.
                if (warnings.Count > 0) { row.Status = "Проверить"; row.Reason += " Предупреждения Revit: " + string.Join("; ", warnings.Distinct()); }
                _output(row);
            }
        }
        /// <summary>
        /// Duplicates the section with its detailing, deletes the original, and hands the copy the
        /// original's name. It returns the copy's id.
        /// </summary>
        private ElementId FinalizeView(ElementId viewId)
        {
            var view = _doc.GetElement(viewId) as ViewSection ?? throw new InvalidOperationException("Созданный разрез недоступен для финализации.");
            var name = view.Name;
            ElementId finishedId;
            using (var t = new Transaction(_doc, TransactionName))
            {
                t.Start();
                finishedId = view.Duplicate(ViewDuplicateOption.WithDetailing);
                var finished = _doc.GetElement(finishedId) as ViewSection
                    ?? throw new InvalidOperationException("Revit не создал рабочую копию разреза.");
                // The original is deleted before the rename because Revit requires unique view
                // names, and the copy cannot take the name while the original holds it.
                _doc.Delete(viewId); _doc.Regenerate();
                finished.Name = name; finished.CropBoxActive = true; finished.CropBoxVisible = true;
                var p = finished.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING);
                // The far clipping parameter is written only when it exists, is writable and
                // stores an integer.
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Integer) p.Set(1);
                if (t.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit не завершил инициализацию разреза.");
            }
            return finishedId;
        }
        /// <summary>
        /// Keeps a string form of the face reference; if conversion throws, the string is cleared
        /// and Thaw leaves the reference as is.
        /// </summary>
        private void Freeze(Target target)
        {
            if (target?.Face?.Reference == null) return;
            try { target.StableReference = target.Face.Reference.ConvertToStableRepresentation(_doc); }
            catch { target.StableReference = null; }
        }
        /// <summary>
        /// Replaces the face reference with one parsed from the stored string; a parse failure
        /// keeps the old reference.
        /// </summary>
        private Target Thaw(Target target)
        {
            if (target == null || string.IsNullOrWhiteSpace(target.StableReference)) return target;
            try { target.Face.Reference = Reference.ParseFromStableRepresentation(_doc, target.StableReference); }
            catch { }
            return target;
        }
        /// <summary>
        /// Splits plans into groups by breadth-first search. Cubes join when their cross gap is
        /// within CubeGeometry.Ft(50) and their along-axis gap is within NeighborCorridor. Joining
        /// is transitive, and each plan lands in exactly one cluster.
        /// </summary>
        private static IEnumerable<List<CubePlan>> Clusters(IList<CubePlan> plans, Transform frame, bool horizontal)
        {
            var tolerance = CubeGeometry.Ft(50);
            var remaining = new HashSet<CubePlan>(plans);
            while (remaining.Count > 0)
            {
                // The seed comes from HashSet order, but the final clusters do not depend on it
                // because the joins are transitive.
                var first = remaining.First(); remaining.Remove(first);
                var cluster = new List<CubePlan> { first };
                var queue = new Queue<CubePlan>(); queue.Enqueue(first);
                while (queue.Count > 0)
                {
                    var current = queue.Dequeue(); var cb = CubeGeometry.Project(current.Cube, frame, true);
                    foreach (var other in remaining.ToList())
                    {
                        var ob = CubeGeometry.Project(other.Cube, frame, true);
                        var perpendicular = horizontal ? CubeRuleMath.Gap(cb.Min.Y, cb.Max.Y, ob.Min.Y, ob.Max.Y) : CubeRuleMath.Gap(cb.Min.X, cb.Max.X, ob.Min.X, ob.Max.X);
                        var along = horizontal ? CubeRuleMath.Gap(cb.Min.X, cb.Max.X, ob.Min.X, ob.Max.X) : CubeRuleMath.Gap(cb.Min.Y, cb.Max.Y, ob.Min.Y, ob.Max.Y);
                        // For a horizontal chain, cubes must sit at nearly the same height and may
                        // spread along the wall; for a vertical chain the roles swap.
                        if (perpendicular <= tolerance && along <= NeighborCorridor) { remaining.Remove(other); cluster.Add(other); queue.Enqueue(other); }
                    }
                }
                yield return cluster;
            }
        }
        /// <summary>
        /// Draws one dimension chain through the cluster's cube faces, their chosen targets and,
        /// for horizontal chains, the nearest grid. It returns false with a reason if fewer than
        /// two distinct references remain or Revit refuses.
        /// </summary>
        private bool DimensionChain(ViewSection view, CubeSectionGroup group, IList<CubePlan> cluster,
            Transform frame, bool horizontal, double offset, DimensionType type, out string why)
        {
            why = "";
            var axis = horizontal ? frame.BasisX : frame.BasisY;
            var references = new List<ChainReference>();
            // Each reference gets its frame coordinate along the chain axis and a key: the stable
            // string, or the owner key plus the coordinate rounded to 8 places.
            Action<CubeFace, string> add = delegate(CubeFace face, string key)
            {
                if (face?.Reference == null) return;
                var coordinate = frame.Inverse.OfPoint(face.Origin).DotProduct(horizontal ? XYZ.BasisX : XYZ.BasisY);
                string stable = null;
                try { stable = face.Reference.ConvertToStableRepresentation(_doc); } catch { }
                references.Add(new ChainReference { Reference = face.Reference, Coordinate = coordinate, Key = stable ?? key + ":" + Math.Round(coordinate, 8) });
            };
            var missing = new List<string>();
            foreach (var plan in cluster)
            {
                var min = CubeGeometry.Extreme(plan.Cube, axis, false);
                var max = CubeGeometry.Extreme(plan.Cube, axis, true);
                // A cube with neither extreme face is listed in missing and skipped. Round cubes
                // get a note about the family's centring reference plane.
                if ((min?.Reference == null) && (max?.Reference == null))
                { missing.Add(plan.Cube.Element.Id + (plan.Cube.IsRound ? " (круглый: в семействе нет опорной плоскости «Центрирование " + (horizontal ? "(Влево/Вправо)" : "(по высоте)") + "» — перезагрузите семейство из поставки)" : " (нет плоской грани)")); continue; }
                add(min, plan.Cube.Key + ":min"); add(max, plan.Cube.Key + ":max");
                // Coincident ray hits carry SuppressDimension and are left out, so no zero-length
                // segment is drawn to them.
                foreach (var side in plan.Sides.Where(x => x.Horizontal == horizontal)) { var target = Thaw(side.Target); if (target != null && !target.SuppressDimension) add(target.Face, target.OwnerKey); }
            }
            List<Target> wallTargets;
            // The grid datum nearest the cluster is chosen by interval gap, then by center
            // distance.
            if (horizontal && _targets.TryGetValue(group.Key, out wallTargets))
            {
                var bounds = CubeBounds.Of(cluster.SelectMany(x => CubeGeometry.Project(x.Cube, frame, true).Corners()));
                var nearest = wallTargets.Where(x => x.IsDatum && x.Face?.Reference != null)
                    .OrderBy(x => CubeRuleMath.Gap(x.Box.Min.X, x.Box.Max.X, bounds.Min.X, bounds.Max.X))
                    .ThenBy(x => Math.Abs(x.Box.Center.X - bounds.Center.X)).FirstOrDefault();
                if (nearest != null) add(Thaw(nearest).Face, nearest.OwnerKey);
            }
            var ordered = references.OrderBy(x => x.Coordinate).ToList();
            var unique = new List<ChainReference>();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var reference in ordered)
            {
                // Duplicates go by key; after sorting, a reference within tolerance of the last
                // kept one is dropped too. For example, with tolerance 1, coordinates 0, 0.5 and 3
                // keep 0 and 3.
                if (!keys.Add(reference.Key)) continue;
                if (unique.Count > 0 && Math.Abs(unique.Last().Coordinate - reference.Coordinate) <= CubeGeometry.Ft(Math.Max(1, _settings.NumericTolerance))) continue;
                unique.Add(reference);
            }
            var note = missing.Count == 0 ? "" : "без привязки кубики " + string.Join(", ", missing);
            // Under two references no dimension can be made; the missing-cube note wins as the
            // reason when present.
            if (unique.Count < 2) { why = missing.Count > 0 ? note : "меньше двух уникальных ссылок"; return false; }
            var coords = cluster.Select(x => CubeGeometry.Project(x.Cube, frame, true));
            // Horizontal chains sit the offset below the lowest cube; vertical chains sit the
            // offset to the right of the rightmost cube. Both are centered between the first and
            // last reference.
            var minU = horizontal ? coords.Min(x => x.Min.Y) - offset : coords.Max(x => x.Max.X) + offset;
            var u = (unique.First().Coordinate + unique.Last().Coordinate) * .5;
            var anchor = horizontal ? frame.OfPoint(new XYZ(u, minU, 0)) : frame.OfPoint(new XYZ(minU, u, 0));
            using (var t = new SubTransaction(_doc))
            {
                t.Start();
                try
                {
                    // Moves the anchor onto the view plane along the view direction, since
                    // NewDimension needs a line in the view.
                    anchor -= view.ViewDirection * (anchor - view.Origin).DotProduct(view.ViewDirection);
                    var array = new ReferenceArray(); foreach (var item in unique) array.Append(item.Reference);
                    // The line reaches 100 internal length units each way; the dimension spans
                    // only its references.
                    var line = Line.CreateBound(anchor - axis * 100, anchor + axis * 100);
                    if ((type == null ? _doc.Create.NewDimension(view, line, array)
                        : _doc.Create.NewDimension(view, line, array, type)) == null) throw new InvalidOperationException("Revit не создал цепочку");
                    // A success still passes the missing-cube note back through why.
                    t.Commit(); why = note; return true;
                }
                catch (Exception ex) { t.RollBack(); why = ex.Message; return false; }
            }
        }
        /// <summary>
        /// A face or datum to dimension against. OwnerKey excludes a cube's own faces; Box is in
        /// frame coordinates; Horizontal tells which chain it serves; StableReference survives
        /// regeneration.
        /// </summary>
        private sealed class Target { public string OwnerKey; public CubeFace Face; public CubeBounds Box; public bool Horizontal; public bool IsDatum; public bool SuppressDimension; public string StableReference; }
        /// <summary>
        /// One candidate side of a cube; Analyze keeps one per orientation, with Distance infinite
        /// when no target was found.
        /// </summary>
        private sealed class SidePlan
        {
            public bool Horizontal, Positive; public string Label; public CubeFace Source; public Target Target; public double Distance;
        }
        private sealed class CubePlan
        {
            public CubeModelItem Cube; public readonly List<SidePlan> Sides = new List<SidePlan>();
        }
        private sealed class Candidate { public Target Target; public double Distance; }
        private sealed class ChainReference { public Reference Reference; public double Coordinate; public string Key; }
        /// <summary>
        /// Feeds Revit failure texts into the shared list that Create reads after Commit.
        /// </summary>
        private sealed class CubeSectionFailures : IFailuresPreprocessor
        {
            private readonly List<string> _warnings;
            public CubeSectionFailures(List<string> warnings) { _warnings = warnings; }
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                foreach (var failure in accessor.GetFailureMessages())
                {
                    _warnings.Add(failure.GetDescriptionText());
                    // The first error stops the loop and rolls back; texts after it are not
                    // collected.
                    if (failure.GetSeverity() == FailureSeverity.Error) return FailureProcessingResult.ProceedWithRollBack;
                    // Warnings are deleted so they neither block the commit nor prompt the user;
                    // Create still reports their texts.
                    if (failure.GetSeverity() == FailureSeverity.Warning) accessor.DeleteWarning(failure);
                }
                return FailureProcessingResult.Continue;
            }
        }
        /// <summary>
        /// Lazily yields every face or datum a cube in the group may be dimensioned to. These are
        /// the chain's end faces, other cubes' extreme faces, slab faces, insert faces and crossing
        /// grids.
        /// </summary>
        private IEnumerable<Target> Targets(CubeSectionGroup group, Transform frame)
        {
            var area = CubeBounds.Of(group.Walls.SelectMany(w => w.Box.Corners()));
            // The outermost wall faces of the chain along the section axis.
            var faces = group.Walls.SelectMany(w => w.Faces.Where(f => f.Reference != null
                    && Math.Abs(f.Normal.DotProduct(frame.BasisX)) > .9999)
                    .Select(f => new { Wall = w, Face = f, X = frame.Inverse.OfPoint(f.Origin).X }))
                .OrderBy(x => x.X).ToList();
            // Takes the first and last of the faces sorted along the axis. For example, four faces
            // give indices 0 and 3; a single face is yielded once.
            foreach (var f in faces.Take(1).Concat(faces.Skip(Math.Max(1, faces.Count - 1))))
                yield return new Target { OwnerKey = "wall-chain:" + f.Wall.Key, Face = f.Face,
                    Box = f.Face.Bounds.In(frame.Inverse), Horizontal = true };
            // Extreme faces of the other cubes in the same walls between the slabs.
            foreach (var cube in _cubes.All().Where(x => x.IsWallCube && !CubeGeometry.IsDeleteStatus(x.Element, _audit.StatusParameterName)
                && x.Box.Max.Z >= group.Bottom && x.Box.Min.Z <= group.Top && group.Walls.Any(w => w.Box.Overlaps(x.Box))))
            {
                // Other cubes use their whole projected box as Box, so side tests in Analyze
                // compare against the full cube rather than the face.
                var locator = CubeGeometry.Project(cube, frame, true);
                foreach (var horizontal in new[] { true, false })
                    foreach (var positive in new[] { false, true })
                    {
                        var face = CubeGeometry.Extreme(cube, horizontal ? frame.BasisX : frame.BasisY, positive);
                        if (face?.Reference == null) continue;
                        yield return new Target { OwnerKey = cube.Key, Face = face, Box = locator, Horizontal = horizontal };
                    }
            }
            // Floor faces: the top of the lower slab or the bottom of the upper one.
            foreach (var floor in _index.Near(area).Where(x => x.Element is Floor))
            {
                // A floor whose top is closer to the lower slab elevation than its bottom is to
                // the upper gives top faces; otherwise it gives bottom faces.
                var nearer = Math.Abs(floor.Box.Max.Z - group.Bottom) <= Math.Abs(floor.Box.Min.Z - group.Top);
                foreach (var reference in FloorReferences((Floor)floor.Element, nearer))
                {
                    var extracted = FromReference(floor, reference); if (extracted == null) continue;
                    yield return new Target { OwnerKey = floor.Key, Face = extracted,
                        Box = extracted.Bounds.In(frame.Inverse), Horizontal = false };
                }
            }
            // Openings, doors and windows hosted in the walls of the chain.
            foreach (var hostItem in group.Walls)
            {
                var host = (Wall)hostItem.Element;
                // Rectangular openings are included; shadows, embedded walls and shared embedded
                // inserts are not.
                foreach (var insert in host.FindInserts(true, false, false, false))
                {
                    var insertElement = host.Document.GetElement(insert);
                    // Besides Opening elements, only two category ids pass.
                    if (!(insertElement is Opening || insertElement?.Category?.Id.IntegerValue == -2000023 || insertElement?.Category?.Id.IntegerValue == -2000014)) continue;
                    // The insert is read with the host's link, so its box lands in the same
                    // coordinates as the chain walls.
                    var locator = CubeModelItem.Read(insertElement, hostItem.Link);
                    if (locator == null) continue;
                    if (insertElement is FamilyInstance family)
                        foreach (var target in FamilyOpeningTargets(family, hostItem.Link, locator, frame)) yield return target;

                    // Host wall faces within CubeGeometry.Ft(50) of the insert's box may be
                    // opening jambs, sills or heads.
                    foreach (var face in hostItem.Faces.Where(f => f.Reference != null
                        && f.Bounds.Overlaps(locator.Box, CubeGeometry.Ft(50))))
                    {
                        // Faces normal to the wall axis serve horizontal chains, and faces with a
                        // vertical normal serve vertical ones; any other face is skipped.
                        var horizontal = Math.Abs(face.Normal.DotProduct(frame.BasisX)) > .9999;
                        var vertical = Math.Abs(face.Normal.Z) > .9999;
                        if (!horizontal && !vertical) continue;
                        var bounds = face.Bounds.In(frame.Inverse);
                        var locatorBounds = locator.Box.In(frame.Inverse);
                        var u = frame.Inverse.OfPoint(face.Origin).X;
                        // The face must sit within CubeGeometry.Ft(50) of the insert along the
                        // wall, or vertically for a vertical-normal face.
                        if (horizontal && (u < locatorBounds.Min.X - CubeGeometry.Ft(50) || u > locatorBounds.Max.X + CubeGeometry.Ft(50))) continue;
                        if (vertical && (face.Origin.Z < locator.Box.Min.Z - CubeGeometry.Ft(50) || face.Origin.Z > locator.Box.Max.Z + CubeGeometry.Ft(50))) continue;
                        yield return new Target { OwnerKey = "opening-face:" + insert, Face = face,
                            Box = bounds, Horizontal = horizontal };
                    }
                }
            }
            // Grids perpendicular to the wall serve as datums.
            foreach (var grid in _index.Near(area).Where(x => x.Element is Grid))
            {
                var line = ((Grid)grid.Element).Curve as Line;
                // Only straight grids whose transformed direction is perpendicular to the wall
                // axis, within 0.00001, are kept.
                if (line == null || Math.Abs(grid.Transform.OfVector(line.Direction).Normalize().DotProduct(frame.BasisX)) > .00001) continue;
                var end = grid.Transform.OfPoint(line.GetEndPoint(0));
                var u = frame.Inverse.OfPoint(end).X;
                var wall = CubeBounds.Of(group.Walls.SelectMany(w => CubeGeometry.Project(w, frame, true).Corners()));
                // Grids whose first endpoint falls outside the chain's projected span along the
                // wall are skipped.
                if (u < wall.Min.X || u > wall.Max.X) continue;
                // A grid in a link needs a link reference to be dimensioned in the host document.
                var stable = new Reference(grid.Element); if (grid.Link != null) stable = stable.CreateLinkReference(grid.Link);
                yield return new Target { OwnerKey = grid.Key, Face = new CubeFace { Reference = stable,
                    DatumOrigin = end, DatumNormal = frame.BasisX }, Box = new CubeBounds
                    { Min = new XYZ(u, group.Bottom - frame.Origin.Z, 0), Max = new XYZ(u, group.Top - frame.Origin.Z, 0) },
                    Horizontal = true, IsDatum = true };
            }
        }
        /// <summary>
        /// Any exception from the host-object query yields no references rather than failing the
        /// whole target list.
        /// </summary>
        private static IEnumerable<Reference> FloorReferences(Floor floor, bool top)
        {
            try { return top ? HostObjectUtils.GetTopFaces(floor) : HostObjectUtils.GetBottomFaces(floor); }
            catch { return new List<Reference>(); }
        }
        /// <summary>
        /// Resolves a reference to a planar face; non-planar faces or lookup errors give null,
        /// which Targets skips.
        /// </summary>
        private static CubeFace FromReference(CubeModelItem item, Reference source)
        {
            try
            {
                var face = item.Element.GetGeometryObjectFromReference(source) as PlanarFace;
                if (face == null) return null;
                // For a linked element, the reference is rewrapped as a link reference before
                // dimensioning.
                var reference = item.Link == null ? source : source.CreateLinkReference(item.Link);
                return new CubeFace { Face = face, Transform = item.Transform, Reference = reference };
            }
            catch { return null; }
        }
        /// <summary>
        /// Yields the family's named Left, Right, Bottom and Top references as targets. Their datum
        /// point is placed on the insert's box edge at the box center on the other axis.
        /// </summary>
        private static IEnumerable<Target> FamilyOpeningTargets(FamilyInstance family, RevitLinkInstance link, CubeModelItem locator, Transform frame)
        {
            var box = locator.Box.In(frame.Inverse);
            // Each tuple holds the reference type, whether it serves horizontal chains, the edge
            // coordinate in the frame, and the datum normal.
            foreach (var definition in new[]
            {
                Tuple.Create(FamilyInstanceReferenceType.Left, true, box.Min.X, frame.BasisX),
                Tuple.Create(FamilyInstanceReferenceType.Right, true, box.Max.X, frame.BasisX),
                Tuple.Create(FamilyInstanceReferenceType.Bottom, false, box.Min.Y, frame.BasisY),
                Tuple.Create(FamilyInstanceReferenceType.Top, false, box.Max.Y, frame.BasisY)
            })
            {
                IList<Reference> references;
                try { references = family.GetReferences(definition.Item1); }
                catch { continue; }
                foreach (var source in references ?? new List<Reference>())
                {
                    Reference stable;
                    try { stable = link == null ? source : source.CreateLinkReference(link); }
                    catch { continue; }
                    var datumWorld = definition.Item2
                        ? new XYZ(definition.Item3, box.Center.Y, 0)
                        : new XYZ(box.Center.X, definition.Item3, 0);
                    yield return new Target { OwnerKey = "opening-family:" + family.Id,
                        Horizontal = definition.Item2,
                        Box = box,
                        Face = new CubeFace { Reference = stable, DatumOrigin = frame.OfPoint(datumWorld),
                            DatumNormal = definition.Item4 } };
                }
            }
        }
        private static double PerpendicularGap(CubeBounds candidate, CubeBounds source, bool horizontal)
        {
            return horizontal
                ? CubeRuleMath.Gap(candidate.Min.Y, candidate.Max.Y, source.Min.Y, source.Max.Y)
                : CubeRuleMath.Gap(candidate.Min.X, candidate.Max.X, source.Min.X, source.Max.X);
        }
        private static bool IsLinked(Reference reference)
        {
            return reference != null && reference.LinkedElementId != ElementId.InvalidElementId;
        }
        /// <summary>
        /// Shoots one ray through the cube along the axis in the linked host model. It returns the
        /// nearest linked wall, floor or insert on the negative and positive sides.
        /// </summary>
        private static Tuple<Target, Target> RayTargets(ReferenceIntersector intersector, CubeSectionGroup group,
            CubeBounds cube, XYZ axis, Transform frame, bool horizontal, double coincidenceTolerance)
        {
            var link = group.Wall.Link;
            // A host wall not from a link gives no ray targets; non-linked faces come from Targets
            // instead.
            if (intersector == null || link == null) return Tuple.Create<Target, Target>(null, null);
            var direction = axis.Normalize();
            // The ray starts CubeGeometry.Ft(1000) before the cube and the chain start, or before
            // the lower slab for vertical rays. This puts every relevant face ahead of it.
            var u = horizontal
                ? Math.Min(cube.Min.X, CubeBounds.Of(group.Walls.SelectMany(w => CubeGeometry.Project(w, frame, true).Corners())).Min.X) - CubeGeometry.Ft(1000)
                : Math.Min(cube.Min.Y, group.Bottom - frame.Origin.Z) - CubeGeometry.Ft(1000);
            // The ray runs through the cube's center on the cross axis at local depth 0.
            var start = horizontal ? new XYZ(u, cube.Center.Y, 0) : new XYZ(cube.Center.X, u, 0);
            var worldStart = frame.OfPoint(start);
            Target negative = null, positive = null;
            var negativeDistance = double.PositiveInfinity;
            var positiveDistance = double.PositiveInfinity;
            foreach (var hit in intersector.Find(worldStart, direction))
            {
                var reference = hit.GetReference();
                // Only hits inside this group's link instance count.
                if (reference == null || reference.ElementId != link.Id
                    || reference.LinkedElementId == ElementId.InvalidElementId) continue;
                var element = link.GetLinkDocument()?.GetElement(reference.LinkedElementId);
                if (!(element is Wall || element is Floor || element?.Category?.Id.IntegerValue== -2000023 || element?.Category?.Id.IntegerValue == -2000014 )) continue;
                // Horizontal rays look for walls and inserts, vertical ones for floors and
                // inserts.
                if (horizontal && element is Floor) continue;
                if (!horizontal && element is Wall) continue;
                var world = reference.GlobalPoint ?? worldStart + direction.Multiply(hit.Proximity);
                var local = frame.Inverse.OfPoint(world);
                if (horizontal && element is Wall)
                {
                    var hostWall = CubeBounds.Of(group.Walls.SelectMany(wall => CubeGeometry.Project(wall, frame, true).Corners()));
                    // A wall hit counts only within CubeGeometry.Ft(5) of either end of the chain,
                    // which keeps only the chain's end faces.
                    if (Math.Abs(local.X - hostWall.Min.X) > CubeGeometry.Ft(5) && Math.Abs(local.X - hostWall.Max.X) > CubeGeometry.Ft(5)) continue;
                }
                var coordinate = horizontal ? local.X : local.Y;
                // low is how far the hit lies before the cube and high how far beyond it. For
                // example, a cube at 10..12 gives low 3 for a hit at 7 and high 3 for a hit at 15.
                var low = (horizontal ? cube.Min.X : cube.Min.Y) - coordinate;
                var high = coordinate - (horizontal ? cube.Max.X : cube.Max.Y);
                var coincidentLow = Math.Abs(low) <= coincidenceTolerance;
                var coincidentHigh = Math.Abs(high) <= coincidenceTolerance;
                var offsetLow = low > CubeGeometry.Ft(1);
                var offsetHigh = high > CubeGeometry.Ft(1);
                var target = new Target { OwnerKey = link.Id + ":" + reference.LinkedElementId, Horizontal = horizontal,
                    Box = new CubeBounds { Min = local, Max = local }, Face = new CubeFace
                    { Reference = reference, DatumOrigin = world, DatumNormal = axis } };
                // A hit coinciding with a cube face wins that side at distance 0 and is marked
                // SuppressDimension, so later offset hits cannot replace it.
                if (coincidentLow && low < negativeDistance) { target.SuppressDimension = true; negative = target; negativeDistance = 0; }
                if (coincidentHigh && high < positiveDistance) { target.SuppressDimension = true; positive = target; positiveDistance = 0; }
                // Hits inside the cube, or less than CubeGeometry.Ft(1) beyond its faces, are
                // ignored.
                if (!offsetLow && !offsetHigh) continue;
                if (offsetLow && low < negativeDistance) { negative = target; negativeDistance = low; }
                if (offsetHigh && high < positiveDistance) { positive = target; positiveDistance = high; }
            }
            return Tuple.Create(negative, positive);
        }
        /// <summary>
        /// Draws a single dimension between two faces along the axis in its own subtransaction. It
        /// returns false with a reason on missing references, near-zero spacing or a Revit failure.
        /// </summary>
        private bool Dimension(ViewSection view, CubeFace a, CubeFace b, XYZ axis, XYZ anchor,
            DimensionType type, out string why)
        {
            why = "";
            if (a?.Reference == null || b?.Reference == null) { why = "нет геометрической ссылки"; return false; }
            // Faces closer than the numeric tolerance along the axis would give a zero dimension,
            // so they are refused before anything is created.
            if (Math.Abs((b.Origin - a.Origin).DotProduct(axis)) < CubeGeometry.Ft(_settings.NumericTolerance))
            { why = "нулевое расстояние"; return false; }
            using (var t = new SubTransaction(_doc))
            {
                t.Start();
                try
                {
                    anchor -= view.ViewDirection * (anchor - view.Origin).DotProduct(view.ViewDirection);
                    var arr = new ReferenceArray(); arr.Append(a.Reference); arr.Append(b.Reference);
                    var line = Line.CreateBound(anchor - axis * 100, anchor + axis * 100);
                    if ((type == null ? _doc.Create.NewDimension(view, line, arr)
                        : _doc.Create.NewDimension(view, line, arr, type)) == null)
                        throw new InvalidOperationException("Revit не создал размер");
                    t.Commit(); return true;
                }
                catch (Exception ex) { t.RollBack(); why = ex.Message; return false; }
            }
        }
        /// <summary>
        /// Replaces each character from the listed set with '-', cuts the name to 180 characters,
        /// and appends " (n)" until no view name matches. Matching ignores case. For example, with
        /// "A" and "A (2)" taken, the result is "A (3)".
        /// </summary>
        private string UniqueName(string name)
        {
            foreach (var bad in "\\:{}[]|;<>?`~") name = name.Replace(bad, '-');
            if (name.Length > 180) name = name.Substring(0, 180);
            var used = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
            var result = name; var n = 2;
            while (used.Contains(result)) result = name + " (" + (n++) + ")";
            return result;
        }
        /// <summary>
        /// A blank SectionTypeName accepts any section family type.
        /// </summary>
        private bool IsViewType(ViewFamilyType x)
        { return x.ViewFamily == ViewFamily.Section && (string.IsNullOrWhiteSpace(_settings.SectionTypeName) || x.Name == _settings.SectionTypeName); }
        /// <summary>
        /// Needs an exact name match and a linear style; otherwise CreateRayView leaves the
        /// dimension type id invalid.
        /// </summary>
        private bool IsDimensionType(DimensionType x)
        { return x.Name == _settings.DimensionTypeName && x.StyleType == DimensionStyleType.Linear; }
    }
}
