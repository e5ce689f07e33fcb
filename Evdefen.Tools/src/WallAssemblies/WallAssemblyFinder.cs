/*
 * Groups the walls visible in a Revit view into layered assemblies. Walls whose type carries one
 * of two model-group values act as core anchors, and nearby parallel walls of other types are
 * attached to them as layers. Find turns the straight walls into WallInfo records. For each anchor
 * it filters candidates with IsLayer, cuts the anchor's face into merged cells with BuildSegments,
 * and builds a split plan with PlanSplit. Walls that appear under more than one anchor get a
 * shared-layer note, and every remaining wall becomes a single row. Geometry is in Revit internal
 * feet, and only the display text uses millimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.WallAssemblies;

internal static class WallAssemblyFinder
{
    /// <summary>
    /// Revit lengths are in feet, so each constant below is a millimetre distance divided by 304.8;
    /// for example MaxEnvelope is 1200 mm.
    /// </summary>
    private const double FeetPerMillimeter = 1.0 / 304.8;
    private const double MaxEnvelope = 3.937007874015748;
    /// <summary>
    /// MaxGap is 450 mm, the widest clear space allowed between the faces of an anchor and a layer.
    /// </summary>
    private const double MaxGap = 1.4763779527559056;
    /// <summary>
    /// MinOverlap is 400 mm; it is also the shortest plan length Find accepts for any wall.
    /// </summary>
    private const double MinOverlap = 1.3123359580052494;
    /// <summary>
    /// MinHeightOverlap is 500 mm; it is also the lowest bounding-box height Find accepts.
    /// </summary>
    private const double MinHeightOverlap = 1.6404199475065617;
    /// <summary>
    /// Grid cells narrower or lower than 100 mm are skipped.
    /// </summary>
    private const double MinSegment = 0.32808398950131235;
    /// <summary>
    /// Breakpoints closer than 20 mm are treated as one, and cells within 20 mm of each other count
    /// as touching.
    /// </summary>
    private const double BreakTolerance = 0.06561679790026247;
    /// <summary>
    /// No core piece in a split plan is left shorter than 300 mm.
    /// </summary>
    private const double MinSplitPart = 0.984251968503937;

    public static WallAssemblyResult Find(Document document, View view)
    {
        // Schedules, sheets and templates are rejected before the view-scoped collector runs; the
        // message asks the user to open a plan, section or 3D view.
        if (view is ViewSchedule or ViewSheet || view.IsTemplate)
        {
            throw new InvalidOperationException("Откройте план, разрез или 3D-вид модели.");
        }

        var walls = new FilteredElementCollector(document, view.Id)
            .OfClass(typeof(Wall))
            .WhereElementIsNotElementType()
            .Cast<Wall>()
            .ToList();

        // Core types are gathered from the whole document, not only the view, and are keyed by
        // integer id.
        var coreTypeIds = new HashSet<int>(new FilteredElementCollector(document)
            .OfClass(typeof(WallType))
            .Cast<WallType>()
            .Where(IsCoreType)
            .Select(x => x.Id.IntegerValue));
        // These counts are taken before any filtering, so curved or rejected walls are still
        // included in WallCount and CoreWallCount.
        var result = new WallAssemblyResult
        {
            ViewName = view.Name,
            WallCount = walls.Count,
            CoreTypeCount = coreTypeIds.Count,
            CoreWallCount = walls.Count(w => coreTypeIds.Contains(w.GetTypeId().IntegerValue))
        };

        var info = new List<WallInfo>();
        foreach (var wall in walls)
        {
            // Only straight location lines are analysed; other walls are counted as unsupported
            // but still show up later as singles.
            if (wall.Location is not LocationCurve loc || loc.Curve is not Line line)
            {
                result.UnsupportedCount++;
                continue;
            }

            // Bottom and Top come from the model bounding box, so heights are absolute elevations
            // rather than level offsets.
            var box = wall.get_BoundingBox(null);
            if (box == null)
            {
                result.UnsupportedCount++;
                continue;
            }

            var start = line.GetEndPoint(0);
            var end = line.GetEndPoint(1);
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            // Length is measured in plan only, because Z is ignored.
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (length < MinOverlap || box.Max.Z - box.Min.Z < MinHeightOverlap)
            {
                result.UnsupportedCount++;
                continue;
            }

            // Direction is a unit plan vector. MinX through MaxY are the plan extents of the
            // location line, which IsLayer uses for a cheap rejection.
            info.Add(new WallInfo
            {
                Wall = wall,
                Id = wall.Id.IntegerValue,
                TypeId = wall.GetTypeId().IntegerValue,
                Name = wall.Name,
                Start = start,
                Direction = new XYZ(dx / length, dy / length, 0),
                Length = length,
                Width = wall.Width,
                Bottom = box.Min.Z,
                Top = box.Max.Z,
                MinX = Math.Min(start.X, end.X),
                MaxX = Math.Max(start.X, end.X),
                MinY = Math.Min(start.Y, end.Y),
                MaxY = Math.Max(start.Y, end.Y)
            });
        }

        // Anchors are processed widest first, then longest, which fixes the group numbering. A
        // layer can be claimed by several anchors; the shared-layer pass below detects this.
        foreach (var anchor in info.Where(w => coreTypeIds.Contains(w.TypeId)).OrderByDescending(w => w.Width).ThenByDescending(w => w.Length))
        {
            // Candidates are sorted nearest first because BuildSegments only admits a candidate
            // that touches a member already in the cell, so layers chain outward from the core.
            var candidates = info.Where(candidate =>
                    candidate != anchor &&
                    !coreTypeIds.Contains(candidate.TypeId) &&
                    IsLayer(anchor, candidate))
                .OrderBy(candidate => Math.Abs(SignedOffset(anchor, candidate)))
                .ToList();

            var cells = BuildSegments(anchor, candidates);
            // An anchor whose cells hold nothing but itself produces no rows and no split plan,
            // and it ends up among the singles.
            if (!cells.Any(c => c.Members.Count > 1))
            {
                continue;
            }

            var splitPlan = PlanSplit(anchor, cells);
            result.SplitPlans[anchor.Id] = splitPlan;
            for (var cellIndex = 0; cellIndex < cells.Count; cellIndex++)
            {
                var cell = cells[cellIndex];
                // Each anchor yields one row per merged cell, and Number runs on across anchors.
                // Segment positions are measured from the anchor's start and bottom, so a cell
                // from 0.984 to 1.969 ft reads 300–600.
                result.Groups.Add(new WallAssemblyRow
                {
                    Number = result.Groups.Count + 1,
                    CoreId = anchor.Wall.Id.IntegerValue,
                    Layers = cell.LayerCount.ToString(),
                    Length = $"{Math.Round((cell.End - cell.Start) / FeetPerMillimeter)} мм",
                    Segment =
                        $"длина {Math.Round(cell.Start / FeetPerMillimeter)}–{Math.Round(cell.End / FeetPerMillimeter)}; высота {Math.Round((cell.Bottom - anchor.Bottom) / FeetPerMillimeter)}–{Math.Round((cell.Top - anchor.Bottom) / FeetPerMillimeter)} мм",
                    Level = document.GetElement(anchor.Wall.LevelId)?.Name ?? "—",
                    Names = string.Join(" · ", cell.Members.Select(x => x.Name).Distinct()),
                    TypeSignature = cell.Signature,
                    TypeDescription = cell.Description,
                    Kind = cell.LayerCount > 1 ? "Пирог" : "Без слоёв",
                    CoreThicknessMm = Math.Round(anchor.Width / FeetPerMillimeter, 1),
                    CoreParts = splitPlan.Parts <= 1 ? "—" : $"{splitPlan.Parts}",
                    Ids = cell.Members.Select(x => x.Wall.Id).GroupBy(id => id.IntegerValue)
                        .Select(g => g.First()).ToList()
                });
            }
        }

        // Each wall id is mapped to every group row that lists it.
        var index = result.Groups
            .SelectMany(group => group.Ids.Select(id => new { Group = group, Id = id.IntegerValue }))
            .GroupBy(x => x.Id)
            .ToDictionary(x => x.Key, x => x.Select(v => v.Group).ToList());
        // Every wall in any group, anchors included, is excluded from the singles.
        var used = new HashSet<int>(index.Keys);
        // A wall is shared only when its rows belong to different anchors; repeats across cells of
        // one anchor do not count.
        foreach (var overlap in index.Where(x => x.Value.Select(v => v.CoreId).Distinct().Count() > 1))
        {
            foreach (var group in overlap.Value)
            {
                group.HasSharedLayer = true;
            }
        }

        foreach (var group in result.Groups)
        {
            // The note names each shared wall and gives the sorted numbers of all groups that
            // contain it.
            var shared = group.Ids
                .Select(id => id.IntegerValue)
                .Where(id => index[id].Select(g => g.CoreId).Distinct().Count() > 1)
                .ToList();
            if (shared.Count != 0)
            {
                group.Note = "Общий слой: " +
                string.Join(", ", shared.Select(id =>
                    (document.GetElement(new ElementId(id))?.Name ?? "стена") + " #" + id)) +
                " · группы " + string.Join(", ",
                    shared.SelectMany(id => index[id]).Select(x => x.Number).Distinct().OrderBy(n => n));
            }
        }

        // Singles are numbered after all groups, and they include walls rejected earlier as
        // unsupported.
        foreach (var wall in walls.Where(x => !used.Contains(x.Id.IntegerValue)))
        {
            var curve = (wall.Location as LocationCurve)?.Curve;
            var length = curve == null ? "—" : $"{Math.Round(curve.Length / FeetPerMillimeter)} мм";
            result.Singles.Add(new WallAssemblyRow
            {
                Number = result.Groups.Count + result.Singles.Count + 1,
                Kind = "Отдельная",
                Layers = "1",
                Length = length,
                Level = document.GetElement(wall.LevelId)?.Name ?? "—",
                Names = wall.Name,
                CoreThicknessMm = coreTypeIds.Contains(wall.GetTypeId().IntegerValue)
                    ? Math.Round(wall.Width / FeetPerMillimeter, 1)
                    : null,
                Note = curve is not Line
                    ? "Криволинейная стена"
                    : coreTypeIds.Contains(wall.GetTypeId().IntegerValue)
                        ? "Основа без найденных слоёв"
                        : "Не вошла в пирог",
                Ids = new List<ElementId> { wall.Id }
            });
        }

        return result;
    }

    /// <summary>
    /// The built-in description parameter is read first, then a parameter looked up by name; the
    /// text is trimmed and compared ignoring case.
    /// </summary>
    private static bool IsCoreType(WallType type)
    {
        var group = ParameterText(type.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION));
        if (string.IsNullOrWhiteSpace(group))
        {
            group = ParameterText(type.LookupParameter("Группа модели"));
        }

        return string.Equals(group, "Кладка", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(group, "Монолит", StringComparison.OrdinalIgnoreCase);
    }

    private static string ParameterText(Parameter? parameter)
    {
        // A null parameter gives an empty string, and AsValueString is tried when AsString returns
        // null.
        return (parameter?.AsString() ?? parameter?.AsValueString() ?? "").Trim();
    }

    /// <summary>
    /// Snapshot of one straight wall; its Start and Direction also serve as the local axis whenever
    /// the wall is an anchor.
    /// </summary>
    private sealed class WallInfo
    {
        public Wall Wall = null!;
        public int Id;
        public int TypeId;
        public string Name = "";
        public XYZ Start = null!;
        public XYZ Direction = null!;
        public double Length;
        public double Width;
        public double Bottom;
        public double Top;
        public double MinX;
        public double MaxX;
        public double MinY;
        public double MaxY;
    }

    /// <summary>
    /// Rectangle on an anchor's face. Start and End are distances along the anchor, Bottom and Top
    /// are absolute elevations, and Signature is the orientation-independent sequence of type ids.
    /// </summary>
    private sealed class SegmentCell
    {
        public double Start;
        public double End;
        public double Bottom;
        public double Top;
        public List<WallInfo> Members = null!;
        public int LayerCount;
        public string Signature = "";
        public string Description = "";
    }

    private static List<SegmentCell> BuildSegments(WallInfo anchor, List<WallInfo> candidates)
    {
        // The breakpoints are the anchor's ends and heights plus each candidate's projected ends
        // and heights, clamped to the anchor.
        var horizontal = new List<double> { 0, anchor.Length };
        var vertical = new List<double> { anchor.Bottom, anchor.Top };
        foreach (var candidate in candidates)
        {
            horizontal.Add(Clamp(Project(anchor, candidate.Start), 0, anchor.Length));
            horizontal.Add(Clamp(Project(anchor, End(candidate)), 0, anchor.Length));
            vertical.Add(Clamp(candidate.Bottom, anchor.Bottom, anchor.Top));
            vertical.Add(Clamp(candidate.Top, anchor.Bottom, anchor.Top));
        }

        var xBounds = Breaks(horizontal);
        var yBounds = Breaks(vertical);
        var cells = new List<SegmentCell>();
        // Cells are visited row by row from bottom to top and left to right, so the horizontal
        // merge only needs to compare with the last cell.
        for (var yi = 0; yi < yBounds.Count - 1; yi++)
        {
            for (var xi = 0; xi < xBounds.Count - 1; xi++)
            {
                var x0 = xBounds[xi];
                var x1 = xBounds[xi + 1];
                var y0 = yBounds[yi];
                var y1 = yBounds[yi + 1];
                if (x1 - x0 < MinSegment || y1 - y0 < MinSegment)
                {
                    continue;
                }

                // Membership is decided at the cell centre.
                var x = (x0 + x1) / 2;
                var y = (y0 + y1) / 2;
                var members = new List<WallInfo> { anchor };
                foreach (var candidate in candidates)
                {
                    var start = Project(anchor, candidate.Start);
                    var end = Project(anchor, End(candidate));
                    if (x < Math.Min(start, end) || x > Math.Max(start, end))
                    {
                        continue;
                    }
                    if (y < candidate.Bottom || y > candidate.Top)
                    {
                        continue;
                    }

                    var side = Math.Sign(SignedOffset(anchor, candidate));
                    // A candidate joins only if its gap to the anchor, or to a member on its own
                    // side, is between -40 and 150 mm. For example, with a 200 mm anchor, a 100 mm
                    // layer and a 0.5 ft offset, the gap is 0.5 − 0.492 = 0.008 ft, so it joins.
                    if (!members.Any(member => (member == anchor ||
                                                Math.Sign(SignedOffset(anchor, member)) == side) &&
                                               Gap(member, candidate) >= -0.13123359580052493 &&
                                               Gap(member, candidate) <= 0.4921259842519685))
                    {
                        continue;
                    }
                    members.Add(candidate);
                }

                // Members are sorted by signed offset so they read from one face of the assembly
                // to the other.
                var sortedMembers = members.OrderBy(w => SignedOffset(anchor, w)).ToList();

                var ids = sortedMembers.Select(w => w.TypeId.ToString()).ToArray();
                var names = sortedMembers
                    .Select(w => w.Name + " (" + Math.Round(w.Width / FeetPerMillimeter) + " мм)")
                    .ToArray();

                var signature = string.Join(";", ids);
                var reversedSignature = string.Join(";", ids.Reverse());

                // The ordinally smaller of the two orders is chosen so the same stack gives the
                // same signature from either side; the names are reversed to match.
                if (string.CompareOrdinal(reversedSignature, signature) < 0)
                {
                    Array.Reverse(names);
                }

                var cell = new SegmentCell
                {
                    Start = x0,
                    End = x1,
                    Bottom = y0,
                    Top = y1,
                    Members = members,
                    LayerCount = members.Count,
                    Signature = string.CompareOrdinal(reversedSignature, signature) < 0
                        ? reversedSignature
                        : signature,
                    Description = string.Join(" → ", names)
                };
                // A cell is widened into the previous one when both have the same heights and
                // signature and their edges touch.
                var previous = cells.LastOrDefault();
                if (previous != null &&
                    Math.Abs(previous.Bottom - y0) < BreakTolerance &&
                    Math.Abs(previous.Top - y1) < BreakTolerance &&
                    Math.Abs(previous.End - x0) < BreakTolerance &&
                    previous.Signature == cell.Signature)
                {
                    previous.End = x1;
                    AddMembers(previous, cell);
                }
                else
                {
                    cells.Add(cell);
                }
            }
        }

        // Cells with equal span and signature are stacked when one's top meets the other's bottom,
        // even if other cells lie between them in the list.
        var merged = new List<SegmentCell>();
        foreach (var cell in cells)
        {
            var previous = merged.FirstOrDefault(previous =>
                previous.Signature == cell.Signature &&
                Math.Abs(previous.Start - cell.Start) < BreakTolerance &&
                Math.Abs(previous.End - cell.End) < BreakTolerance &&
                Math.Abs(previous.Top - cell.Bottom) < BreakTolerance);
            if (previous == null)
            {
                merged.Add(cell);
            }
            else
            {
                previous.Top = cell.Top;
                AddMembers(previous, cell);
            }
        }

        return merged;
    }

    private static WallCoreSplitPlan PlanSplit(WallInfo anchor, List<SegmentCell> cells)
    {
        var bounds = new List<double> { 0, anchor.Length };
        foreach (var candidate in cells.SelectMany(c => c.Members).Where(m => m != anchor).GroupBy(m => m.Id).Select(g => g.First()))
        {
            foreach (var point in new[] { Project(anchor, candidate.Start), Project(anchor, End(candidate)) })
            {
                // Layer ends within 20 mm of either anchor end are ignored.
                if (point > BreakTolerance && point < anchor.Length - BreakTolerance)
                {
                    bounds.Add(point);
                }
            }
        }

        bounds = Breaks(bounds);
        // The first and last bounds are reset to exactly 0 and the anchor length.
        bounds[0] = 0;
        bounds[bounds.Count - 1] = anchor.Length;
        // A piece shorter than 300 mm is removed by dropping its right bound, or its left bound
        // when the right one is the anchor end, and the index is then rechecked. For example,
        // bounds 0, 0.5, 5, 10 become 0, 5, 10.
        for (var index = 0; index < bounds.Count - 1 && bounds.Count > 2; index++)
        {
            if (bounds[index + 1] - bounds[index] < MinSplitPart)
            {
                bounds.RemoveAt(index + 1 < bounds.Count - 1 ? index + 1 : index);
                index--;
            }
        }

        var plan = new WallCoreSplitPlan { CoreId = anchor.Id, Bounds = bounds };
        // For each piece, every multi-layer description is mapped to the area it covers within
        // that piece, as overlap length × cell height in square feet.
        for (var index = 0; index < bounds.Count - 1; index++)
        {
            var composition = new Dictionary<string, double>();
            foreach (var cell in cells.Where(c => c.LayerCount > 1))
            {
                var overlap = Math.Min(cell.End, bounds[index + 1]) - Math.Max(cell.Start, bounds[index]);
                if (overlap <= 0.000001)
                {
                    continue;
                }

                var weight = overlap * (cell.Top - cell.Bottom);
                composition[cell.Description] = (composition.TryGetValue(cell.Description, out var old) ? old : 0) + weight;
            }
            plan.Compositions.Add(composition);
        }

        return plan;
    }

    /// <summary>
    /// Members are unioned by wall id so no wall is listed twice.
    /// </summary>
    private static void AddMembers(SegmentCell target, SegmentCell source)
    {
        var ids = new HashSet<int>(target.Members.Select(x => x.Id));
        foreach (var member in source.Members)
        {
            if (ids.Add(member.Id))
            {
                target.Members.Add(member);
            }
        }
    }

    /// <summary>
    /// Values are sorted and any value within 20 mm of the last kept one is dropped. For example,
    /// 0, 0.05, 0.1 becomes 0, 0.1, because each value is compared with the kept 0.
    /// </summary>
    private static List<double> Breaks(IEnumerable<double> values)
    {
        var result = new List<double>();
        foreach (var value in values.OrderBy(x => x))
        {
            if (result.Count == 0 || value - result[result.Count - 1] > BreakTolerance)
            {
                result.Add(value);
            }
        }

        return result;
    }

    private static double Clamp(double value, double low, double high)
    {
        return Math.Max(low, Math.Min(high, value));
    }

    private static XYZ End(WallInfo wall)
    {
        // The end point is rebuilt in plan and keeps the Z of Start.
        return wall.Start + wall.Direction.Multiply(wall.Length);
    }

    private static double Project(WallInfo anchor, XYZ point)
    {
        // Gives the distance along the anchor's axis from its start; it is negative before the
        // start and greater than Length past the end.
        return ((point.X - anchor.Start.X) * anchor.Direction.X) +
               ((point.Y - anchor.Start.Y) * anchor.Direction.Y);
    }

    private static double SignedOffset(WallInfo anchor, WallInfo candidate)
    {
        // Gives the perpendicular distance of the candidate's start from the anchor's line,
        // positive to the left of Direction. One point is enough because IsLayer has already
        // required the walls to be parallel.
        return ((candidate.Start.X - anchor.Start.X) * -anchor.Direction.Y) +
               ((candidate.Start.Y - anchor.Start.Y) * anchor.Direction.X);
    }

    private static double Gap(WallInfo first, WallInfo second)
    {
        // Gives the clear space between faces, treating each location line as the wall's centre; a
        // negative value means the walls overlap.
        return Math.Abs(SignedOffset(first, second)) - (first.Width + second.Width) / 2;
    }

    private static bool IsLayer(WallInfo anchor, WallInfo candidate)
    {
        // The anchor's plan extents are widened by 1200 mm for a quick rejection of distant walls.
        if (candidate.MinX > anchor.MaxX + MaxEnvelope ||
            candidate.MaxX < anchor.MinX - MaxEnvelope ||
            candidate.MinY > anchor.MaxY + MaxEnvelope ||
            candidate.MaxY < anchor.MinY - MaxEnvelope)
        {
            return false;
        }

        var dot = (anchor.Direction.X * candidate.Direction.X) + (anchor.Direction.Y * candidate.Direction.Y);
        // A |dot| of at least 0.999 allows about 2.6° of misalignment, and walls drawn in either
        // direction are accepted.
        if (Math.Abs(dot) < 0.999)
        {
            return false;
        }

        var heightOverlap = Math.Min(anchor.Top, candidate.Top) - Math.Max(anchor.Bottom, candidate.Bottom);
        // The walls must overlap vertically by at least 500 mm or 40% of the shorter height,
        // whichever is larger. For example, a 1 m wall needs 500 mm, since 40% of it is only 400
        // mm.
        if (heightOverlap < Math.Max(MinHeightOverlap, Math.Min(anchor.Top - anchor.Bottom, candidate.Top - candidate.Bottom) * 0.40))
        {
            return false;
        }

        var projectionStart = Project(anchor, candidate.Start);
        var projectionEnd = Project(anchor, End(candidate));
        // The overlap is clipped to the anchor's extent and must be at least 400 mm or 35% of the
        // shorter length, whichever is larger.
        var overlap = Math.Min(anchor.Length, Math.Max(projectionStart, projectionEnd)) -
                      Math.Max(0, Math.Min(projectionStart, projectionEnd));
        if (overlap < Math.Max(MinOverlap, Math.Min(anchor.Length, candidate.Length) * 0.35))
        {
            return false;
        }

        var offset = Math.Abs(SignedOffset(anchor, candidate));
        var gap = Gap(anchor, candidate);
        // The centreline offset must be at most 1200 mm, and the face gap must be between -40 and
        // 450 mm.
        return offset <= MaxEnvelope && gap <= MaxGap && gap >= -0.13123359580052493;
    }
}
