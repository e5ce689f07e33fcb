/*
 * Turns each selected floor plan into a masonry plan. The view is duplicated and stripped of the
 * dimensions it inherited. Inside one transaction group, each step with its own transaction, the
 * code adds room dimension chains, grid dimensions, and door, lintel, opening, room and wall tags,
 * and reports counts. Door, lintel, opening and wall steps build per-element lists of candidate
 * tag points for the shared TagPlacementEngine; room tags are placed directly by a grid search
 * against obstacle rectangles. Geometry is reduced to (u, v) coordinates along the view's right
 * and up directions, with distances in paper millimetres (plan scale times Mm). The static _style,
 * assigned at the start of Run, supplies type and option choices to every step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Evdefen.Commands.TagManager;

namespace Evdefen.Commands.PlanPreparation
{
    /// <summary>
    /// Кладочный план из плана этажа: вид, размеры помещений и осей, марки дверей, перемычек,
    /// отверстий, помещений и стен.
    ///
    /// Всё — на всех выбранных планах этажей за один вызов.
    /// </summary>
    internal sealed class MasonryPlanBuilder
    {
        /// <summary>
        /// Names of the family types looked up when the project style gives no sampled type.
        /// Lookups compare family and type names exactly, so a renamed type in the project is
        /// simply not found and the step falls back to a default type.
        /// </summary>
        private const string DimensionTypeName = "AL_Основной_2 мм";
        private const string AxisDimensionTypeName = "AL_Основной_2 мм_ОСИ";
        private const string RoomTagFamily = "AL_Марка_Помещение_ОдноЗначение";
        private const string RoomNumberType = "Номер составной (Этаж+Номер)";
        private const string RoomAreaType = "Площадь";
        /// <summary>Площадь с коэффициентом — для балконов, лоджий и террас.</summary>
        private const string RoomAreaCoefficientType = "Площадь с коэффициентом";
        private const string UnitTagFamily = "AL_ФРС_Марка_Помещение_Номер";
        private const string UnitTagType = "Полная марка";
        private const string UnitRoomName = "Гостиничный номер";
        private const string WallTagFamily = "AL_Марка_Стена";
        private const string WallTagType = "Типоразмер_Марка";
        private const string LintelTagFamily = "AL_Марка_Перемычка";
        private const string LintelTagType = "Марка";
        private const string DoorTagFamily = "AL_Марка_Дверь";
        private const string DoorTagType = "Маркировка_Проема";
        private const string OpeningTagFamily = "AL_Марка_Отверстие1";
        private const string OpeningTagType = "Экземпляр_Только Марка 2";

        /// <summary>
        /// One paper millimetre per unit of plan scale: multiplied by plan.Scale it gives the model
        /// length that one millimetre of printed sheet covers. Every "paper" variable below is
        /// built this way.
        /// </summary>
        private const double Mm = 0.0032808398950131233;
        /// <summary>
        /// Rooms with a smaller Area get no room dimension chains in DimensionRooms.
        /// </summary>
        private const double MinimumRoomArea = 21.527820833419444;
        /// <summary>
        /// Default distance of a room's top chain below the top edge of its bounding box, or of its
        /// left chain from the left edge. It is capped at half the room size when the room is
        /// narrower.
        /// </summary>
        private const double ChainOffset = 1.4763779527559056;
        /// <summary>
        /// How far a room chain extends past each end of the room's bounding box, so that it
        /// reaches the walls beyond the room edge.
        /// </summary>
        private const double ChainOverrun = 1.4763779527559056;
        /// <summary>
        /// Subtracted together with FacadeTagOffset from the facade tag offset in TagWalls. The net
        /// extra distance from the wall face is their difference.
        /// </summary>
        private const double TagOffset = 2.2965879265091864;
        /// <summary>
        /// Used in three places: as the minimum room box size for room dimensions, as the fallback
        /// opening width when no width parameter is found, and in the facade tag offset.
        /// </summary>
        private const double FacadeTagOffset = 2.952755905511811;
        /// <summary>
        /// Wall pieces shorter than this get no wall tag, both for room boundary pieces and for
        /// facade walls.
        /// </summary>
        private const double MinimumSegment = 1.968503937007874;
        /// <summary>
        /// A new dimension with no segments (a single value) longer than this is deleted in Along.
        /// </summary>
        private const double LongSingleDimension = 19.68503937007874;
        /// <summary>
        /// Gap between wall offsets along the facade normal that starts a new facade section in
        /// SplitByOffset.
        /// </summary>
        private const double FacadeStep = 3.2808398950131235;
        /// <summary>
        /// In paper millimetres. It is how far room chains are pushed off door and window centres,
        /// and the minimum spacing kept between a chain and a parallel opening.
        /// </summary>
        private const double DoorChainMm = 6.2;
        /// <summary>
        /// In paper millimetres. It is the widest lintel tag ring, and the opening proximity passed
        /// to the line dimension settings after scaling by plan scale.
        /// </summary>
        private const double JambReachMm = 6.8;
        /// <summary>
        /// In paper millimetres. It is the margin added to an opening's half width when a chain
        /// position is tested for crossing that opening.
        /// </summary>
        private const double CrossingMarginMm = 3d;

        /// <summary>
        /// Shared by all static helpers for the current Run. Run replaces it before any view is
        /// processed, so the type ids and flags read here always belong to the current document's
        /// options.
        /// </summary>
        private static MasonryPlanStyle _style = new MasonryPlanStyle();

        /// <summary>
        /// Returns the first element type in the category whose family and type names both match
        /// exactly, or InvalidElementId when none does. Callers test for InvalidElementId rather
        /// than null.
        /// </summary>
        private static ElementId FindType(Document document, BuiltInCategory category, string family, string type)
        {
            return new FilteredElementCollector(document)
                .OfCategory(category)
                .WhereElementIsElementType()
                .Cast<ElementType>()
                .FirstOrDefault(t => t.FamilyName == family && t.Name == type)?.Id
                ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// The tag type sampled by the style for the tagged category wins. It is used only while it
        /// still resolves to an element in this document; otherwise the lookup falls back to the
        /// named family and type in the tag category.
        /// </summary>
        private static ElementId StyleTagType(
            Document document, BuiltInCategory tagged, BuiltInCategory tagCategory,
            string family, string type)
        {
            ElementId sampled = _style.TagType(tagged);
            return sampled != ElementId.InvalidElementId && document.GetElement(sampled) != null
                ? sampled
                : FindType(document, tagCategory, family, type);
        }

        /// <summary>
        /// The style's dimension type is used when its id resolves to a DimensionType. Otherwise
        /// the first linear type with the given name is used. The result may be null, and the
        /// callers then create dimensions with the default type.
        /// </summary>
        private static DimensionType StyleDimensionType(Document document, ElementId id, string name)
        {
            return (id != ElementId.InvalidElementId ? document.GetElement(id) as DimensionType : null)
                ?? FindDimensionType(document, name);
        }

        /// <summary>Линейный тип размера по имени.</summary>
        private static DimensionType FindDimensionType(Document document, string name)
        {
            // Only linear styles qualify, so an angular or radial type sharing the name is never
            // picked.
            return new FilteredElementCollector(document)
                .OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear && t.Name == name);
        }

        /// <summary>Балкон, лоджия, терраса.</summary>
        private static bool IsOutdoor(Room room)
        {
            // The match is a case-insensitive substring test on the room name, so any name
            // containing one of the three stems counts; a null name is treated as empty.
            string name = room.Name ?? "";
            return name.IndexOf("балкон", StringComparison.CurrentCultureIgnoreCase) >= 0
                   || name.IndexOf("лоджи", StringComparison.CurrentCultureIgnoreCase) >= 0
                   || name.IndexOf("терраса", StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Осевые размеры по оболочке помещений: по каждому направлению сетки — с обеих сторон
        /// плана цепь по всем осям и габаритный размер по крайним.
        /// </summary>
        private static int DimensionAxes(Document document, ViewPlan plan)
        {
            // Normalised view axes. Every point in this method is expressed as (u, v) = dot
            // products with these, and P maps back to model space at the level elevation.
            XYZ right = plan.RightDirection.Normalize();
            XYZ up = plan.UpDirection.Normalize();
            double z = plan.GenLevel.ProjectElevation;
            DimensionType axisType = StyleDimensionType(document, _style.AxisDimensionTypeId, AxisDimensionTypeName);
            // One paper millimetre in model units. For example, at scale 100 it is 100 × Mm.
            double paper = plan.Scale * Mm;

            XYZ P(double u, double v) => right * u + up * v + new XYZ(0, 0, z);

            var rooms = Rooms(document, plan);
            // Without rooms there is no envelope to offset the chains from, so no axis dimensions
            // are made.
            if (rooms.Count == 0) return 0;

            // Envelope of all room bounding boxes in (u, v). Rooms without a box in this view are
            // ignored. Only Min and Max are projected, which gives the exact extent as long as the
            // view axes are aligned with the box.
            double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
            foreach (Room r in rooms)
            {
                BoundingBoxXYZ b = r.get_BoundingBox(plan);
                if (b == null) continue;
                foreach (XYZ p in new[] { b.Min, b.Max })
                {
                    minU = Math.Min(minU, p.DotProduct(right));
                    maxU = Math.Max(maxU, p.DotProduct(right));
                    minV = Math.Min(minV, p.DotProduct(up));
                    maxV = Math.Max(maxV, p.DotProduct(up));
                }
            }

            // Only grids visible in the plan with straight curves can be dimensioned; arc grids
            // are dropped.
            var grids = new FilteredElementCollector(document, plan.Id)
                .OfClass(typeof(Grid)).Cast<Grid>()
                .Where(g => g.Curve is Line)
                .ToList();
            // Grids running along the up direction (dot above 0.99) are the vertical ones,
            // measured along right. They are sorted by position so First and Last are the
            // outermost grids.
            var vertical = grids.Where(g => Math.Abs(((Line)g.Curve).Direction.DotProduct(up)) > 0.99)
                                .OrderBy(g => ((Line)g.Curve).Origin.DotProduct(right)).ToList();
            var horizontal = grids.Where(g => Math.Abs(((Line)g.Curve).Direction.DotProduct(right)) > 0.99)
                                  .OrderBy(g => ((Line)g.Curve).Origin.DotProduct(up)).ToList();
            int created = 0;

            using (var tx = new Transaction(document, "Evdefen — кладочный план: оси"))
            {
                tx.Start();
                SwallowWarnings(tx);
                // Chains of all grids sit 22 paper mm outside the room envelope, and overall
                // dimensions between the outer grids sit 30 mm out. For example, at scale 100 with
                // minV = 0, the lower chains lie at v = −2200 × Mm and −3000 × Mm.
                double near = 22 * paper;
                double far = 30 * paper;
                // Each direction needs at least two grids. With both directions present, this
                // makes up to eight dimensions: a full chain and an overall dimension on each
                // side.
                if (vertical.Count >= 2)
                {
                    double u0 = ((Line)vertical.First().Curve).Origin.DotProduct(right);
                    double u1 = ((Line)vertical.Last().Curve).Origin.DotProduct(right);
                    foreach (double v in new[] { minV - near, maxV + near })
                        created += Chain(document, plan, Line.CreateBound(P(u0, v), P(u1, v)), vertical, axisType);
                    foreach (double v in new[] { minV - far, maxV + far })
                        created += Chain(document, plan, Line.CreateBound(P(u0, v), P(u1, v)),
                            new[] { vertical.First(), vertical.Last() }, axisType);
                }

                if (horizontal.Count >= 2)
                {
                    double v0 = ((Line)horizontal.First().Curve).Origin.DotProduct(up);
                    double v1 = ((Line)horizontal.Last().Curve).Origin.DotProduct(up);
                    foreach (double u in new[] { minU - near, maxU + near })
                        created += Chain(document, plan, Line.CreateBound(P(u, v0), P(u, v1)), horizontal, axisType);
                    foreach (double u in new[] { minU - far, maxU + far })
                        created += Chain(document, plan, Line.CreateBound(P(u, v0), P(u, v1)),
                            new[] { horizontal.First(), horizontal.Last() }, axisType);
                }

                tx.Commit();
            }

            return created;
        }

        /// <summary>Одна размерная цепь по осям; 1, если размер создан.</summary>
        private static int Chain(Document document, View view, Line line, IEnumerable<Grid> grids,
                                 DimensionType type)
        {
            // Each grid is referenced as a whole element. NewDimension then measures between the
            // grid lines, perpendicular to the given line.
            var references = new ReferenceArray();
            foreach (Grid grid in grids) references.Append(new Reference(grid));
            // A dimension needs at least two references; with fewer it is reported as not created.
            if (references.Size < 2) return 0;

            // Any failure from NewDimension, such as references not parallel to each other, counts
            // as zero created and does not abort the caller's transaction.
            try
            {
                Dimension dimension = type != null
                    ? document.Create.NewDimension(view, line, references, type)
                    : document.Create.NewDimension(view, line, references);
                return dimension != null ? 1 : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Марки помещений: у балконов, лоджий и террас — только площадь, у остальных —
        /// номер, площадь в правом нижнем углу и, у гостиничных номеров, полная марка.
        /// </summary>
        private static string TagRooms(Document document, ViewPlan plan, List<ElementId> created)
        {
            // All four room tag types are looked up by name. They may come back invalid, in which
            // case PlaceRoomTag keeps whatever type NewRoomTag assigned.
            ElementId numberType = FindType(document, BuiltInCategory.OST_RoomTags, RoomTagFamily, RoomNumberType);
            ElementId areaType = FindType(document, BuiltInCategory.OST_RoomTags, RoomTagFamily, RoomAreaType);
            ElementId coefficientType = FindType(document, BuiltInCategory.OST_RoomTags, RoomTagFamily, RoomAreaCoefficientType);
            ElementId unitType = FindType(document, BuiltInCategory.OST_RoomTags, UnitTagFamily, UnitTagType);

            XYZ right = plan.RightDirection.Normalize();
            XYZ up = plan.UpDirection.Normalize();
            double paper = plan.Scale * Mm;
            double z = plan.GenLevel.ProjectElevation;
            int numbers = 0, areas = 0, units = 0;

            using (var tx = new Transaction(document, "Evdefen — кладочный план: помещения"))
            {
                tx.Start();
                SwallowWarnings(tx);

                // Уже поставленные марки — препятствие для следующих.
                var openings = new List<double[]>();
                // Model obstacles go to model, doors and windows to openings. The openings list is
                // passed by reference and filled inside RoomTagObstacles.
                var model = RoomTagObstacles(document, plan, right, up, openings);
                // Rectangles of annotations already in the view. Every tag placed below is
                // appended to this list by TagInBlankSpot, so later tags avoid earlier ones.
                var notes = Evdefen.TagManager.Core.Placement.TagFootprint.Annotations(
                        document, plan, EngineSettings(document, plan))
                    .Select(x => x.Value).ToList();

                foreach (Room room in Rooms(document, plan))
                {
                    // Unplaced rooms, or rooms without a point location, are skipped. Their
                    // location point is the anchor for all of the room's tags.
                    if (!(room.Location is LocationPoint point)) continue;
                    XYZ p = point.Point;
                    double px = p.DotProduct(right), py = p.DotProduct(up);
                    if (IsOutdoor(room))
                    {
                        // Outdoor rooms get only an area tag, preferring the coefficient type when
                        // it exists, and searched within 15 paper mm of the room point.
                        RoomTag tag = PlaceRoomTag(document, plan,
                            coefficientType != ElementId.InvalidElementId ? coefficientType : areaType, p, created, room);
                        if (tag == null) continue;
                        areas++;
                        TagInBlankSpot(document, plan, tag, px, py, px, py, 15 * paper, model, notes, openings, right, up,
                                       room, avoidSwings: true);
                        continue;
                    }

                    // Номер — в центр комнаты, со сдвигом на ближайшее чистое место.
                    RoomTag numberTag = PlaceRoomTag(document, plan, numberType, p, created, room);
                    // The number tag's final position is kept in (nx, ny) so the unit tag can be
                    // put relative to it. If no number tag was made, the room point is used.
                    double nx = px, ny = py;
                    if (numberTag != null)
                    {
                        numbers++;
                        TagInBlankSpot(document, plan, numberTag, px, py, px, py, 15 * paper, model, notes, openings, right, up, room, avoidSwings: true);
                        XYZ at = ((LocationPoint)numberTag.Location).Point;
                        nx = at.DotProduct(right); ny = at.DotProduct(up);
                    }

                    // Площадь — в правый нижний угол комнаты.
                    RoomTag areaTag = PlaceRoomTag(document, plan, areaType, p, created, room);
                    if (areaTag != null)
                    {
                        areas++;
                        // Regenerate makes the bounding box reflect the changed tag type before
                        // RoomTagRect reads it.
                        document.Regenerate();
                        double[] spot = RoomTagRect(document, plan, areaTag, right, up);
                        // The rectangle is turned into offsets from the room point, which is where
                        // the tag stands now. The corner anchor then places the tag's right edge
                        // and bottom edge one paper mm inside the room's bounding box.
                        double[] corner = spot != null ? LowerRightCorner(room, plan, new[] { spot[0] - px, spot[1] - py, spot[2] - px, spot[3] - py }, right, up) : null;
                        if (corner != null)
                            TagInBlankSpot(document, plan, areaTag, px, py, corner[0], corner[1], corner[2],
                                           model, notes, openings, right, up, room, avoidSwings: false);
                    }

                    // Полная марка гостиничного номера — над номером помещения.
                    if (unitType != ElementId.InvalidElementId
                        && (room.Name ?? "").IndexOf(UnitRoomName, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        RoomTag unitTag = PlaceRoomTag(document, plan, unitType, p, created, room);
                        if (unitTag != null)
                        {
                            units++;
                            TagInBlankSpot(document, plan, unitTag, px, py, nx, ny + 14 * paper, 35 * paper,
                                           model, notes, openings, right, up, room, avoidSwings: true);
                        }
                    }
                }

                tx.Commit();
            }

            // A one-line summary of counts for the report.
            return $"номеров помещений — {numbers}, площадей — {areas}, марок номеров — {units}";
        }

        /// <summary>Ставит марку помещения в точку и при необходимости меняет её тип.</summary>
        private static RoomTag PlaceRoomTag(Document document, ViewPlan plan, ElementId type, XYZ at,
                                            List<ElementId> created, Room room)
        {
            // The tag is created at the room point's X and Y. The type is changed afterwards only
            // when a valid type was found and differs from the default one.
            RoomTag tag = document.Create.NewRoomTag(new LinkElementId(room.Id), new UV(at.X, at.Y), plan.Id);
            if (tag != null && type != ElementId.InvalidElementId && tag.GetTypeId() != type)
                tag.ChangeTypeId(type);
            // Every created tag id is recorded, so the later repair and check steps know which
            // tags belong to this run.
            if (tag != null) created.Add(tag.Id);
            return tag;
        }

        /// Переносит марку в лучшее свободное место около точки (ox, oy) и запоминает её прямоугольник.
        private static void TagInBlankSpot(Document document, ViewPlan plan, RoomTag tag, double px, double py,
                                           double ox, double oy, double reach, List<double[]> model,
                                           List<double[]> notes, List<double[]> openings,
                                           XYZ right, XYZ up, Room room, bool avoidSwings = true)
        {
            // Regenerate is needed so the tag's bounding box is current before it is measured.
            document.Regenerate();
            double[] rect = RoomTagRect(document, plan, tag, right, up);
            if (rect == null) return;
            // Tag rectangle edges relative to the anchor point (px, py). Adding them to any
            // candidate anchor gives the rectangle the tag would have there.
            double[] offsets = new[] {
                rect[0] - px, rect[1] - py, rect[2] - px, rect[3] - py };
            double[] spot = RoomTagSpot(room, plan, offsets, ox, oy, reach, model, notes,
                                        avoidSwings ? openings : new List<double[]>(), right, up);
            if (spot != null)
            {
                // The tag moves by the difference between the chosen anchor and its current point,
                // measured in plan axes.
                ElementTransformUtils.MoveElement(document, tag.Id,
                    right * (spot[0] - px) + up * (spot[1] - py));
                rect = new[] { spot[0] + offsets[0], spot[1] + offsets[1],
                               spot[0] + offsets[2], spot[1] + offsets[3] };
            }

            // The final rectangle is added to notes even when no better spot was found. That keeps
            // the tag's current place as an obstacle for the tags placed after it.
            notes.Add(rect);
        }

        /// <summary>
        /// Поиск места для марки помещения: кандидаты — узлы сетки с шагом 1 мм бумаги внутри
        /// габарита комнаты в радиусе reach от точки (ox, oy), по удалению. Лучший — с наименьшим
        /// числом пересечений с моделью, затем с наименьшим перекрытием аннотаций, затем с
        /// наименьшим числом проёмов; все углы марки должны лежать в комнате.
        /// Возвращает {u, v, пересечения, перекрытие, проёмы} или null.
        /// </summary>
        private static double[] RoomTagSpot(Room room, ViewPlan plan, double[] offsets, double ox, double oy,
            double reach, IEnumerable<double[]> model, IEnumerable<double[]> notes, IEnumerable<double[]> openings,
            XYZ right, XYZ up)
        {
            // The room's bounding box in plan axes bounds the search. A room with no box in this
            // view yields no spot.
            double[] box = PlanRect(room.get_BoundingBox(plan), right, up);
            if (box == null) return null;
            double paper = plan.Scale * Mm;
            // pad enlarges every overlap test by 0.3 paper mm. proximity lets covered areas within
            // 0.05 square paper mm count as equal.
            double pad = 0.3 * paper;
            double flowStep = paper;
            double z = plan.GenLevel.ProjectElevation;
            double proximity = 0.05 * paper * paper;
            double marginU = offsets[0], marginV = offsets[1];
            double marginU2 = offsets[2], marginV2 = offsets[3];

            // Obstacles are pre-filtered to those touching the room box, so each candidate tests
            // only nearby rectangles.
            var blockers = model.Where(o => Overlaps(box, o, pad)).ToList();
            var comments = notes.Where(o => Overlaps(box, o, pad)).ToList();
            var holes = openings.Where(o => Overlaps(box, o, pad)).ToList();

            var candidates = new List<double[]>();
            // Anchors are chosen so the whole tag rectangle stays within the room box: the left
            // edge a + offsets[0] ≥ box[0], and the right edge a + offsets[2] ≤ box[2]. The same
            // holds for v. The 1e-9 lets the last grid node land exactly on the edge.
            for (double a = box[0] - marginU; a <= box[2] - marginU2 + 1e-9; a += flowStep)
            for (double b = box[1] - marginV; b <= box[3] - marginV2 + 1e-9; b += flowStep)
            {
                // Squared distance from the search origin. Candidates outside reach are dropped,
                // and the rest are tried nearest first.
                double d = (a - ox) * (a - ox) + (b - oy) * (b - oy);
                if (d <= reach * reach) candidates.Add(new[] { a, b, d });
            }

            double[] best = null;
            foreach (double[] c in candidates.OrderBy(q => q[2]))
            {
                var rect = new[] { c[0] + marginU, c[1] + marginV, c[0] + marginU2, c[1] + marginV2 };
                int cleared = blockers.Count(o => Overlaps(rect, o, pad));
                // The comparison is lexicographic: a candidate with more model overlaps than the
                // best is rejected before the more costly coverage and swing counts are computed.
                if (best != null && cleared > best[2]) continue;

                double covered = comments.Sum(o => Covered(rect, o, pad));
                // With equal model overlaps, a candidate covering noticeably more annotation area
                // than the best is rejected.
                if (best != null && cleared == (int)best[2] && covered > best[3] + proximity) continue;

                int swing = holes.Count(o => Overlaps(rect, o, pad));
                // With equal overlaps and coverage within proximity, only fewer swings can win.
                // Equal candidates are rejected, so among ties the nearest one is kept.
                if (best != null && cleared == (int)best[2]
                    && Math.Abs(covered - best[3]) <= proximity && swing >= best[4]) continue;

                var corners = new[] { new[] { rect[0], rect[1] }, new[] { rect[0], rect[3] },
                    new[] { rect[2], rect[1] }, new[] { rect[2], rect[3] } };
                // Corner containment is checked last because IsPointInRoom is the slowest test.
                // Points are raised 1 above the level so they fall inside the room's height.
                if (!corners.All(q => room.IsPointInRoom(
                    right * q[0] + up * q[1] + new XYZ(0, 0, z + 1)))) continue;

                // The distance value is dropped; positions 2 to 4 now hold overlaps, coverage and
                // swings. RelaxRoomTags compares against these.
                best = new[] { c[0], c[1], cleared, covered, swing };

                // Совсем чистое место — дальше искать незачем.
                if (cleared == 0 && covered <= proximity && swing == 0)
                    break;
            }

            return best;
        }

        /// <summary>
        /// Якорь для марки площади: правый нижний угол габарита комнаты с отступом 1 мм бумаги,
        /// в системе смещений марки; третье число — диагональ комнаты как радиус поиска.
        /// </summary>
        private static double[] LowerRightCorner(Room room, ViewPlan plan, double[] offsets, XYZ right, XYZ up)
        {
            // Uses the same offsets convention as RoomTagSpot, so the returned (u, v) is an
            // anchor, not a tag corner.
            double[] box = PlanRect(room.get_BoundingBox(plan), right, up);
            if (box == null) return null;
            double paper = plan.Scale * Mm;
            // For example, with box right = 20, paper = 0.3 and offsets[2] = 1.5, u = 20 − 0.3 −
            // 1.5 = 18.2, which puts the tag's right edge at 19.7.
            double u = box[2] - paper - offsets[2];
            double v = box[1] + paper - offsets[1];
            // The room box diagonal as the reach lets the search cover the entire room from the
            // corner if the corner itself is occupied.
            double reach = Math.Sqrt((box[2] - box[0]) * (box[2] - box[0]) + (box[3] - box[1]) * (box[3] - box[1]));
            return new[] { u, v, reach };
        }

        /// <summary>
        /// Всё, что вид рисует из модели, кроме фоновых категорий и связей, как препятствия для
        /// марок помещений. Элементы длиннее 40 мм бумаги в обе стороны пропускаются.
        /// Двери и окна собираются отдельно, если передан список openings.
        /// </summary>
        private static List<double[]> RoomTagObstacles(
            Document document, ViewPlan plan, XYZ right, XYZ up, List<double[]> openings = null)
        {
            // Elements larger than 40 paper mm in both directions, such as floors or large rooms
            // of model, are skipped. Elements long in only one direction still count as obstacles.
            double longest = 40 * plan.Scale * Mm;
            var obstacles = new List<double[]>();
            foreach (Element element in new FilteredElementCollector(document, plan.Id).WhereElementIsNotElementType())
            {
                // Annotations, links and the background categories are ignored. Annotations are
                // handled separately through the notes list.
                if (element.Category == null || element.Category.CategoryType == CategoryType.Annotation
                    || element is RevitLinkInstance || RoomTagBackground.Contains(element.Category.Id.IntegerValue))
                    continue;

                // The footprint rectangle comes from the shared TagFootprint helper; elements
                // without one are skipped.
                double[] r = Evdefen.TagManager.Core.Placement.TagFootprint.Model(element, plan);
                if (r == null) continue;
                if (r[2] - r[0] > longest && r[3] - r[1] > longest) continue;

                int category = element.Category.Id.IntegerValue;
                // Doors and windows become swing obstacles instead of model obstacles only when
                // the caller asked for them. Without an openings list they are ordinary obstacles.
                if (openings != null && (category == -2000023 || category == -2000014)) // двери и окна
                {
                    openings.Add(r);
                    continue;
                }

                obstacles.Add(r);
            }

            return obstacles;
        }

        /// <summary>Категории, которые марки помещений не считают препятствиями.</summary>
        private static readonly HashSet<int> RoomTagBackground = new HashSet<int>
        {
            -2000160,
            -2000480,
            -2000032,
            -2000038,
            -2000035,
            -2000220,
            -2000240,
            -2000530,
            -2000278,
            -2006000,
            -2000301,
            -2000095,
            -2000066,
            -2001352,
            -2000261,
            -2000500
        };

        /// <summary>Повторная расстановка марок помещений вида, у которых остались наложения.</summary>
        private static string RelaxRoomTags(Document document, ViewPlan plan)
        {
            // Runs after the first round of repairs. Every room tag of the view is re-scored and
            // moved only when a strictly better spot exists.
            XYZ right = plan.RightDirection.Normalize();
            XYZ up = plan.UpDirection.Normalize();
            double paper = plan.Scale * Mm;
            double pad = 0.3 * paper;
            int moved = 0;
            int stillColliding = 0;

            using (var tx = new Transaction(document, "Evdefen — кладочный план: марки помещений"))
            {
                tx.Start();
                SwallowWarnings(tx);
                var openings = new List<double[]>();
                var model = RoomTagObstacles(document, plan, right, up, openings);
                // A list of pairs keyed by tag id. The entry of a moved tag is replaced in place,
                // so tags processed later see its new position.
                var footprints = Evdefen.TagManager.Core.Placement.TagFootprint.Annotations(
                    document, plan, EngineSettings(document, plan));
                foreach (RoomTag tag in new FilteredElementCollector(document)
                             .OfClass(typeof(SpatialElementTag)).OfType<RoomTag>()
                             .Where(x => x.OwnerViewId == plan.Id)
                             .ToList()
                             // Номера — первыми.
                             .OrderBy(x => document.GetElement(x.GetTypeId())?.Name == RoomNumberType ? 0 : 1))
                {
                    // Tags missing from the footprint list, or whose room is gone, are left alone.
                    int own = footprints.FindIndex(x => x.Key == tag.Id);
                    if (own < 0 || tag.Room == null) continue;
                    if (!(tag.Location is LocationPoint point)) continue;

                    double[] mine = footprints[own].Value;
                    var notes = footprints.Where(x => x.Key != tag.Id).Select(x => x.Value).ToList();
                    string typeName = document.GetElement(tag.GetTypeId())?.Name;
                    // Area tags ignore door and window swings, matching how TagRooms placed them.
                    var swings = typeName == RoomAreaType ? new List<double[]>() : openings;
                    int cleared = model.Count(o => Overlaps(mine, o, pad));
                    int swing = swings.Count(o => Overlaps(mine, o, pad));
                    double covered = notes.Sum(o => Covered(mine, o, pad));
                    double proximity = 0.05 * paper * paper;
                    // A tag that is already clear on all three counts is not moved.
                    if (cleared == 0 && covered <= proximity && swing == 0) continue;

                    double px = point.Point.DotProduct(right), py = point.Point.DotProduct(up);
                    double[] offsets = { mine[0] - px, mine[1] - py, mine[2] - px, mine[3] - py };
                    // Площадь — к правому нижнему углу комнаты, остальные — около своей точки.
                    double[] corner = typeName == RoomAreaType ? LowerRightCorner(tag.Room, plan, offsets, right, up) : null;
                    double[] spot = corner != null
                        ? RoomTagSpot(tag.Room, plan, offsets, corner[0], corner[1], corner[2], model, notes, swings, right, up)
                        : RoomTagSpot(tag.Room, plan, offsets, px, py, (typeName == RoomNumberType ? 15 : 25) * paper, model, notes, swings, right, up);
                    // Same lexicographic order as RoomTagSpot: fewer model overlaps, then coverage
                    // lower by more than proximity, then fewer swings with coverage equal. A spot
                    // no better than the current one leaves the tag in place.
                    bool better = spot != null && (spot[2] < cleared || (spot[2] == cleared && (spot[3] < covered - proximity || (Math.Abs(spot[3] - covered) <= proximity && spot[4] < swing))));
                    if (!better)
                    {
                        // Лучшего места нет — марка остаётся, где стояла.
                        if (cleared > 0 || covered > proximity) stillColliding++;
                        continue;
                    }

                    ElementTransformUtils.MoveElement(document, tag.Id, right * (spot[0] - px) + up * (spot[1] - py));
                    // The footprint moves by the same offsets as the tag, keeping the list in step
                    // with the model without regenerating.
                    footprints[own] = new KeyValuePair<ElementId, double[]>(tag.Id,
                        new[] { spot[0] + offsets[0], spot[1] + offsets[1], spot[0] + offsets[2], spot[1] + offsets[3] });
                    moved++;
                    if (spot[2] > 0 || spot[3] > proximity) stillColliding++;
                }
                tx.Commit();
            }

            return $"марок помещений сдвинуто — {moved}"
                   + (stillColliding > 0 ? $" (с наложениями осталось — {stillColliding})" : "");
        }

        /// <summary>
        /// Прямоугольник марки комнаты в плановых координатах. У марки площади он сужается до
        /// ширины текста значения и высоты в 2,2 мм бумаги в каждую сторону от центра.
        /// </summary>
        private static double[] RoomTagRect(Document document, ViewPlan plan, RoomTag tag, XYZ right, XYZ up)
        {
            // For tags of other types, or tags without a room, the full bounding box is returned
            // unchanged.
            double[] full = PlanRect(tag.get_BoundingBox(plan), right, up);
            if (full == null || document.GetElement(tag.GetTypeId())?.Name != RoomAreaType || tag.Room == null)
                return full;

            double paper = plan.Scale * Mm;
            // The displayed area is estimated as the room area times 0.09290304, with one decimal.
            // Only its length in characters matters here.
            string unitNumber = (tag.Room.Area * 0.09290304).ToString("0.0");
            // Half width is 1.9 paper mm per character, but never wider than the real box. For
            // example, "12.5" has 4 characters, giving 7.6 paper mm wide and 3.8 half width. The
            // height is fixed at 2.2 paper mm each side of the box centre.
            double width = Math.Min(full[2] - full[0], 1.9 * unitNumber.Length * paper) * 0.5;
            double height = 2.2 * paper;
            double centerU = (full[0] + full[2]) * 0.5, centerV = (full[1] + full[3]) * 0.5;
            return new[] { centerU - width, centerV - height, centerU + width, centerV + height };
        }

        /// Все марки помещений вида, не только размещённые в этом прогоне.
        private static Dictionary<int, double[]> RoomTagFootprints(Document document, ViewPlan plan)
        {
            // Footprints of all room tags in the view, keyed by integer id. These feed
            // KnownFootprints so the tag engine sees room tags by their narrowed rectangles.
            XYZ right = plan.RightDirection.Normalize();
            XYZ up = plan.UpDirection.Normalize();
            var footprints = new Dictionary<int, double[]>();
            foreach (RoomTag tag in new FilteredElementCollector(document).OfClass(typeof(SpatialElementTag))
                         .OfType<RoomTag>().Where(x => x.OwnerViewId == plan.Id))
            {
                double[] rect = RoomTagRect(document, plan, tag, right, up);
                if (rect != null) footprints[tag.Id.IntegerValue] = rect;
            }

            return footprints;
        }

        /// Площадь пересечения прямоугольника (с запасом pad) с другим.
        private static double Covered(double[] a, double[] o, double pad)
        {
            // pad grows only the first rectangle. The result is the overlapping area, or 0 when
            // the rectangles do not meet on either axis.
            double w = Math.Min(a[2] + pad, o[2]) - Math.Max(a[0] - pad, o[0]);
            double h = Math.Min(a[3] + pad, o[3]) - Math.Max(a[1] - pad, o[1]);
            return w > 0 && h > 0 ? w * h : 0;
        }

        /// <summary>
        /// True when the rectangles overlap after the second one is widened by pad on every side.
        /// Edges exactly touching count only if pad &gt; 0.
        /// </summary>
        private static bool Overlaps(double[] a, double[] o, double pad)
            => a[0] < o[2] + pad && a[2] > o[0] - pad && a[1] < o[3] + pad && a[3] > o[1] - pad;

        /// <summary>Прямоугольник габарита на плоскости плана, без высоты.</summary>
        private static double[] PlanRect(BoundingBoxXYZ box, XYZ right, XYZ up)
        {
            if (box == null) return null;
            // A box may carry a transform. All four base corners are moved to model space and
            // projected, so a rotated box yields the enclosing axis-aligned rectangle in plan
            // axes.
            Transform t = box.Transform ?? Transform.Identity;
            double minU = double.MaxValue, minV = double.MaxValue, maxU = double.MinValue, maxV = double.MinValue;
            foreach (double x in new[] { box.Min.X, box.Max.X })
                foreach (double y in new[] { box.Min.Y, box.Max.Y })
                {
                    XYZ p = t.OfPoint(new XYZ(x, y, box.Min.Z));
                    double u = p.DotProduct(right), v = p.DotProduct(up);
                    minU = Math.Min(minU, u); maxU = Math.Max(maxU, u);
                    minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
                }
            return new[] { minU, minV, maxU, maxV };
        }

        /// <summary>
        /// Марки перемычек: кандидаты — по обе стороны стены, в которой лежит перемычка,
        /// вдоль и поперёк её оси; ориентация марки — по направлению стены.
        /// </summary>
        private static string TagLintels(Document document, ViewPlan plan, List<ElementId> created)
        {
            // Lintels are matched to the walls they sit in. Candidate points are laid out on both
            // faces of that wall, and the engine gets an orientation per lintel from the wall
            // direction.
            double paper = plan.Scale * Mm;
            double z = plan.GenLevel.ProjectElevation;
            XYZ up = plan.UpDirection.Normalize();

            // Only walls visible in the plan with straight location lines can host a lintel tag
            // here.
            var walls = new FilteredElementCollector(document, plan.Id).OfClass(typeof(Wall))
                .Cast<Wall>().Where(w => (w.Location as LocationCurve)?.Curve is Line).ToList();

            var candidates = new Dictionary<int, IReadOnlyList<XYZ>>();
            var orientations = new Dictionary<int, TagOrientation>();
            // A lintel is any structural framing instance whose family name contains the substring
            // "еремыч", compared case-insensitively.
            foreach (FamilyInstance header in new FilteredElementCollector(document, plan.Id)
                         .OfCategory(BuiltInCategory.OST_StructuralFraming).OfClass(typeof(FamilyInstance))
                         .Cast<FamilyInstance>()
                         .Where(x => (x.Symbol?.FamilyName ?? "").IndexOf("еремыч", StringComparison.CurrentCultureIgnoreCase) >= 0))
            {
                BoundingBoxXYZ box = header.get_BoundingBox(plan);
                if (box == null) continue;
                // The lintel's reference point is its location point, else the midpoint of its
                // location curve, else the centre of its view bounding box.
                XYZ mid = header.Location is LocationPoint located ? located.Point
                          : (header.Location as LocationCurve)?.Curve.Evaluate(0.5, true)
                            ?? (box.Min + box.Max) * 0.5;
                // Lintels not lying within a wall, per WallThrough, get no tag.
                Wall wall = WallThrough(walls, mid);
                if (wall == null) continue;

                var line = (Line)((LocationCurve)wall.Location).Curve;
                // Wall direction flattened to plan. across is that direction turned 90° in plan,
                // giving the two sides of the wall.
                XYZ along = new XYZ(line.Direction.X, line.Direction.Y, 0).Normalize();
                XYZ across = new XYZ(-along.Y, along.X, 0);
                // The lintel point projected onto the wall axis, then set to the view level, so
                // candidates are measured from the wall centre line.
                XYZ mid2 = line.Project(new XYZ(mid.X, mid.Y, line.GetEndPoint(0).Z)).XYZPoint;
                XYZ centre = new XYZ(mid2.X, mid2.Y, z);
                // Half the wall thickness in paper mm. For example, a wall 0.656 thick at paper =
                // 0.328 gives half = 1.0, so the first ring sits 2.8 paper mm from the axis.
                double half = wall.Width * 0.5 / paper;

                var list = new List<XYZ>();
                void Add(double s, double t)
                {
                    list.Add(centre + along * (s * paper) + across * (t * paper));
                }

                // First ring: 4 distances beyond the face × 5 shifts along the wall × 2 sides, 40
                // points. The first point, centred 1.8 mm off the face, becomes the engine's
                // preferred point.
                foreach (double t in new[] { 1.8, 2.3, 2.8, 3.5 })
                foreach (double s in new[] { 0.0, 1, -1, 2, -2 })
                foreach (double side in new[] { 1.0, -1.0 })
                    Add(s, side * (half + t));

                // Second ring: 4 more distances, JambReachMm first, with wider shifts along the
                // wall, 40 more points. Only the list order matters to the engine, not the
                // distances' size order.
                foreach (double reach in new[] { JambReachMm, 9.6, 4.5, 5.5 })
                foreach (double s in new[] { 0.0, 2, -2, 3.5, -3.5 })
                foreach (double side in new[] { 1.0, -1.0 })
                    Add(s, side * (half + reach));

                candidates[header.Id.IntegerValue] = list;
                // A tag is vertical when the wall runs closer to the view's up direction (|dot| >
                // 0.7). Otherwise it is horizontal.
                orientations[header.Id.IntegerValue] =
                    Math.Abs(along.DotProduct(up)) > 0.7 ? TagOrientation.Vertical : TagOrientation.Horizontal;
            }

            return Place(document, plan, BuiltInCategory.OST_StructuralFraming,
                StyleTagType(document, BuiltInCategory.OST_StructuralFraming,
                             BuiltInCategory.OST_StructuralFramingTags, LintelTagFamily, LintelTagType),
                leaders: false, candidates, orientations, created, "перемычек");
        }

        /// <summary>
        /// Стена, в пределах которой лежит точка: проекция внутри оси, поперёк — не дальше
        /// половины толщины плюс 50 мм; из подходящих — ближайшая.
        /// </summary>
        private static Wall WallThrough(IEnumerable<Wall> walls, XYZ point)
        {
            // Each wall is tested in turn. The closest qualifying wall wins, and on equal distance
            // the earlier wall is kept because the test uses >= nearest.
            Wall best = null;
            double nearest = double.MaxValue;
            foreach (Wall wall in walls)
            {
                var line = (Line)((LocationCurve)wall.Location).Curve;
                // The point is lowered to the wall line's height, so only plan distance matters.
                IntersectionResult hit = line.Project(new XYZ(point.X, point.Y, line.GetEndPoint(0).Z));
                if (hit == null) continue;

                // The projection must fall within the wall's length, with a tiny tolerance for
                // points at the ends.
                double t = line.ComputeNormalizedParameter(hit.Parameter);
                if (t < -1e-6 || t > 1 + 1e-6) continue;

                double across = new XYZ(point.X - hit.XYZPoint.X, point.Y - hit.XYZPoint.Y, 0).GetLength();
                // The point must be within half the wall thickness plus 0.164 of the axis,
                // measured across the wall.
                if (across > wall.Width * 0.5 + 0.16404199475065617 || across >= nearest) continue;
                best = wall;
                nearest = across;
            }

            return best;
        }

        /// <summary>
        /// Марки дверей (кроме витражей): кандидаты — по обе стороны стены за пределами толщины,
        /// затем около проёма, затем вдоль стены.
        /// </summary>
        private static string TagDoors(Document document, ViewPlan plan, List<ElementId> created)
        {
            // Doors become candidates for the engine. The candidate order encodes preference:
            // beyond the wall faces first, then near the opening, then along the wall.
            double paper = plan.Scale * Mm;
            double z = plan.GenLevel.ProjectElevation;
            var candidates = new Dictionary<int, IReadOnlyList<XYZ>>();
            foreach (FamilyInstance door in new FilteredElementCollector(document, plan.Id)
                         .OfCategory(BuiltInCategory.OST_Doors).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                         .Where(x => (x.Symbol?.FamilyName ?? "").IndexOf("итраж", StringComparison.CurrentCultureIgnoreCase) < 0))
            {
                if (!(door.Location is LocationPoint located)) continue;

                // facing and hand are the door's two plan axes. Candidate offsets are given as
                // (along hand, along facing) in paper mm.
                XYZ facing = new XYZ(door.FacingOrientation.X, door.FacingOrientation.Y, 0).Normalize();
                XYZ hand = new XYZ(door.HandOrientation.X, door.HandOrientation.Y, 0).Normalize();
                XYZ centre = located.Point;
                // For a door in a straight wall, the centre is moved onto the wall axis, so
                // offsets are measured from the wall centre rather than the door's insertion
                // point.
                if (door.Host is Wall wall && (wall.Location as LocationCurve)?.Curve is Line line)
                    centre = line.Project(new XYZ(centre.X, centre.Y, line.GetEndPoint(0).Z)).XYZPoint;
                // Half the host wall thickness in paper mm, 0 for a door without a wall host.
                double half = ((door.Host as Wall)?.Width ?? 0) * 0.5 / paper;

                var list = new List<XYZ>();
                void Add(double a, double t)
                {
                    XYZ p = centre + hand * (a * paper) + facing * (t * paper);
                    list.Add(new XYZ(p.X, p.Y, z));
                }

                // Half thickness plus 2.6 paper mm puts the tag just beyond the wall face. The
                // first point, centred on the facing side, becomes the preferred point.
                double keepClear = half + 0.5 + 2.1;
                foreach (double[] p in new[] { new[] { 0.0, keepClear }, new[] { 0.0, -keepClear },
                                               new[] { 1.0, keepClear }, new[] { -1.0, keepClear },
                                               new[] { 1.0, -keepClear }, new[] { -1.0, -keepClear } })
                    Add(p[0], p[1]);

                // 35 positions around the door itself, within about 3 paper mm of the centre,
                // including the centre itself.
                foreach (double[] p in new[] { new[] { 1.1, 1.6 }, new[] { -1.1, 1.6 }, new[] { 1.1, -1.6 },
                                               new[] { -1.1, -1.6 }, new[] { 0.0, 1.6 }, new[] { 0.0, -1.6 },
                                               new[] { 1.1, 0.0 }, new[] { -1.1, 0.0 }, new[] { 0.0, 0.0 },
                                               new[] { 1.0, 0.0 }, new[] { -1.0, 0.0 }, new[] { 0.0, 1.2 },
                                               new[] { 0.0, -1.2 }, new[] { 2.0, 0.0 }, new[] { -2.0, 0.0 },
                                               new[] { 1.0, 1.2 }, new[] { -1.0, 1.2 }, new[] { 1.0, -1.2 },
                                               new[] { -1.0, -1.2 }, new[] { 0.0, 2.4 }, new[] { 0.0, -2.4 },
                                               new[] { 2.0, 1.2 }, new[] { -2.0, 1.2 }, new[] { 2.0, -1.2 },
                                               new[] { -2.0, -1.2 }, new[] { 1.0, 2.4 }, new[] { -1.0, 2.4 },
                                               new[] { 1.0, -2.4 }, new[] { -1.0, -2.4 }, new[] { 0.0, 3.0 },
                                               new[] { 0.0, -3.0 }, new[] { 1.5, 3.0 }, new[] { -1.5, 3.0 },
                                               new[] { 1.5, -3.0 }, new[] { -1.5, -3.0 } })
                    Add(p[0], p[1]);

                // Last resort: points shifted 2 paper mm along the wall on both faces.
                foreach (double s in new[] { 0.0, 2.0, -2.0 })
                foreach (double side in new[] { 1.0, -1.0 })
                    Add(s, side * (half + 2.6));

                candidates[door.Id.IntegerValue] = list;
            }

            return Place(document, plan, BuiltInCategory.OST_Doors,
                StyleTagType(document, BuiltInCategory.OST_Doors,
                             BuiltInCategory.OST_DoorTags, DoorTagFamily, DoorTagType),
                leaders: false, candidates, null, created, "дверей");
        }

        /// <summary>
        /// Фактически нарисованные тела марок: у марки двери — вписанный круг, у марки
        /// перемычки — полоса рядом с длинной выноской; у остальных — null.
        /// </summary>
        private static Func<IndependentTag, double[], double[]> DrawnBodies(Document document, double paper)
        {
            // Returns a delegate the tag engine calls with a tag and its body rectangle. A
            // non-null result replaces the body the engine would otherwise use.
            return (tag, body) =>
            {
                string type = (document.GetElement(tag.GetTypeId()) as FamilySymbol)?.FamilyName;
                if (type == DoorTagFamily)
                {
                    double x = (body[0] + body[2]) * 0.5, y = (body[1] + body[3]) * 0.5;
                    // Door tags get a square around the body centre. Its half side is half the
                    // smaller body dimension scaled by 1.8/2.1; for example, a 4.2 × 6 body gives
                    // 1.8.
                    double r = Math.Min(body[2] - body[0], body[3] - body[1]) * 0.5 * 1.8 / 2.1;
                    return new[] { x - r, y - r, x + r, y + r };
                }

                if (type != LintelTagFamily) return null;

                // Lintel tags get a replacement only when their body exceeds 8 paper mm across the
                // tag's orientation axis; otherwise the engine's body stands.
                if (tag.TagOrientation == TagOrientation.Horizontal)
                    return body[3] - body[1] > 8 * paper ? new[] { body[0], 0.6 * paper, body[2], 3.2 * paper } : null;
                return body[2] - body[0] > 8 * paper ? new[] { -3.2 * paper, body[1], -0.6 * paper, body[3] } : null;
            };
        }

        /// <summary>
        /// Built anew on every call, so KnownFootprints always reflects the room tags present in
        /// the view at that moment.
        /// </summary>
        private static Evdefen.TagManager.Core.Models.TagEngineCommonSettings EngineSettings(
            Document document, ViewPlan plan) => new Evdefen.TagManager.Core.Models.TagEngineCommonSettings
            {
                ReplaceExistingTags = false,
                SkipEmptyTags = true,
                OptionsCount = 20,
                KnownFootprints = RoomTagFootprints(document, plan),
                BodyExtents = DrawnBodies(document, plan.Scale * Mm)
            };

        /// <summary>
        /// Марки отверстий в стенах (обобщённые модели «отверстие»): кандидаты — по кругу
        /// вокруг центра с шагом 45°, с выноской.
        /// </summary>
        private static string TagOpenings(Document document, ViewPlan plan, List<ElementId> created)
        {
            // Openings are tagged with leaders, using rings of candidates around each opening
            // centre.
            double paper = plan.Scale * Mm;
            double z = plan.GenLevel.ProjectElevation;
            XYZ right = plan.RightDirection.Normalize();
            XYZ up = plan.UpDirection.Normalize();

            var candidates = new Dictionary<int, IReadOnlyList<XYZ>>();
            foreach (FamilyInstance decor in new FilteredElementCollector(document, plan.Id)
                         .OfCategory(BuiltInCategory.OST_GenericModel).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                         .Where(x => x.Host is Wall && (x.Symbol?.FamilyName ?? "").IndexOf("тверст", StringComparison.CurrentCultureIgnoreCase) >= 0))
            {
                BoundingBoxXYZ box = decor.get_BoundingBox(plan);
                if (box == null) continue;
                XYZ mid = (box.Min + box.Max) * 0.5;

                var list = new List<XYZ>();
                // 7 radii × 8 directions, 56 candidates per opening. The first is at 45°, up and
                // to the right, 3.5 paper mm from the centre, which makes it the preferred point.
                foreach (double a in new[] { 3.5, 4.5, 5.5, 6.5, 8.0, 10.0, 12.0 })
                    for (int k = 0; k < 8; k++)
                    {
                        double angle = Math.PI / 4 + k * Math.PI / 4;
                        XYZ p = mid + (right * Math.Cos(angle) + up * Math.Sin(angle)) * (a * paper);
                        list.Add(new XYZ(p.X, p.Y, z));
                    }

                candidates[decor.Id.IntegerValue] = list;
            }

            return Place(document, plan, BuiltInCategory.OST_GenericModel,
                StyleTagType(document, BuiltInCategory.OST_GenericModel,
                             BuiltInCategory.OST_GenericModelTags, OpeningTagFamily, OpeningTagType),
                leaders: true, candidates, null, created, "отверстий");
        }

        /// <summary>Один профиль марок на категорию: тип марки, места-кандидаты и выноска.</summary>
        private static string Place(Document document, ViewPlan plan, BuiltInCategory category,
                                    ElementId tagType, bool leaders,
                                    Dictionary<int, IReadOnlyList<XYZ>> candidates,
                                    Dictionary<int, TagOrientation> orientations,
                                    List<ElementId> created, string what)
        {
            // With no candidates the engine is not called, and the step reports a short "none"
            // line.
            if (candidates.Count == 0) return what + " — нет";

            // One profile covering only this category. Offsets may run from 0 to 300 mm, and
            // leaders, when used, are fixed at 45°.
            var profile = new Evdefen.TagManager.Core.Models.TagProfile
            {
                Name = what, Enabled = true,
                CategoryId = new ElementId(category),
                UseLeaders = leaders,
                MinOffsetMm = 0, MaxOffsetMm = 300,
                MinLeaderAngle = 45, MaxLeaderAngle = 45
            };

            // Without a found tag type no rule is added, and the engine uses its default type; the
            // report line then says so.
            if (tagType != ElementId.InvalidElementId)
                profile.TagTypes.Add(new Evdefen.TagManager.Core.Models.TagTypeRule
                {
                    TagTypeId = tagType, TargetMode = "Отдельные элементы"
                });

            var request = new Evdefen.TagManager.Core.Models.TagEngineRequest
            {
                ViewId = plan.Id,
                CandidateElementIds = candidates.Keys.Select(x => new ElementId(x)).ToList(),
                PreferredPoints = candidates.ToDictionary(x => x.Key, x => x.Value[0]),
                CandidatePositions = candidates,
                Orientations = orientations,
                Profiles = new List<Evdefen.TagManager.Core.Models.TagProfile> { profile },
                Common = EngineSettings(document, plan)
            };

            var result = new Evdefen.TagManager.Core.Placement.TagPlacementEngine().Execute(document, plan, request);
            // Created tag ids are appended to the run's list, which the repair and check steps use
            // afterwards.
            created.AddRange(result.CreatedTagIds);
            return $"{what} — {result.Created}" + (tagType == ElementId.InvalidElementId ? " (тип марки не найден, взят по умолчанию)" : "");
        }

        public PlanPreparationReport Run(UIDocument uiDocument, MasonryPlanOptions options)
        {
            Document document = uiDocument.Document;
            // Options may carry a style; otherwise one is sampled from the project. This must
            // happen before any helper reads _style.
            _style = options.Style ?? MasonryPlanStyle.FromProject(document);
            var report = new PlanPreparationReport();
            // The active view is remembered so it can be restored when no plan was created.
            View returnTo = uiDocument.ActiveView;

            foreach (ElementId id in options.SourceViewIds)
            {
                // Only plan views with a level are processed; anything else in the selection is
                // skipped silently.
                if (!(document.GetElement(id) is ViewPlan source) || source.GenLevel == null) continue;

                try
                {
                    // The view is created and committed in its own transaction before the group
                    // starts. It therefore stays in the document even if a later step throws.
                    ViewPlan plan = CreateView(document, source, options);
                    report.CreatedViews.Add(plan.Id);
                    // The new plan is made active before the group opens, since the active view
                    // cannot be changed while a transaction is open.
                    uiDocument.ActiveView = plan;

                    var steps = new List<string>();
                    var created = new List<ElementId>();

                    // Группа транзакций: все шаги плана сливаются в одну.
                    using (var group = new TransactionGroup(document, "Evdefen — кладочный план " + plan.Name))
                    {
                        group.Start();
                        // Inherited dimensions are removed before anything new is added, so only
                        // the dimensions made here remain.
                        RemoveInheritedDimensions(document, plan);

                        if (options.Dimensions) steps.Add("размеров помещений — " + DimensionRooms(document, plan));
                        if (options.AxisDimensions) steps.Add("осевых размеров — " + DimensionAxes(document, plan));

                        // Door and lintel tags are placed first, so the later tag steps see them
                        // as existing annotations.
                        if (options.DoorTags) steps.Add(TagDoors(document, plan, created));
                        if (options.LintelTags) steps.Add(TagLintels(document, plan, created));

                        // Марки дверей и перемычек в последующую правку не попадают.
                        var mine = new HashSet<ElementId>(created);
                        if (options.OpeningTags) steps.Add(TagOpenings(document, plan, created));
                        if (options.RoomTags) steps.Add(TagRooms(document, plan, created));
                        if (options.Tags) steps.Add(TagWalls(document, plan, created));
                        var other = created.Where(x => !mine.Contains(x)).ToList();
                        // The repair pass is given only the tags created after the snapshot, with
                        // a value of 45 matching the profiles' leader angle.
                        steps.Add(Evdefen.TagManager.Core.Placement.TagRepair.Run(document, plan, other, EngineSettings(document, plan), 45).ToString());
                        if (options.RoomTags)
                        {
                            // When room tags were placed, RelaxRoomTags moves them again and a
                            // second repair pass follows, so other tags adjust to the room tags'
                            // new spots.
                            steps.Add(RelaxRoomTags(document, plan));
                            steps.Add("повторно " + Evdefen.TagManager.Core.Placement.TagRepair.Run(document, plan, other, EngineSettings(document, plan), 45));
                        }

                        // All transactions of this plan merge into one undo step. If an exception
                        // leaves the group without Assimilate, the group is disposed uncommitted.
                        group.Assimilate();
                    }

                    // The final check counts tag/element and tag/tag overlaps for the created
                    // tags. It uses the same room footprints and drawn bodies as placement.
                    Evdefen.TagManager.Core.Revit.TagCheckResult check = new Evdefen.TagManager.Core.Revit.TagCheckEngine().Check(
                        document, plan, 0, created, RoomTagFootprints(document, plan),
                        DrawnBodies(document, plan.Scale * Mm));
                    // The style source line is put first in the plan's report line.
                    if (_style.Samples > 0)
                        steps.Insert(0, $"оформление по {_style.Samples} кладочным планам проекта");

                    steps.Add($"пересечений марка/элемент — {check.TagElementOverlaps}, марка/марка — {check.TagTagOverlaps}");
                    report.Lines.Add(plan.Name + ": " + string.Join("; ", steps));

                    report.Lines.AddRange(check.Details.Select(x => "    " + x));
                }
                catch (Exception ex)
                {
                    report.Lines.Add(source.Name + ": ошибка — " + ex.Message);
                }
            }

            // The previous view is restored only when no plan was created; otherwise the last
            // created plan stays active. Failures to switch are ignored.
            if (report.CreatedViews.Count == 0 && returnTo != null)
            {
                try { uiDocument.ActiveView = returnTo; } catch { }
            }

            return report;
        }

        private static ViewPlan CreateView(Document document, ViewPlan source, MasonryPlanOptions options)
        {
            ViewPlan view;
            using (var tx = new Transaction(document, "Evdefen — кладочный план: вид"))
            {
                tx.Start();
                // Duplicate copies the view without its detailing. The name is the options' prefix
                // plus the level name, made unique.
                var duplicate = (ViewPlan)document.GetElement(source.Duplicate(ViewDuplicateOption.Duplicate));
                duplicate.Name = UniqueName(document, options.Prefix + source.GenLevel.Name);
                // A template is applied only when one is given and valid.
                if (options.TemplateId != null && options.TemplateId != ElementId.InvalidElementId)
                    duplicate.ViewTemplateId = options.TemplateId;
                tx.Commit();
                view = duplicate;
            }

            return view;
        }

        /// <summary>Удаляет размеры, унаследованные видом от исходного плана (кроме высотных отметок).</summary>
        private static void RemoveInheritedDimensions(Document document, ViewPlan plan)
        {
            // ViewDimensions already leaves out one category. Spot dimensions are also kept, so
            // only linear-style dimensions owned by the view are deleted.
            var own = ViewDimensions(document, plan)
                .Where(d => !(d is SpotDimension))
                .Select(d => d.Id).ToList();
            // No transaction is opened when there is nothing to delete.
            if (own.Count == 0) return;

            using (var tx = new Transaction(document, "Evdefen — кладочный план: очистка"))
            {
                tx.Start();
                document.Delete(own);
                tx.Commit();
            }
        }

        private static string UniqueName(Document document, string name)
        {
            // Names are compared case-insensitively against all views. For example, if "Plan" and
            // "plan (2)" exist, the result is "Plan (3)".
            var taken = new HashSet<string>(
                new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
                    .Select(x => x.Name), StringComparer.CurrentCultureIgnoreCase);

            if (!taken.Contains(name)) return name;
            for (int i = 2; ; i++)
            {
                string candidate = name + " (" + i + ")";
                if (!taken.Contains(candidate)) return candidate;
            }
        }

        /// <summary>
        /// Rooms visible in the plan with positive area, which excludes unplaced and unenclosed
        /// rooms, and on the plan's own level.
        /// </summary>
        private static List<Room> Rooms(Document document, ViewPlan plan) => new FilteredElementCollector(document, plan.Id)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .OfType<Room>()
            .Where(r => r.Area > 0 && r.LevelId == plan.GenLevel.Id)
            .ToList();

        /// <summary>Помещения, стены которых не маркируются изнутри.</summary>
        private static readonly string[] SkippedRooms = { "балкон", "лоджи", "гардероб", "терраса" };

        private static bool IsSkipped(Room room)
        {
            string name = room.Name ?? "";
            return SkippedRooms.Any(x => name.IndexOf(x, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        /// <summary>
        /// Размеры помещений: в каждой достаточно большой комнате — горизонтальная цепь у верхней
        /// стены (у двери, если она там есть) и вертикальная у левой; при окнах в стиле — ещё
        /// по окну снизу и справа. Близкие цепи объединяются.
        /// </summary>
        private static int DimensionRooms(Document document, ViewPlan plan)
        {
            // Each room yields a horizontal chain near the top and a vertical chain near the left,
            // plus window chains when the style asks for them. Chain arrays are {position, start,
            // end, primary low, primary high, fallback low, fallback high}, and ChainLines settles
            // and merges them before Along draws them.
            DimensionType type = StyleDimensionType(document, _style.DimensionTypeId, DimensionTypeName);
            var chain = ChainSettings(plan);
            XYZ right = plan.RightDirection.Normalize();
            XYZ up = plan.UpDirection.Normalize();
            double z = plan.GenLevel.ProjectElevation;
            XYZ P(double u, double v) => right * u + up * v + new XYZ(0, 0, z);

            int created = 0;
            using (var tx = new Transaction(document, "Evdefen — кладочный план: размеры"))
            {
                tx.Start();
                SwallowWarnings(tx);

                double paper = plan.Scale * Mm;
                double doorDeep = DoorChainMm * paper;
                var openings = Openings(document, plan, right, up);

                var chains = new List<double[]>();
                var sides = new List<double[]>();
                foreach (Room room in Rooms(document, plan))
                {
                    // Small and outdoor rooms get no chains.
                    if (room.Area < MinimumRoomArea) continue;
                    if (IsOutdoor(room)) continue;

                    BoundingBoxXYZ box = room.get_BoundingBox(plan);
                    if (box == null) continue;
                    // Room box edges in plan axes: l/r along right, b/t along up. Rooms narrower
                    // than FacadeTagOffset in either direction are skipped.
                    double l = Math.Min(box.Min.DotProduct(right), box.Max.DotProduct(right));
                    double r = Math.Max(box.Min.DotProduct(right), box.Max.DotProduct(right));
                    double b = Math.Min(box.Min.DotProduct(up), box.Max.DotProduct(up));
                    double t = Math.Max(box.Min.DotProduct(up), box.Max.DotProduct(up));
                    if (r - l < FacadeTagOffset || t - b < FacadeTagOffset) continue;

                    double uc = (l + r) * 0.5, vc = (b + t) * 0.5;
                    double margin = 0.6561679790026247; // 200 мм
                    // Дверь у верхней стены и дверь у левой.
                    double[] topDoor = openings.FirstOrDefault(o =>
                        o[5] > 0.5 && o[4] < 0.5 && o[0] > l && o[0] < r && o[1] > t - 0.32808398950131235 && o[1] < t + 1.3123359580052494);
                    // The same test turned 90°: a door in a vertical wall near the left edge,
                    // centred between b and t.
                    double[] leftDoor = openings.FirstOrDefault(o =>
                        o[5] > 0.5 && o[4] > 0.5 && o[1] > b && o[1] < t && o[0] < l + 0.32808398950131235 && o[0] > l - 1.3123359580052494);

                    // With a top door the chain goes doorDeep below the door centre, clamped
                    // inside the room. For example, at paper 0.328, doorDeep is 2.03; with b = 0,
                    // t = 10 and the door at v = 10, the chain lands at 7.97. The primary range is
                    // from the centre line to the top margin; the fallback range covers the whole
                    // interior.
                    chains.Add(new[] { topDoor != null ? Clamp(topDoor[1] - doorDeep, b + margin, t - margin) : t - Math.Min(ChainOffset, (t - b) * 0.5), l - ChainOverrun, r + ChainOverrun, vc, t - margin, b + margin, t - margin });
                    // The left chain mirrors the top one: doorDeep right of a left door, or
                    // ChainOffset in from the left edge. Its primary range is the left half of the
                    // room.
                    sides.Add(new[] { leftDoor != null ? Clamp(leftDoor[0] + doorDeep, l + margin, r - margin) : l + Math.Min(ChainOffset, (r - l) * 0.5), b - ChainOverrun, t + ChainOverrun, l + margin, uc, l + margin, r - margin });

                    if (!_style.ChainsWindows) continue;

                    // Окно у нижней стены и окно у правой.
                    double[] bottomWindow = openings.FirstOrDefault(o =>
                        o[5] < 0.5 && o[4] < 0.5 && o[0] > l && o[0] < r && o[1] < b + 0.32808398950131235 && o[1] > b - 1.3123359580052494);
                    double[] rightWindow = openings.FirstOrDefault(o =>
                        o[5] < 0.5 && o[4] > 0.5 && o[1] > b && o[1] < t && o[0] > r - 0.32808398950131235 && o[0] < r + 1.3123359580052494);
                    // Window chains sit doorDeep inside the window, with the primary and fallback
                    // ranges both limited to the window's half of the room.
                    if (bottomWindow != null) chains.Add(new[] { Clamp(bottomWindow[1] + doorDeep, b + margin, t - margin), l - ChainOverrun, r + ChainOverrun, b + margin, vc, b + margin, vc });
                    if (rightWindow != null) sides.Add(new[] { Clamp(rightWindow[0] - doorDeep, l + margin, r - margin), b - ChainOverrun, t + ChainOverrun, uc, r - margin, uc, r - margin });
                }

                // Horizontal chains: x[0] is the v position and x[1]..x[2] the u span, drawn from
                // (start, v) to (end, v).
                foreach (double[] x in ChainLines(chains, openings, paper))
                    created += Along(document, plan, P(x[1], x[0]), P(x[2], x[0]), chain, type);

                // Для вертикальных цепей проёмы берутся в повёрнутых координатах.
                var flipped = openings.Select(o => new[] { o[1], o[0], o[2], o[3], 1 - o[4], o[5] }).ToList();
                foreach (double[] x in ChainLines(sides, flipped, paper))
                    created += Along(document, plan, P(x[0], x[1]), P(x[0], x[2]), chain, type);

                tx.Commit();
            }

            return created;
        }

        private static double Clamp(double value, double low, double high)
            => Math.Max(low, Math.Min(high, value));

        private static Evdefen.Commands.LineDimensions.LineDimensionSettings ChainSettings(ViewPlan plan)
        {
            // Saved line dimension settings are loaded and then overridden for masonry plans.
            // Grids and the extra window and column categories depend on the style.
            Evdefen.Commands.LineDimensions.LineDimensionSettings s = Evdefen.Commands.LineDimensions.LineDimensionSettings.Load();
            s.IncludeWalls = true;
            s.IncludeGrids = _style.ChainsGrids;
            s.IncludeOpenings = true;
            s.SeparateDimensions = false;
            // The proximity is in model-scale millimetres: JambReachMm paper mm times plan scale.
            s.OpeningProximityMillimeters = JambReachMm * plan.Scale;
            s.SkipWallsUpToMillimeters = 30;
            s.SkipFamilyWords.Add("стояк");
            s.FamilySideMode = Evdefen.Commands.LineDimensions.OpeningSideMode.BothSides;
            // The saved family categories are cleared, so only doors, plus windows and columns
            // when enabled, are dimensioned by their edges.
            s.FamilyCategories.Clear();
            s.FamilyCategories[-2000023] = Evdefen.Commands.LineDimensions.FamilyDimensionMode.Edges; // двери
            if (_style.ChainsWindows)
                s.FamilyCategories[-2000014] = Evdefen.Commands.LineDimensions.FamilyDimensionMode.Edges; // окна
            if (_style.ChainsColumns)
            {
                s.FamilyCategories[-2001330] = Evdefen.Commands.LineDimensions.FamilyDimensionMode.Edges; // несущие колонны
                s.FamilyCategories[-2000100] = Evdefen.Commands.LineDimensions.FamilyDimensionMode.Edges; // колонны
            }
            return s;
        }

        /// <summary>Размеры, принадлежащие виду.</summary>
        private static IEnumerable<Dimension> ViewDimensions(Document document, View view)
            => new FilteredElementCollector(document).OfClass(typeof(Dimension)).Cast<Dimension>()
                .Where(d => d.OwnerViewId == view.Id
                    && (d.Category == null || d.Category.Id.IntegerValue != -2000261));

        /// <summary>
        /// Двери и окна в прямых стенах вида: {u, v, полуширина, полуширина, стена вертикальна,
        /// это дверь}.
        /// </summary>
        private static List<double[]> Openings(Document document, ViewPlan plan, XYZ right, XYZ up)
        {
            var openings = new List<double[]>();
            foreach (FamilyInstance instance in new FilteredElementCollector(document, plan.Id)
                         .WherePasses(new ElementMulticategoryFilter(new[]
                         {
                             BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows
                         }))
                         .WhereElementIsNotElementType()
                         .OfType<FamilyInstance>())
            {
                if (!(instance.Location is LocationPoint point)) continue;
                // Only hosted instances with a point location in a straight wall are kept, since
                // the wall direction decides the chain logic.
                if (!(instance.Host is Wall wall) || !(wall.Location is LocationCurve wallCurve) || !(wallCurve.Curve is Line line)) continue;

                Parameter width = instance.Symbol.get_Parameter(
                    (BuiltInParameter)(instance.Category.Id.IntegerValue == -2000014 ? -1001301 : -1001301))
                    ?? instance.LookupParameter("Ширина");
                // Half the width from the type parameter or the "Ширина" instance parameter, when
                // it is a positive double; otherwise half of FacadeTagOffset. Both half-width
                // slots hold the same value.
                double half = ((width != null && width.StorageType == StorageType.Double && width.AsDouble() > 0
                    ? width.AsDouble() : FacadeTagOffset) / 2);

                bool vertical = Math.Abs(line.Direction.DotProduct(up)) > 0.7;
                // Openings in walls running diagonally (neither direction above 0.7) are skipped.
                if (!vertical && Math.Abs(line.Direction.DotProduct(right)) < 0.7) continue;

                openings.Add(new[]
                {
                    point.Point.DotProduct(right), point.Point.DotProduct(up), half, half,
                    vertical ? 1.0 : 0.0,
                    instance.Category.Id.IntegerValue == -2000023 ? 1.0 : 0.0
                });
            }

            return openings;
        }

        /// <summary>
        /// Положение цепи, свободное от проёмов: сначала в основном диапазоне с учётом проёмов
        /// вдоль цепи, затем без них, затем в запасном диапазоне; шаг — 100 мм и границы проёмов.
        /// </summary>
        private static double ClearOfOpenings(double[] line, IEnumerable<double[]> openings, double paper)
        {
            // Stops are positions DoorChainMm paper mm above and below each opening in a
            // horizontal wall that overlaps the chain's span. These are natural places for the
            // chain.
            var stops = openings.Where(o => o[4] < 0.5 && o[0] + o[2] >= line[1] && o[0] - o[2] <= line[2])
                .SelectMany(o => new[] { o[1] - DoorChainMm * paper, o[1] + DoorChainMm * paper })
                .ToList();

            // Three passes: primary range while also keeping clear of parallel openings, then
            // primary range ignoring them, then fallback range ignoring them. The first clear
            // position found wins.
            foreach (int[] pass in new[] { new[] { 1, 3 }, new[] { 0, 3 }, new[] { 0, 5 } })
            {
                bool alongside = pass[0] == 1;
                double v = line[pass[1]], limit = line[pass[1] + 1];
                // The current position is tried first in every pass; it only changes when it is
                // blocked.
                if (IsClear(line, line[0], openings, paper, alongside)) return line[0];

                var points = new List<double>(stops);
                // Extra candidates step by 0.328 to both sides until both ends of the range are
                // passed.
                for (double i = 0.32808398950131235; line[0] - i >= v - 1e-9 || line[0] + i <= limit + 1e-9; i += 0.32808398950131235)
                { points.Add(line[0] - i); points.Add(line[0] + i); }

                // Candidates are tried nearest first, so the chain moves as little as possible.
                // Out-of-range stops are skipped.
                foreach (double candidate in points.OrderBy(x => Math.Abs(x - line[0])))
                {
                    if (candidate < v - 1e-9 || candidate > limit + 1e-9) continue;
                    if (IsClear(line, candidate, openings, paper, alongside)) return candidate;
                }
            }

            // If nothing is clear in any pass, the chain stays where it was.
            return line[0];
        }

        /// <summary>
        /// Положение v свободно, если не пересекает поперечные проёмы в пределах цепи (с запасом
        /// 3 мм бумаги) и, при alongside, не ближе DoorChainMm к продольным.
        /// </summary>
        private static bool IsClear(double[] line, double v, IEnumerable<double[]> openings, double paper,
                                    bool alongside = true)
        {
            double margin = CrossingMarginMm * paper, door = DoorChainMm * paper;
            foreach (double[] o in openings)
            {
                // on: the opening's centre lies within the chain's span.
                bool on = o[0] >= line[1] && o[0] <= line[2];
                // An opening in a vertical wall across the chain blocks positions within its half
                // width plus CrossingMarginMm.
                if (o[4] > 0.5 && on && v >= o[1] - o[2] - margin && v <= o[1] + o[2] + margin) return false;
                // With alongside, an opening in a parallel wall overlapping the span blocks
                // positions closer than DoorChainMm paper mm to its centre line.
                if (alongside && o[4] < 0.5 && o[0] + o[2] >= line[1] && o[0] - o[2] <= line[2] && Math.Abs(v - o[1]) < door)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Цепи, сдвинутые от проёмов и объединённые: близкие и стыкующиеся цепи сливаются в одну,
        /// если для общей цепи находится свободное положение в пределах обеих.
        /// </summary>
        private static List<double[]> ChainLines(IEnumerable<double[]> lines, List<double[]> openings, double paper)
        {
            var result = new List<double[]>();
            // Every chain is first moved clear of openings. Then chains are processed by position
            // and start, so neighbours meet in order.
            foreach (double[] line in lines.Select(l => new[] { ClearOfOpenings(l, openings, paper), l[1], l[2], l[3], l[4], l[5], l[6] })
                                           .OrderBy(x => x[0]).ThenBy(x => x[1]))
            {
                double[] at = null;
                double position = double.NaN;
                // A chain merges into the first existing chain that accepts it; otherwise it
                // starts a new one.
                foreach (double[] x in result)
                {
                    position = MergePosition(x, line, openings, paper);
                    if (!double.IsNaN(position)) { at = x; break; }
                }

                if (at == null)
                {
                    result.Add(line);
                    continue;
                }

                // The kept chain is updated in place: it takes the merge position and the union of
                // the spans. Its primary and fallback ranges shrink to their intersections, so
                // later merges must still fit both rooms.
                at[0] = position;
                at[1] = Math.Min(at[1], line[1]);
                at[2] = Math.Max(at[2], line[2]);
                at[3] = Math.Max(at[3], line[3]);
                at[4] = Math.Min(at[4], line[4]);
                at[5] = Math.Max(at[5], line[5]);
                at[6] = Math.Min(at[6], line[6]);
            }

            return result;
        }

        /// <summary>Положение общей цепи для двух цепей или NaN, если они не сливаются.</summary>
        private static double MergePosition(double[] x, double[] line, List<double[]> openings, double paper)
        {
            // Chains merge only when their positions differ by less than 3 paper mm and their
            // spans overlap or touch within 0.0328.
            if (Math.Abs(x[0] - line[0]) >= 3 * paper
                || line[1] > x[2] + 0.03280839895013123 || line[2] < x[1] - 0.03280839895013123)
                return double.NaN;

            double[] merged = { x[0], Math.Min(x[1], line[1]), Math.Max(x[2], line[2]) };
            // The merged position must lie where both chains' fallback ranges overlap; if that
            // overlap is empty, no merge happens.
            double lo = Math.Max(x[5], line[5]), hi = Math.Min(x[6], line[6]);
            // The existing position is preferred, then the new one, then their midpoint. Each must
            // avoid crossing openings over the merged span; parallel openings are not checked.
            foreach (double candidate in new[] { x[0], line[0], (x[0] + line[0]) * 0.5 })
            {
                if (candidate < lo - 1e-9 || candidate > hi + 1e-9) continue;
                if (IsClear(merged, candidate, openings, paper, false)) return candidate;
            }

            return double.NaN;
        }

        /// <summary>
        /// Раздвигает тексты коротких сегментов цепи: текст, не помещающийся в сегмент, ставится
        /// над или под линией и при необходимости сдвигается вдоль неё, чтобы не накладываться
        /// на соседние тексты.
        /// </summary>
        private static void ArrangeTexts(Dimension dimension, View view)
        {
            // Single-segment dimensions and non-straight dimension lines are left alone.
            if (dimension.Segments.Size < 2 || !(dimension.Curve is Line line)) return;

            double paper = view.Scale * Mm;
            // Text height and text gap come from the dimension type, scaled to model size, with
            // fixed fallbacks when a parameter is missing.
            double height = (dimension.DimensionType?.get_Parameter(
                (BuiltInParameter)(-1006301))?.AsDouble() ?? 0.0082020997375328083) * view.Scale;
            double gap = (dimension.DimensionType?.get_Parameter(
                (BuiltInParameter)(-1006401))?.AsDouble() ?? 0.0009842519685039370) * view.Scale;
            XYZ along = line.Direction.Normalize();
            // across is perpendicular to the dimension line in the view plane. U and V give a
            // point's position along and across the line from its origin.
            XYZ across = view.ViewDirection.CrossProduct(along).Normalize();

            double U(XYZ p) => (p - line.Origin).DotProduct(along);
            double V(XYZ p) => (p - line.Origin).DotProduct(across);
            // Text width is estimated at 1.9 paper mm per character of the value string, at least
            // one character.
            double Width(DimensionSegment s) => Math.Max(1, (s.ValueString ?? "").Length) * 1.9 * paper;
            var segments = dimension.Segments.Cast<DimensionSegment>().ToList();
            // The side texts normally sit on: the average across-offset of texts lying about a gap
            // from their segment. Negative means below (−1); with no such texts, the default is
            // above (+1).
            double up = segments
                .Select(s => V(s.TextPosition) - V(s.Origin))
                .Where(x => Math.Abs(x) < gap + 0.1 * paper)
                .DefaultIfEmpty(gap).Average() < 0 ? -1 : 1;

            double[] Rect(DimensionSegment s, double centreAlong, double side)
            {
                double half = Width(s) / 2;
                // side +1 puts the text on the usual side, −1 on the opposite. The rectangle spans
                // from the gap to the gap plus the text height.
                double o = V(s.Origin), near = o + side * up * gap, far = o + side * up * (gap + height);
                return new[] { centreAlong - half, centreAlong + half, Math.Min(near, far), Math.Max(near, far) };
            }
            // Texts collide when they overlap across the line and come within 0.3 paper mm along
            // it.
            bool Hit(double[] a, double[] b) => a[0] < b[1] + 0.3 * paper && a[1] > b[0] - 0.3 * paper
                                                && a[2] < b[3] && a[3] > b[2];

            var own = new List<double[]>();
            var free = new List<DimensionSegment>();
            foreach (DimensionSegment segment in segments)
            {
                // Текст, помещающийся в свой сегмент, остаётся на месте.
                if ((segment.Value ?? 0) >= Width(segment) + 0.6 * paper)
                    own.Add(Rect(segment, U(segment.Origin), 1));
                else
                    free.Add(segment);
            }

            foreach (DimensionSegment segment in free)
            {
                if (!segment.IsTextPositionAdjustable()) continue;
                double centre = U(segment.Origin);
                double value = (segment.Value ?? 0) * 0.5;
                double reach = Width(segment) * 0.5 + 0.3 * paper;

                // Ten placements in order: centred on the usual then the opposite side, then just
                // past either end of the segment, then three reaches past, each on both sides.
                var textPlacements = new List<double[]>
                {
                    new[] { centre, 1.0 }, new[] { centre, -1.0 },
                    new[] { centre + value + reach, 1.0 }, new[] { centre - value - reach, 1.0 },
                    new[] { centre + value + reach, -1.0 }, new[] { centre - value - reach, -1.0 },
                    new[] { centre + value + 3 * reach, 1.0 }, new[] { centre - value - 3 * reach, 1.0 },
                    new[] { centre + value + 3 * reach, -1.0 }, new[] { centre - value - 3 * reach, -1.0 }
                };

                double[] spot = null, rect = null;
                foreach (double[] q in textPlacements)
                {
                    double[] candidate = Rect(segment, q[0], q[1]);
                    if (own.Any(p => Hit(candidate, p))) continue;
                    spot = q;
                    rect = candidate;
                    break;
                }

                // When every placement collides, the text is put centred on the usual side anyway.
                if (spot == null) { spot = textPlacements[0]; rect = Rect(segment, spot[0], spot[1]); }

                // The target point is on the gap line of the chosen side. For the opposite side it
                // is shifted a further text height outward, so the text stays clear of the line.
                XYZ target = line.Origin + along * spot[0] + across * (V(segment.Origin) + spot[1] * up * gap)
                             + (spot[1] < 0 ? across * (-up * height) : XYZ.Zero);
                // Setting the position may fail for some segments; such failures are ignored and
                // the rectangle is still recorded.
                try { segment.TextPosition = new XYZ(target.X, target.Y, segment.TextPosition.Z); } catch { }
                own.Add(rect);
            }
        }

        /// <summary>
        /// Цепь размеров вдоль отрезка a–b. Длинные одиночные размеры удаляются, тип
        /// заменяется на заданный, тексты раздвигаются; при ошибке подтранзакция откатывается.
        /// </summary>
        private static int Along(Document document, View view, XYZ a, XYZ b,
                                 Evdefen.Commands.LineDimensions.LineDimensionSettings settings,
                                 DimensionType type)
        {
            // The sub-transaction makes this chain all-or-nothing inside the caller's transaction.
            using (var guard = new SubTransaction(document))
            {
                guard.Start();
                try
                {
                    // Ids before the call let the new dimensions be picked out afterwards.
                    var before = new HashSet<int>(ViewDimensions(document, view)
                        .Select(x => x.Id.IntegerValue));
                    int created = Evdefen.Commands.LineDimensions.LineDimensionCommand.CreateAlongLine(document, view, a, b, settings);

                    foreach (Dimension dimension in ViewDimensions(document, view).Where(d => !before.Contains(d.Id.IntegerValue)).ToList())
                    {
                        // A long dimension with no segments is removed, and the count is lowered
                        // to match.
                        if (dimension.Segments.Size == 0 && (dimension.Value ?? 0) > LongSingleDimension)
                        {
                            document.Delete(dimension.Id);
                            created--;
                            continue;
                        }

                        if (type != null && dimension.GetTypeId() != type.Id) dimension.ChangeTypeId(type.Id);
                    }

                    // Regenerate gives the new dimensions valid segments and text positions before
                    // ArrangeTexts reads them.
                    document.Regenerate();
                    foreach (Dimension dimension in ViewDimensions(document, view).Where(d => !before.Contains(d.Id.IntegerValue)).ToList())
                        ArrangeTexts(dimension, view);

                    guard.Commit();
                    // Clamped at zero because deletions may exceed the count CreateAlongLine
                    // reported.
                    return Math.Max(0, created);
                }
                catch
                {
                    // Any exception undoes every dimension made for this chain, and the chain
                    // counts as zero.
                    guard.RollBack();
                    return 0;
                }
            }
        }

        /// <summary>
        /// Нормаль к стене, направленная к востоку (при вертикальной стене — к северу).
        /// </summary>
        private static XYZ FacadeNormal(Line line)
        {
            // The left-hand normal of the wall direction, flipped if needed so X ≥ 0, or Y ≥ 0
            // when X is near zero. Parallel walls drawn in opposite directions thus get the same
            // normal.
            XYZ normal = new XYZ(-line.Direction.Y, line.Direction.X, 0).Normalize();
            return normal.X < -1e-9 || (Math.Abs(normal.X) < 1e-9 && normal.Y < 0)
                ? normal.Negate()
                : normal;
        }

        /// <summary>
        /// Делит стены одного типа и направления на секции: по смещению вдоль нормали, новая
        /// секция — при разрыве больше FacadeStep.
        /// </summary>
        private static IEnumerable<List<Wall>> SplitByOffset(IEnumerable<Wall> walls)
        {
            // Each wall's offset is the dot product of its normal with its line origin, so
            // parallel walls are ordered by how far they lie along that normal.
            var ordered = walls
                .Select(w =>
                {
                    var l = (Line)((LocationCurve)w.Location).Curve;
                    return Tuple.Create(w, FacadeNormal(l).DotProduct(l.Origin));
                })
                .OrderBy(x => x.Item2).ToList();

            var current = new List<Wall>();
            double last = double.NaN;
            foreach (Tuple<Wall, double> item in ordered)
            {
                // For example, with offsets 0, 1 and 5 and FacadeStep 3.28, the sections are {0,
                // 1} and {5}.
                if (current.Count > 0 && item.Item2 - last > FacadeStep)
                {
                    yield return current;
                    current = new List<Wall>();
                }
                current.Add(item.Item1);
                last = item.Item2;
            }

            if (current.Count > 0) yield return current;
        }

        /// <summary>Нормаль к стене, смотрящая внутрь помещения.</summary>
        private static XYZ InsideNormal(Room room, Line segment, double z)
        {
            XYZ middle = segment.Evaluate(0.5, true);
            XYZ left = new XYZ(-segment.Direction.Y, segment.Direction.X, 0).Normalize();
            // The probe is taken 0.984 to the left of the segment midpoint. If it is inside the
            // room, left faces inward; otherwise the other side does. The probe is raised 1 above
            // the level to lie within the room's height.
            XYZ probe = middle + left * 0.984251968503937;

            return room.IsPointInRoom(new XYZ(probe.X, probe.Y, z + 1))
                ? left
                : left.Negate();
        }

        /// <summary>
        /// Места для марки вдоль отрезка стены со стороны side: ближе к середине и к стене — раньше.
        /// </summary>
        private static List<XYZ> PositionsAlong(Line piece, XYZ side, double z, double paper,
                                                Func<XYZ, bool> allowed, double extra = 0)
        {
            var prepared = new List<Tuple<double, XYZ>>();
            // 9 positions along the segment, centre first, × 6 distances from the wall in paper
            // mm, plus the extra model offset.
            foreach (double at in new[] { 0.5, 0.4, 0.6, 0.3, 0.7, 0.2, 0.8, 0.1, 0.9 })
            foreach (double offset in new[] { 5.0, 6.0, 7.0, 8.0, 10.0, 12.0 })
            {
                XYZ p = piece.Evaluate(at, true) + side * (offset * paper + extra);
                p = new XYZ(p.X, p.Y, z);
                if (!allowed(p)) continue;
                // Score: distance from the midpoint plus (offset − 5)/3. For example, at 0.4 and 5
                // mm the score is 0.1, while at 0.5 and 6 mm it is 0.333, so moving along the wall
                // costs less than moving away from it.
                prepared.Add(Tuple.Create(Math.Abs(at - 0.5) + (offset - 5d) / 3, p));
            }

            // Points rejected by allowed are dropped. The rest are sorted best first, which makes
            // the first one the preferred point.
            return prepared.OrderBy(x => x.Item1).Select(x => x.Item2).ToList();
        }

        private static Evdefen.TagManager.Core.Models.TagProfile WallProfile(Document document)
        {
            var profile = new Evdefen.TagManager.Core.Models.TagProfile
            {
                Name = "Кладочный план", Enabled = true,
                CategoryId = new ElementId(BuiltInCategory.OST_Walls),
                UseLeaders = true,
                MinOffsetMm = 0, MaxOffsetMm = 300,
                MinLeaderAngle = 45, MaxLeaderAngle = 45
            };
            // Positions the engine may use relative to each wall.
            profile.AllowedPositions.AddRange(new[] { "Center", "Top", "Bottom", "Left", "Right" });

            ElementId type = StyleTagType(document, BuiltInCategory.OST_Walls,
                             BuiltInCategory.OST_WallTags, WallTagFamily, WallTagType);
            // The style's or named wall tag type is used when found; otherwise types come from the
            // enabled wall profile in the Tag Manager settings.
            if (type != ElementId.InvalidElementId)
            {
                profile.TagTypes.Add(new Evdefen.TagManager.Core.Models.TagTypeRule
                {
                    TagTypeId = type, TargetMode = "Отдельные элементы"
                });
            }
            else
            {
            // Иначе — типы из настроек Менеджера тегов, если они выбраны для стен.
            Evdefen.Commands.TagManager.TagHostProfile host = TagManagerSettings.Load().Profiles
                .FirstOrDefault(x => x.Enabled && x.CategoryId == (int)BuiltInCategory.OST_Walls);
            // Only rules with a positive type id are copied, keeping their target mode.
            foreach (TagTypeRule rule in host?.TagTypes ?? new List<TagTypeRule>())
                if (rule.TagTypeId > 0)
                    profile.TagTypes.Add(new Evdefen.TagManager.Core.Models.TagTypeRule
                    {
                        TagTypeId = new ElementId(rule.TagTypeId), TargetMode = rule.TargetMode
                    });
            }

            return profile;
        }

        /// <summary>
        /// Марки стен: внутри помещений — по числу, зависящему от площади, на самых длинных
        /// стенах каждого типа; стены вне границ помещений — по одной марке на секцию фасада,
        /// снаружи здания.
        /// </summary>
        private static string TagWalls(Document document, ViewPlan plan, List<ElementId> created)
        {
            var candidates = new Dictionary<int, IReadOnlyList<XYZ>>();
            double z = plan.GenLevel.ProjectElevation;
            double paper = plan.Scale * Mm;
            // Room boundaries are read at the finish face, so segments follow the room's finished
            // edges.
            var boundary = new SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
            };

            var boundaryWalls = new HashSet<int>();
            foreach (Room room in Rooms(document, plan))
            {
                var pieces = new List<Tuple<Wall, Line>>();
                foreach (var seam in room.GetBoundarySegments(boundary) ?? new List<IList<BoundarySegment>>())
                foreach (BoundarySegment segment in seam)
                {
                    // Curtain walls and non-wall boundaries are ignored. Straight wall pieces are
                    // recorded first, so that even skipped rooms mark their walls as bounding a
                    // room.
                    if (!(document.GetElement(segment.ElementId) is Wall wall)
                        || wall.WallType.Kind == WallKind.Curtain) continue;
                    if (!(segment.GetCurve() is Line line)) continue;
                    boundaryWalls.Add(wall.Id.IntegerValue);
                    if (line.Length >= MinimumSegment)
                        pieces.Add(Tuple.Create(wall, line));
                }

                // Skipped rooms still contributed to boundaryWalls above, so their walls are not
                // treated as facade walls either.
                if (IsSkipped(room)) continue;

                // Малые помещения — одна-две марки, крупные — одна на 5 м².
                double square = room.Area * 0.09290304;
                int wanted = square < 6 ? 1 : square < 15 ? 2 : Math.Max(3, (int)Math.Round(square / 5));

                int granted = 0;
                // Boundary pieces are grouped by wall type, the type with the greatest total
                // length first. At most one tag per type group is granted.
                foreach (var segment in pieces.GroupBy(x => x.Item1.GetTypeId().IntegerValue)
                                               .OrderByDescending(g => g.Sum(x => x.Item2.Length)))
                {
                    if (granted >= wanted) break;
                    // The longest piece whose wall has no candidates yet is taken. A wall tagged
                    // from one room is not tagged again from a neighbouring room.
                    Tuple<Wall, Line> piece = segment.OrderByDescending(x => x.Item2.Length)
                        .FirstOrDefault(x => !candidates.ContainsKey(x.Item1.Id.IntegerValue));
                    if (piece == null) continue;

                    // Points along the piece on the room side, kept only if they fall inside the
                    // room.
                    IReadOnlyList<XYZ> positions = PositionsAlong(piece.Item2, InsideNormal(room, piece.Item2, z),
                        z, paper, p => room.IsPointInRoom(new XYZ(p.X, p.Y, z + 1)));
                    if (positions.Count == 0) continue;
                    candidates[piece.Item1.Id.IntegerValue] = positions;
                    granted++;
                }
            }

            // Стены вне границ помещений: марка — наружу от центра помещений.
            List<Room> rooms = Rooms(document, plan);
            // Centre of all room location points. Facade tags point away from it; with no rooms it
            // is the origin.
            XYZ center = rooms.Count == 0 ? XYZ.Zero
                : rooms.Select(x => ((LocationPoint)x.Location).Point).Aggregate(XYZ.Zero, (a, b) => a + b) / rooms.Count;

            foreach (var add in new FilteredElementCollector(document, plan.Id)
                                    .OfClass(typeof(Wall)).Cast<Wall>()
                                    .Where(w => w.LevelId == plan.GenLevel.Id
                                        && w.WallType.Kind != WallKind.Curtain
                                        && !boundaryWalls.Contains(w.Id.IntegerValue)
                                        && (w.Location as LocationCurve)?.Curve is Line)
                                    .GroupBy(w => w.GetTypeId().IntegerValue + "|"
                                        + Math.Round(Math.Atan2(FacadeNormal((Line)((LocationCurve)w.Location).Curve).Y,
                                                                FacadeNormal((Line)((LocationCurve)w.Location).Curve).X), 2))
                                    .SelectMany(SplitByOffset))
            {
                // Each section gets one tag, on its longest wall.
                Wall wall = add.OrderByDescending(w => ((LocationCurve)w.Location).Curve.Length).First();
                Line line = (Line)((LocationCurve)wall.Location).Curve;
                if (line.Length < MinimumSegment) continue;

                XYZ mid = line.Evaluate(0.5, true);
                XYZ outward = new XYZ(-line.Direction.Y, line.Direction.X, 0).Normalize();
                // The normal is flipped when it points back toward the room centre, so the tag
                // goes outside the building.
                if (outward.DotProduct(new XYZ(mid.X - center.X, mid.Y - center.Y, 0)) < 0)
                    outward = outward.Negate();

                // No filtering of points, and an extra offset of half the wall thickness plus
                // FacadeTagOffset minus TagOffset, so the points start outside the wall.
                var positions = PositionsAlong(line, outward, z, paper, p => true, wall.Width * 0.5 + FacadeTagOffset - TagOffset);
                if (positions.Count > 0) candidates[wall.Id.IntegerValue] = positions;
            }

            // The engine is not called when there is nothing to tag.
            if (candidates.Count == 0) return "стен для марок не найдено";

            var result = new Evdefen.TagManager.Core.Placement.TagPlacementEngine().Execute(document, plan, new Evdefen.TagManager.Core.Models.TagEngineRequest
            {
                ViewId = plan.Id,
                CandidateElementIds = candidates.Keys.Select(x => new ElementId(x)).ToList(),
                PreferredPoints = candidates.ToDictionary(x => x.Key, x => x.Value[0]),
                CandidatePositions = candidates,
                Profiles = new List<Evdefen.TagManager.Core.Models.TagProfile> { WallProfile(document) },
                Common = EngineSettings(document, plan)
            });

            created.AddRange(result.CreatedTagIds);
            return "марок стен — " + result.Created;
        }

        private static void SwallowWarnings(Transaction tx)
        {
            // Installs a preprocessor on this transaction only; other transactions keep the
            // default failure handling.
            FailureHandlingOptions options = tx.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new WarningSwallower());
            tx.SetFailureHandlingOptions(options);
        }

        private sealed class WarningSwallower : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                // Every warning is deleted so commits do not stop for them. Errors are left as
                // they are, and Continue lets default processing handle them.
                foreach (FailureMessageAccessor failure in accessor.GetFailureMessages())
                    if (failure.GetSeverity() == FailureSeverity.Warning)
                        accessor.DeleteWarning(failure);
                return FailureProcessingResult.Continue;
            }
        }

    }
}
