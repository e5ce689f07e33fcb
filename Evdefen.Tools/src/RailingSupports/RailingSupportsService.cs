/*
 * Rearranges the support family instances that depend on Revit railings so they sit at positions
 * computed from a spacing template. It works only with the supports a railing already has, by
 * retyping, deleting, moving and rotating them. For each railing, Apply hands off to ApplyOne.
 * There the railing path becomes a Chain measured in feet of arc length, the existing supports
 * become Slots with offsets from that path, and the Slots are grouped into LineInfo support lines.
 * Plan then produces target positions, which AssignPlanToLines binds to those lines. When a line
 * has fewer supports than planned, the railing is reset to its type, RestoreEarlier puts back the
 * supports before a selected anchor, and planning runs again. Each line is then retyped, trimmed
 * and moved, with heights interpolated from the layout before any move; counts and warnings go
 * into a SupportsResult, and the Debug callback, when set, receives progress text.
 */
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Evdefen.Commands.RailingSupports;

// Расстановка опор на ограждении.
internal static class RailingSupportsService
{
    /// <summary>
    /// Feet per millimetre, since Revit stores lengths in feet: multiply a millimetre value by Mm
    /// to get feet, and divide a foot value by Mm to get millimetres; 500 mm becomes about 1.64 ft.
    /// </summary>
    private const double Mm = 1.0 / 304.8;

    /// <summary>
    /// Optional diagnostic sink; every call goes through ?.Invoke, so leaving it null simply
    /// switches the messages off.
    /// </summary>
    internal static System.Action<string> Debug;

    /// <summary>
    /// The railing path as one continuous run of curves, measured by arc length from the start of
    /// the first curve; every position along it is in feet.
    /// </summary>
    private sealed class Chain
    {
        public double Length;
        public readonly System.Collections.Generic.List<Curve> Curves =
            new System.Collections.Generic.List<Curve>();
        public readonly System.Collections.Generic.List<double> Start =
            new System.Collections.Generic.List<double>();

        /// <summary>
        /// Curves keep path order, and each curve's start offset is recorded before its length is
        /// added: for curves of 3 ft and 2 ft, Start is [0, 3] and Length is 5.
        /// </summary>
        public Chain(System.Collections.Generic.IEnumerable<Curve> curves)
        {
            foreach (var curve in curves)
            {
                Curves.Add(curve);
                Start.Add(Length);
                Length += curve.Length;
            }
        }

        /// <summary>
        /// Maps a 3D point to an arc-length position. The point is projected onto every curve and
        /// the curve with the smallest projection distance wins; its normalized parameter times its
        /// length is added to its start offset. Returns 0 when no curve yields a projection.
        /// </summary>
        public double Along(XYZ point)
        {
            var best = double.MaxValue;
            var along = 0.0;
            for (var i = 0; i < Curves.Count; i++)
            {
                var result = Curves[i].Project(point);
                if (result == null || result.Distance >= best)
                    continue;

                best = result.Distance;
                along = Start[i] + Curves[i].ComputeNormalizedParameter(result.Parameter) * Curves[i].Length;
            }
            return along;
        }

        /// <summary>
        /// Horizontal unit tangent at normalized parameter t of the given curve. Z is dropped so
        /// that sloped runs still give a plan direction, and a vertical or zero derivative falls
        /// back to the X axis.
        /// </summary>
        private XYZ Tangent(int index, double t)
        {
            var v = Curves[index].ComputeDerivatives(t, true).BasisX;
            var h = new XYZ(v.X, v.Y, 0);
            return h.GetLength() < 1e-9 ? XYZ.BasisX : h.Normalize();
        }

        // Точка и единичная касательная на расстоянии s по дуге от начала контура.
        public void Frame(double s, out XYZ point, out XYZ tangent)
        {
            // Positions outside the path are clamped to its ends, so a negative s yields the start
            // point.
            s = System.Math.Max(0, System.Math.Min(Length, s));

            // Exactly at a junction (within 1e-6 ft) the tangent is the bisector of the incoming
            // and outgoing directions, so a corner support faces between both runs. If the two
            // directions cancel out, the outgoing one is used.
            for (var i = 1; i < Curves.Count; i++)
            {
                if (System.Math.Abs(s - Start[i]) <= 1e-6)
                {
                    var a = Tangent(i - 1, 1.0);
                    var b = Tangent(i, 0.0);
                    var sum = a + b;

                    point = Curves[i].Evaluate(0.0, true);
                    tangent = sum.GetLength() < 1e-6 ? b : sum.Normalize();
                    return;
                }
            }

            // Otherwise the first curve whose end reaches s holds the point. With Start [0, 3] and
            // lengths 3 and 2, s = 4 picks curve 1 at fraction (4 - 3) / 2 = 0.5.
            var index = Curves.Count - 1;
            for (var i = 0; i < Curves.Count; i++)
            {
                if (s <= Start[i] + Curves[i].Length + 1e-9)
                {
                    index = i;
                    break;
                }
            }

            var curve = Curves[index];
            // A zero-length curve is evaluated at its start, which avoids dividing by zero.
            var fraction = curve.Length < 1e-9
                ? 0.0
                : System.Math.Max(0, System.Math.Min(1.0, (s - Start[index]) / curve.Length));

            point = curve.Evaluate(fraction, true);
            tangent = Tangent(index, fraction);
        }

        // Положения углов контура, где направление перил меняется больше чем на два градуса.
        public System.Collections.Generic.List<double> Corners()
        {
            var corners = new System.Collections.Generic.List<double>();
            for (var i = 1; i < Curves.Count; i++)
            {
                var a = Tangent(i - 1, 1.0);
                var b = Tangent(i, 0.0);
                // Compares each curve's end tangent with the next curve's start tangent. The dot
                // product is clamped so that rounding just above 1 can't make Acos return NaN, and
                // PI / 90 is the two-degree threshold.
                var angle = System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, a.DotProduct(b))));
                if (angle > System.Math.PI / 90)
                    corners.Add(Start[i]);
            }
            return corners;
        }
    }

    /// <summary>
    /// One target position produced by Plan; Line stays 0 until AssignPlanToLines sets it.
    /// </summary>
    internal sealed class Planned
    {
        public string Key;
        public double Along;  // по ограждению, футы
        public int Line;      // линия опор плана
    }

    /// <summary>
    /// An existing support measured against the path. Along is its projected arc length, Lateral
    /// its signed horizontal offset to the left of the path direction, and Vertical its height
    /// above the path point; Location and Angle are its current point and heading. MoveTo and
    /// RestoreEarlier update Location and Angle after each edit, so later deltas start from the
    /// right place.
    /// </summary>
    private sealed class Slot
    {
        public ElementId Id;
        public string Key;
        public int Line;
        public double Along;
        public double Lateral;
        public double Vertical;
        public int Cluster;        // Lateral с шагом в десять миллиметров
        public double Angle;       // направление касательной, радианы
        public XYZ Location;
    }

    // Прямая, по которой идет одна линия опор.
    private sealed class LineInfo
    {
        public int Index;
        public double Lateral;   // смещение от оси ограждения, футы
        public double V0;        // высота в начале контура, футы
        public double Slope;     // уклон по длине ограждения
        public string Label;     // подпись для сообщений
    }

    /// <summary>
    /// Per-type summary from Fit, which AssignLines uses to decide which types share a support
    /// line.
    /// </summary>
    private sealed class TypeFit
    {
        public string Key;
        public System.Collections.Generic.List<Slot> Slots;
        public double Lateral;
        public double V0;
        public double Slope;
    }

    /// <summary>
    /// Keeps only the selected ids whose element is a railing, in selection order.
    /// </summary>
    public static System.Collections.Generic.List<ElementId> SelectedRailings(
        Document document,
        System.Collections.Generic.ICollection<ElementId> selection)
    {
        return selection
            .Where(id => document.GetElement(id) is Railing)
            .ToList();
    }

    /// <summary>
    /// A railing's supports are its dependent family instances in the Specialty Equipment category;
    /// other dependent instances are not included.
    /// </summary>
    public static System.Collections.Generic.List<FamilyInstance> Supports(Document document, Railing railing)
    {
        return railing.GetDependentElements(new ElementClassFilter(typeof(FamilyInstance)))
            .Select(id => document.GetElement(id) as FamilyInstance)
            .Where(f => f?.Category != null && f.Category.Id.IntegerValue == (int)BuiltInCategory.OST_SpecialityEquipment)
            .ToList();
    }

    /// <summary>
    /// Type key made of the family name, a colon and a space, then the type name. Type lists, slots
    /// and plans all compare types through this string.
    /// </summary>
    private static string KeyOf(FamilySymbol symbol) => symbol.Family?.Name + ": " + symbol.Name;

    /// <summary>
    /// Types whose family name or type name starts with the ВЛЖ_ prefix, in any letter case, are
    /// excluded from the type lists, from slots and from Find's fallback search.
    /// </summary>
    private static bool IsHidden(FamilySymbol symbol) =>
        (symbol.Family?.Name ?? "").StartsWith("ВЛЖ_", System.StringComparison.OrdinalIgnoreCase)
        || (symbol.Name ?? "").StartsWith("ВЛЖ_", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every non-hidden Specialty Equipment type in the project, keyed by KeyOf; when two types
    /// share a key, the last one collected is kept.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, FamilySymbol> ProjectTypes(Document document)
    {
        var result = new System.Collections.Generic.Dictionary<string, FamilySymbol>();
        foreach (var type in new FilteredElementCollector(document).OfClass(typeof(FamilySymbol))
                     .OfCategory(BuiltInCategory.OST_SpecialityEquipment).Cast<FamilySymbol>())
        {
            if (!IsHidden(type))
                result[KeyOf(type)] = type;
        }
        return result;
    }

    /// <summary>
    /// Offers every project type as a choice not taken from a railing (InRailing false), sorted by
    /// type name ignoring case in the current culture.
    /// </summary>
    public static System.Collections.Generic.List<SupportGroupInfo> AllTypes(Document document) =>
        ProjectTypes(document)
            .Select(p => new SupportGroupInfo { Key = p.Key, Label = p.Key, Short = p.Value.Name, InRailing = false })
            .OrderBy(g => g.Short, System.StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    // Плановые положения опор по длине ограждения.
    private static System.Collections.Generic.List<Planned> Plan(
        Chain chain, RailingSupportsSettings settings,
        System.Collections.Generic.ICollection<string> available,
        bool anchorMode, double? previousAlong, out string problem)
    {
        problem = null;
        var result = new System.Collections.Generic.List<Planned>();

        // first and last are the start and end offsets converted to feet, with negative offsets
        // treated as zero; last is measured back from the path end.
        var total = chain.Length;
        var first = System.Math.Max(0, settings.StartMm) * Mm;
        var last = total - System.Math.Max(0, settings.EndMm) * Mm;

        // Only template rows whose type exists in the project and whose step is at least 10 mm
        // take part.
        var rows = settings.Rows
            .Where(r => r.Key != null && available.Contains(r.Key) && r.StepMm >= 10)
            .ToList();

        // In anchor mode no start support is planned, because the supports before the anchor are
        // kept as they stand.
        var setStart = !anchorMode && settings.StartKey != null && available.Contains(settings.StartKey);
        var setEnd = settings.EndKey != null && available.Contains(settings.EndKey);

        // Example: a 150 mm railing with 100 mm offsets at each end gives first 100 mm and last 50
        // mm, so nothing is planned and the problem text is returned.
        if (last < first - 1e-9)
        {
            problem = "Ограждение короче суммы отступов.";
            return result;
        }

        if (setStart)
            result.Add(new Planned { Key = settings.StartKey, Along = first });
        if (setEnd)
            result.Add(new Planned { Key = settings.EndKey, Along = last });

        // With a start support, the regular sequence begins one first-row step after it.
        var from = setStart ? first + (rows.Count > 0 ? rows[0].StepMm * Mm : 0) : first;

        if (rows.Count > 0)
        {
            // The 10 mm margin keeps a regular support from landing on the end support's position.
            var limit = setEnd ? last - 10 * Mm : last;

            // In anchor mode the sequence continues one first-row step after the last kept
            // template support. When no such support was kept, it starts at the start offset.
            var at = anchorMode
                ? (previousAlong.HasValue ? previousAlong.Value + rows[0].StepMm * Mm : first)
                : from;
            from = at;
            // Row i modulo the row count supplies the gap before support i. With rows A at 300 mm
            // and B at 600 mm starting from 0, this gives A at 0, B at 600, A at 900 and B at
            // 1500; the counter cap bounds the loop. Example: one 500 mm row, a 3000 mm path, 100
            // mm offsets and start and end types give start 100, end 2900 and regular supports at
            // 600, 1100, 1600, 2100 and 2600, because 3100 passes the 2890 limit.
            for (var i = 0; i < 100000; i++)
            {
                var row = rows[i % rows.Count];
                if (i > 0)
                    at += row.StepMm * Mm;

                if (at > limit + 1e-9)
                    break;

                result.Add(new Planned { Key = row.Key, Along = at });
            }
        }

        if (settings.CornerKey != null && available.Contains(settings.CornerKey))
        {
            // A corner support is added at each path corner. In anchor mode this happens only from
            // the first regular position on, so corners among the kept supports are skipped.
            foreach (var corner in chain.Corners())
            {
                if (!anchorMode || corner >= from - 1e-6)
                    result.Add(new Planned { Key = settings.CornerKey, Along = corner });
            }
        }

        if (result.Count == 0)
            problem = "В шаблоне нет опор, тип которых есть в проекте.";

        // Sorted by position. OrderBy is stable, so equal positions keep the order start, end,
        // regular, corner.
        return result.OrderBy(p => p.Along).ToList();
    }

    public static System.Collections.Generic.List<SupportGroupInfo> ListGroups(
        Document document, System.Collections.Generic.IEnumerable<ElementId> railingIds)
    {
        // Counts the non-hidden supports of each type across all the given railings; ids that
        // aren't railings are skipped.
        var found = new System.Collections.Generic.Dictionary<string, SupportGroupInfo>();

        foreach (var id in railingIds)
        {
            if (!(document.GetElement(id) is Railing railing))
                continue;

            foreach (var support in Supports(document, railing))
            {
                if (support.Symbol == null || IsHidden(support.Symbol))
                    continue;

                var key = KeyOf(support.Symbol);
                if (!found.TryGetValue(key, out var group))
                    found[key] = group = new SupportGroupInfo { Key = key, Label = key, Short = support.Symbol.Name };

                group.Count++;
            }
        }

        return found.Values.OrderBy(g => g.Short, System.StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // Опоры ограждения с их положением относительно траектории.
    private static System.Collections.Generic.List<Slot> BuildSlots(
        Document document, Railing railing, Chain chain)
    {
        var slots = new System.Collections.Generic.List<Slot>();

        foreach (var support in Supports(document, railing))
        {
            if (IsHidden(support.Symbol))
                continue;

            // Only point-placed supports can be measured; others produce no slot.
            var point = support.Location as LocationPoint;
            if (point == null)
                continue;

            var location = point.Point;
            // The support is projected onto the path, and the frame there gives the path point and
            // direction that both offsets are measured from.
            var along = chain.Along(location);
            chain.Frame(along, out var p, out var tangent);

            // Z cross tangent points horizontally to the left of the travel direction: travelling
            // along +X gives +Y. A positive Lateral therefore means left of the path.
            var normal = XYZ.BasisZ.CrossProduct(tangent);
            var delta = location - p;

            var slot = new Slot
            {
                Id = support.Id,
                Key = KeyOf(support.Symbol),
                Along = along,
                Location = location,
                Lateral = delta.DotProduct(normal),
                Vertical = delta.Z,
                Angle = System.Math.Atan2(tangent.Y, tangent.X),
            };
            // Lateral rounded to 10 mm steps: 0.1 ft is 30.48 mm, which gives cluster 3.
            slot.Cluster = (int)System.Math.Round(slot.Lateral / Mm / 10.0);
            slots.Add(slot);
        }

        return slots;
    }

    // Медианное смещение и линейная аппроксимация высоты опор одного типа.
    private static TypeFit Fit(string key, System.Collections.Generic.List<Slot> slots)
    {
        var fit = new TypeFit { Key = key, Slots = slots };
        var sorted = slots.Select(s => s.Lateral).OrderBy(v => v).ToList();
        // The middle value after sorting, and the upper of the two middles for an even count, so a
        // few stray offsets don't shift it.
        fit.Lateral = sorted[sorted.Count / 2];

        var meanA = slots.Average(s => s.Along);
        var meanV = slots.Average(s => s.Vertical);
        // Least-squares line of Vertical against Along. Slots at 0 ft and 10 ft with heights 3 ft
        // and 4 ft give meanA 5, meanV 3.5, denom 50 and numerator 5, so Slope is 0.1 and V0 is
        // 3.0. A single slot, or all slots at one position, gives slope 0 and V0 equal to the mean
        // height.
        var denom = slots.Sum(s => (s.Along - meanA) * (s.Along - meanA));
        if (slots.Count >= 2 && denom > 1e-9)
        {
            fit.Slope = slots.Sum(s => (s.Along - meanA) * (s.Vertical - meanV)) / denom;
            fit.V0 = meanV - fit.Slope * meanA;
        }
        else
        {
            fit.V0 = meanV;
        }
        return fit;
    }

    private static System.Collections.Generic.List<LineInfo> AssignLines(System.Collections.Generic.List<Slot> slots)
    {
        var lines = new System.Collections.Generic.List<LineInfo>();

        foreach (var fit in slots.GroupBy(s => s.Key).Select(g => Fit(g.Key, g.ToList()))
                     .OrderByDescending(f => f.V0))
        {
            var line = lines.FirstOrDefault(l =>
                System.Math.Abs(l.Lateral - fit.Lateral) < 15 * Mm
                && System.Math.Abs(l.V0 - fit.V0) < 40 * Mm
                && System.Math.Abs(l.Slope - fit.Slope) < 0.03);

            if (line == null)
            {
                line = new LineInfo { Index = lines.Count, Lateral = fit.Lateral, V0 = fit.V0, Slope = fit.Slope };
                line.Label = "перила на высоте " + System.Math.Round(fit.V0 / Mm) + " мм";
                lines.Add(line);
            }

            foreach (var slot in fit.Slots)
                slot.Line = line.Index;
        }

        return lines;
    }

    // Высота по интерполяции между соседними опорами той же линии.
    private static double VerticalAt(System.Collections.Generic.List<Slot> reference, Slot slot, double along)
    {
        // Uses the reference slots on the same line, sorted by position; with fewer than two, the
        // slot keeps its own height.
        var chain = reference.Where(s => s.Line == slot.Line).OrderBy(s => s.Along).ToList();
        if (chain.Count < 2)
            return slot.Vertical;

        var a = chain[0];
        var b = chain[chain.Count - 1];
        // Finds the pair of slots around the target position; before the first slot or after the
        // last one, the end pair is extrapolated. Example: slots at 1 ft with height 3.0 and at 3
        // ft with height 3.4 give 3.2 at 2 ft and 3.6 at 4 ft.
        for (var j = 0; j < chain.Count - 1; j++)
        {
            if (along >= chain[j].Along && along <= chain[j + 1].Along)
            {
                a = chain[j];
                b = chain[j + 1];
                break;
            }
        }

        if (along < chain[0].Along)
        {
            a = chain[0];
            b = chain[1];
        }
        else if (along > chain[chain.Count - 1].Along)
        {
            a = chain[chain.Count - 2];
            b = chain[chain.Count - 1];
        }

        // Two slots at the same position can't define a slope, so the slot's own height is used.
        var d = b.Along - a.Along;
        if (d < 1e-6)
            return slot.Vertical;

        return a.Vertical + (b.Vertical - a.Vertical) * (along - a.Along) / d;
    }

    /// <summary>
    /// Turns a selection into the railings to process: selected railings first in selection order,
    /// then any railing that owns a selected Specialty Equipment instance. anchors maps each such
    /// railing to the selected supports it owns and is passed on to Apply.
    /// </summary>
    public static System.Collections.Generic.List<ElementId> ResolveSelection(
        Document document,
        System.Collections.Generic.ICollection<ElementId> selection,
        out System.Collections.Generic.Dictionary<ElementId, System.Collections.Generic.HashSet<ElementId>> anchors)
    {
        anchors = new System.Collections.Generic.Dictionary<ElementId, System.Collections.Generic.HashSet<ElementId>>();
        var railings = new System.Collections.Generic.List<ElementId>();

        // Сначала ограждения.
        foreach (var id in selection)
        {
            if (document.GetElement(id) is Railing)
                railings.Add(id);
        }

        var picked = new System.Collections.Generic.HashSet<ElementId>();
        foreach (var id in selection)
        {
            var element = document.GetElement(id);
            if (element is FamilyInstance instance
                && instance.Category != null
                && instance.Category.Id.IntegerValue == (int)BuiltInCategory.OST_SpecialityEquipment)
            {
                picked.Add(id);
            }
        }

        if (picked.Count > 0)
        {
            // Every railing in the document is scanned, but only when some supports were selected,
            // since ownership is found through each railing's dependent elements.
            foreach (var railing in new FilteredElementCollector(document)
                         .OfClass(typeof(Railing)).Cast<Railing>())
            {
                var owned = new System.Collections.Generic.HashSet<ElementId>(
                    Supports(document, railing).Select(f => f.Id).Where(picked.Contains));

                if (owned.Count == 0)
                    continue;

                anchors[railing.Id] = owned;
                if (!railings.Contains(railing.Id))
                    railings.Add(railing.Id);
            }
        }

        return railings;
    }

    /// <summary>
    /// Processes each railing id in turn. anchors must not be null; a railing without an entry gets
    /// a null anchor set, which ApplyOne treats as having no anchor.
    /// </summary>
    public static SupportsResult Apply(
        Document document,
        System.Collections.Generic.IEnumerable<ElementId> railingIds,
        System.Collections.Generic.Dictionary<ElementId, System.Collections.Generic.HashSet<ElementId>> anchors,
        RailingSupportsSettings settings)
    {
        var result = new SupportsResult();
        var types = ProjectTypes(document);

        foreach (var railingId in railingIds)
        {
            if (!(document.GetElement(railingId) is Railing railing))
                continue;

            result.Railings++;
            anchors.TryGetValue(railingId, out var anchorIds);
            ApplyOne(document, railing, settings, types, anchorIds, result);
        }

        return result;
    }

    // ---------------------------------------------------------------- one railing

    private static void ApplyOne(
        Document document,
        Railing railing,
        RailingSupportsSettings settings,
        System.Collections.Generic.Dictionary<string, FamilySymbol> types,
        System.Collections.Generic.HashSet<ElementId> anchorIds,
        SupportsResult result)
    {
        // Handles one railing end to end. After a reset, the path, slots and lines are rebuilt
        // from the document.
        var chain = new Chain(railing.GetPath());
        if (chain.Curves.Count == 0 || chain.Length < 1e-6)
        {
            result.Warnings.Add("У ограждения нет траектории.");
            return;
        }

        var all = BuildSlots(document, railing, chain);
        if (all.Count == 0)
        {
            result.Warnings.Add("У ограждения нет опор: сначала включите их в типе поручня.");
            return;
        }

        var lines = AssignLines(all);

        // The anchor is this railing's selected support nearest the path start; selected supports
        // that didn't become slots are ignored.
        Slot anchor = null;
        if (anchorIds != null)
        {
            var sorted = all.Where(s => anchorIds.Contains(s.Id)).OrderBy(s => s.Along).ToList();
            anchor = sorted.FirstOrDefault();
        }
        var anchorMode = anchor != null;

        System.Collections.Generic.List<Slot> earlier = new System.Collections.Generic.List<Slot>();
        double? previousAlong = null;
        System.Collections.Generic.List<Slot> rest;

        if (anchorMode)
        {
            // Supports before the anchor stay out of planning. The last of them whose type appears
            // in the template rows sets where the regular sequence continues.
            earlier = all.Where(s => s != anchor && s.Along < anchor.Along - 1e-6).ToList();
            var templateKeys = new System.Collections.Generic.HashSet<string>(
                settings.Rows.Where(r => r.Key != null).Select(r => r.Key));
            var usable = earlier.Where(s => templateKeys.Contains(s.Key)).ToList();
            if (usable.Count > 0)
                previousAlong = usable.Max(s => s.Along);
        }

        // rest holds the supports that can be reused for the plan, the anchor included; boundary
        // marks where reuse starts, or has no effect when there is no anchor.
        rest = all.Where(s => !earlier.Contains(s)).ToList();
        var boundary = anchorMode ? anchor.Along : double.NegativeInfinity;

        var plan = Plan(chain, settings, types.Keys.ToList(), anchorMode, previousAlong,
            out var problem);

        // An empty plan carries the problem text set by Plan.
        if (plan.Count == 0)
        {
            result.Warnings.Add(problem);
            return;
        }

        if (problem != null)
            result.Warnings.Add(problem);

        // Stops without edits when a planned type can't be matched to one of several lines; the
        // warning is added there.
        if (!AssignPlanToLines(plan, all, lines, types, result))
            return;

        Debug?.Invoke("старт: опор " + all.Count + ", линий " + lines.Count
            + " (" + string.Join("; ", lines.Select(l => l.Index + ":" + l.Label + " x"
                + all.Count(a => a.Line == l.Index))) + "); план " + plan.Count + " ("
            + string.Join("; ", plan.GroupBy(p => p.Line + "/" + p.Key)
                .Select(g => g.Key + " x" + g.Count())) + ")");

        var resetDone = false;

        // Опор не хватает — сбрасываем ограждение к типу и планируем заново.
        if (ShortLines(plan, rest, lines).Count > 0 && railing.CanReset)
        {
            // Resets the railing to its type, then calls Regenerate so that the path and supports
            // read next reflect the reset.
            railing.Reset();
            document.Regenerate();

            chain = new Chain(railing.GetPath());
            var q = BuildSlots(document, railing, chain);
            var t = AssignLines(q);

            // Supports before the anchor are put back on the positions and types they had before
            // the reset, and the fresh supports used for this are kept out of reuse.
            var restored = new System.Collections.Generic.HashSet<Slot>(
                RestoreEarlier(document, railing, chain, earlier, q, types, result));

            var returned = new System.Collections.Generic.List<Slot>();
            if (anchorMode)
            {
                // In anchor mode, every other fresh support before the anchor position is deleted
                // so the kept section matches its earlier state; a failed delete is skipped
                // silently.
                foreach (var slot in q.Where(s => !restored.Contains(s) && s.Along < boundary - 1e-6).ToList())
                {
                    try
                    {
                        Unpin(document, slot.Id);
                        document.Delete(slot.Id);
                        returned.Add(slot);
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }

            all = q;
            lines = t;
            // Deleted supports stay in all but leave rest, so the shortage check counts only the
            // supports still available from the anchor on.
            rest = q.Where(s => !restored.Contains(s) && !returned.Contains(s)).ToList();

            // Planning runs again on the rebuilt chain.
            plan = Plan(chain, settings, types.Keys.ToList(), anchorMode, previousAlong,
                out problem);
            if (plan.Count == 0)
            {
                result.Warnings.Add(problem);
                return;
            }

            if (!AssignPlanToLines(plan, all, lines, types, result))
                return;

            resetDone = true;
            result.ResetRailings++;

            Debug?.Invoke("после сброса: опор " + all.Count + " в линиях ("
                + string.Join("; ", lines.Select(l => l.Index + ":" + l.Label + " x" + all.Count(a => a.Line == l.Index)))
                + "), по типам: " + string.Join("; ", all.GroupBy(a => a.Key).Select(g => g.Key + " x" + g.Count())));
        }

        // Линия, у которой слотов меньше, чем ей надо.
        var shortLines = ShortLines(plan, rest, lines);
        // A line that is still short is reported with the railing id and whether a reset ran, and
        // the railing gets no further edits.
        if (shortLines.Count > 0)
        {
            foreach (var shortage in shortLines)
            {
                shortage.RailingId = railing.Id.IntegerValue;
                shortage.AfterReset = resetDone;
            }
            result.Shortages.AddRange(shortLines);
            return;
        }

        // Each type is bound to the line of its first existing support, and planned types that no
        // support has yet take their plan line. FreshSlots reads this map, and retyping updates
        // it.
        var typeLine = all.GroupBy(sl => sl.Key).ToDictionary(g => g.Key, g => g.First().Line);
        foreach (var planned in plan)
        {
            if (!typeLine.ContainsKey(planned.Key))
                typeLine[planned.Key] = planned.Line;
        }

        // Lines are handled one at a time in index order, and each pass re-reads supports from the
        // document because retyping and deleting change types and ids.
        foreach (var lineIndex in plan.Select(p => p.Line).Distinct().OrderBy(i => i))
        {
            var need = plan.Where(p => p.Line == lineIndex).OrderBy(p => p.Along).ToList();

            var needCount = need.GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.Count());

            // fresh re-reads this line's supports from the boundary on, so supports before the
            // anchor are not retyped, deleted or moved in this loop.
            System.Func<System.Collections.Generic.List<Slot>> fresh = () => FreshSlots(document, railing, chain, typeLine, lines)
                .Where(sl => sl.Line == lineIndex && sl.Along >= boundary - 1e-6).ToList();

            // Сначала типы: меняем тип лишних опор на недостающие.
            for (var guard = 0; guard < 500; guard++)
            {
                var slots = fresh();
                var haveCount = slots.GroupBy(sl => sl.Key).ToDictionary(g => g.Key, g => g.Count());

                // Picks the first planned type with fewer supports than planned. Example: with A
                // x3 and B x2 planned and A x5 present, B is picked and the surplus A nearest the
                // first B position is retyped to B. The next pass sees A x4 and B x1 and repeats
                // once more.
                var deficit = needCount.Keys.FirstOrDefault(
                    k => (haveCount.TryGetValue(k, out var have) ? have : 0) < needCount[k]);
                if (deficit == null)
                    break;

                // wanted is the first planned position of the missing type, so the retyped support
                // needs the shortest move.
                var wanted = need.First(p => p.Key == deficit).Along;

                // Donors are first the supports of planned types that have a surplus, then
                // supports of types this line doesn't plan at all.
                var free = slots.Where(
                    sl => needCount.ContainsKey(sl.Key) && haveCount[sl.Key] > needCount[sl.Key]).ToList();

                if (free.Count == 0)
                    free = slots.Where(sl => !needCount.ContainsKey(sl.Key)).ToList();

                if (free.Count == 0)
                {
                    result.Warnings.Add("Не хватило опор для типа «" + types[deficit].Name + "».");
                    break;
                }

                var best = free.OrderBy(sl => System.Math.Abs(sl.Along - wanted)).First();

                Unpin(document, best.Id);
                // A failed retype stops type matching for this line; Retype has already recorded
                // the warning.
                if (!Retype(document, railing, best, types[deficit], result))
                    break;

                typeLine[deficit] = lineIndex;
                // Regenerate so that the changed type is visible to the next fresh read.
                document.Regenerate();
            }

            // Затем удаляем лишние опоры каждого типа.
            foreach (var group in fresh().Where(sl => needCount.ContainsKey(sl.Key)).GroupBy(sl => sl.Key))
            {
                // Keeps the needed count of each planned type, taken in path order, and deletes
                // the rest. Supports of types not planned on this line are not deleted here.
                foreach (var slot in group.OrderBy(sl => sl.Along).Skip(needCount[group.Key]))
                {
                    try
                    {
                        Unpin(document, slot.Id);
                        document.Delete(slot.Id);
                        result.Deleted++;
                    }
                    catch (System.Exception)
                    {
                        result.Warnings.Add("Не все лишние опоры удалось удалить.");
                    }
                }
            }

            // Regenerate after the deletions, before the final layout is read.
            document.Regenerate();

            var finals = FreshSlots(document, railing, chain, typeLine, lines);
            var mine = finals.Where(sl => sl.Line == lineIndex && sl.Along >= boundary - 1e-6).ToList();
            var earlierSlots = finals.Where(sl => sl.Line == lineIndex && sl.Along < boundary - 1e-6).ToList();
            // reference copies the final positions and heights into separate objects. Height
            // interpolation therefore keeps using the layout before any move, even though MoveTo
            // updates the moved slots.
            var reference = finals.Select(sl => new Slot
            {
                Along = sl.Along,
                Vertical = sl.Vertical,
                Cluster = sl.Cluster,
                Key = sl.Key,
                Line = sl.Line,
            }).ToList();

            Debug?.Invoke("линия " + lineIndex + ": после типов и удаления слотов " + mine.Count + ", целей " + need.Count);

            // Опоры каждого типа по порядку ставятся на плановые места того же типа.
            var bothSides = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Slot, Planned>>();
            // Pairing goes by order within each type: the i-th support of a type in path order
            // goes to the i-th planned position of that type. Planned positions left without a
            // support only raise a warning.
            foreach (var byType in need.GroupBy(p => p.Key))
            {
                var slots = mine.Where(sl => sl.Key == byType.Key).OrderBy(sl => sl.Along).ToList();
                var planned = byType.OrderBy(p => p.Along).ToList();

                {
                    for (var i = 0; i < System.Math.Min(slots.Count, planned.Count); i++)
                    {
                        bothSides.Add(new System.Collections.Generic.KeyValuePair<Slot, Planned>(slots[i], planned[i]));
                    }
                    if (slots.Count < planned.Count)
                    {
                        result.Warnings.Add("Не хватило опор типа «" + types[byType.Key].Name + "»: нужно "
                            + planned.Count + ", есть " + slots.Count + ".");
                    }
                }
            }

            // Every support on the line is unpinned first, so pins don't block the moves.
            foreach (var slot in mine)
                Unpin(document, slot.Id);

            var assigned = new System.Collections.Generic.HashSet<Slot>(bothSides.Select(pr => pr.Key));
            // untouched are the supports of this line that won't move: unpaired ones from the
            // boundary on, plus those before it.
            var untouched = mine.Where(sl => !assigned.Contains(sl)).Concat(earlierSlots).ToList();

            // Сначала переносятся опоры, чьё место не занято опорой того же типа.
            var tryLater = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Slot, Planned>>(bothSides);
            while (tryLater.Count > 0)
            {
                // A pair is ready only when no other paired support of the same type, and no
                // unmoved one, sits within 5 mm of its target. Since MoveTo updates Along, a
                // blocked target frees up once the support occupying it has moved away.
                var ready = tryLater.Where(kvp =>
                    !assigned.Any(o => o != kvp.Key && o.Key == kvp.Value.Key
                        && System.Math.Abs(o.Along - kvp.Value.Along) < 5 * Mm)
                    && !untouched.Any(o => o.Key == kvp.Value.Key
                        && System.Math.Abs(o.Along - kvp.Value.Along) < 5 * Mm)).ToList();

                // When every remaining pair is blocked, for example two supports of one type
                // swapping places, the first pair is moved anyway. Each pass removes at least one
                // pair, so the loop ends.
                if (ready.Count == 0)
                    ready.Add(tryLater[0]);

                foreach (var pair in ready)
                {
                    tryLater.Remove(pair);

                    var slot = pair.Key;
                    try
                    {
                        // MoveTo returns false when the support can't be found, and then it isn't
                        // counted as moved.
                        if (!MoveTo(document, railing, chain, slot, pair.Value.Along,
                                VerticalAt(reference, slot, pair.Value.Along)))
                            continue;

                        result.Moved++;
                    }
                    catch (System.Exception exception)
                    {
                        // Only the first line of the exception message goes into the warning.
                        result.Warnings.Add("Опора " + slot.Id.IntegerValue + " не переставлена: "
                            + exception.Message.Split('\n')[0]);
                    }
                }
            }
        }
    }

    // Опоры ограждения заново; линия берется по типу, а для новых типов — ближайшая.
    private static System.Collections.Generic.List<Slot> FreshSlots(
        Document document, Railing railing, Chain chain,
        System.Collections.Generic.Dictionary<string, int> typeLine,
        System.Collections.Generic.List<LineInfo> lines)
    {
        var fresh = BuildSlots(document, railing, chain);
        foreach (var slot in fresh)
        {
            // Types with a known line keep it. Any other support goes to the line with the
            // smallest sum of lateral difference and height difference from that line's fitted
            // height at the support's position; with no lines at all, it gets -1.
            if (typeLine.TryGetValue(slot.Key, out var known))
            {
                slot.Line = known;
                continue;
            }

            var best = -1;
            var bestGap = double.MaxValue;
            foreach (var line in lines)
            {
                var gap = System.Math.Abs(slot.Lateral - line.Lateral)
                    + System.Math.Abs(slot.Vertical - (line.V0 + line.Slope * slot.Along));
                if (gap < bestGap)
                {
                    best = line.Index;
                    bestGap = gap;
                }
            }
            slot.Line = best;
        }
        return fresh;
    }

    // Возвращает опоры до выбранной на прежние места после сброса.
    private static System.Collections.Generic.List<Slot> RestoreEarlier(
        Document document, Railing railing, Chain chain,
        System.Collections.Generic.List<Slot> earlier, System.Collections.Generic.List<Slot> fresh,
        System.Collections.Generic.Dictionary<string, FamilySymbol> types, SupportsResult result)
    {
        // Returns the fresh supports it used, so ApplyOne can keep them out of reuse.
        var used = new System.Collections.Generic.List<Slot>();
        if (earlier.Count == 0)
            return used;

        var pairs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Slot, Slot>>();
        var leftover = new System.Collections.Generic.List<Slot>();

        // The first pass matches each old support, per type in path order, to the nearest unused
        // fresh support of the same type. Old supports left unmatched are retried in the second
        // pass against the nearest unused fresh support with the same line index, whatever its
        // type.
        foreach (var byType in earlier.GroupBy(s => s.Key))
        {
            foreach (var old in byType.OrderBy(s => s.Along))
            {
                var match = fresh.Where(s => s.Key == byType.Key && !used.Contains(s))
                    .OrderBy(s => System.Math.Abs(s.Along - old.Along)).FirstOrDefault();
                if (match == null)
                {
                    leftover.Add(old);
                    continue;
                }
                pairs.Add(new System.Collections.Generic.KeyValuePair<Slot, Slot>(old, match));
                used.Add(match);
            }
        }

        foreach (var old in leftover.OrderBy(s => s.Along))
        {
            var match = fresh.Where(s => !used.Contains(s) && s.Line == old.Line)
                .OrderBy(s => System.Math.Abs(s.Along - old.Along)).FirstOrDefault();
            if (match == null)
            {
                result.Warnings.Add("Не все опоры до выбранной удалось вернуть на место.");
                continue;
            }
            pairs.Add(new System.Collections.Generic.KeyValuePair<Slot, Slot>(old, match));
            used.Add(match);
        }

        // Each matched support is unpinned and, when the types differ and the old type still
        // exists, retyped to the old type. It is then moved by the difference of the two locations
        // and turned about a vertical axis through the old location, which after the move is the
        // support's point.
        foreach (var pair in pairs)
        {
            var old = pair.Key;
            var match = pair.Value;

            Unpin(document, match.Id);

            if (match.Key != old.Key && types.TryGetValue(old.Key, out var symbol))
                Retype(document, railing, match, symbol, result);

            var dv = old.Location - match.Location;
            if (dv.GetLength() > 1e-7)
                ElementTransformUtils.MoveElement(document, match.Id, dv);

            // The turn is wrapped into -PI..PI so it takes the short way: an old heading of 3.0
            // and a new one of -3.0 give 6.0, which wraps to about -0.28 rad.
            var rotation = old.Angle - match.Angle;
            while (rotation > System.Math.PI) rotation -= 2 * System.Math.PI;
            while (rotation < -System.Math.PI) rotation += 2 * System.Math.PI;
            if (System.Math.Abs(rotation) > 1e-6)
                ElementTransformUtils.RotateElement(
                    document, match.Id, Line.CreateBound(old.Location, old.Location + XYZ.BasisZ), rotation);

            // The slot now records the old point and heading.
            match.Location = old.Location;
            match.Angle = old.Angle;
        }

        return used;
    }

    private static bool AssignPlanToLines(
        System.Collections.Generic.List<Planned> plan,
        System.Collections.Generic.List<Slot> slots,
        System.Collections.Generic.List<LineInfo> lines,
        System.Collections.Generic.Dictionary<string, FamilySymbol> types,
        SupportsResult result)
    {
        var typeLine = slots.GroupBy(s => s.Key).ToDictionary(g => g.Key, g => g.First().Line);

        var unknown = plan.Select(p => p.Key).Distinct().Where(k => !typeLine.ContainsKey(k) && lines.Count > 1).ToList();
        if (unknown.Count > 0)
        {
            result.Warnings.Add("У ограждения несколько линий опор ("
                + string.Join("; ", lines.Select(l => l.Label))
                + "), и типа «" + string.Join("», «", unknown.Select(k => types[k].Name))
                + "» среди них нет: непонятно, для каких перил он. Возьмите типы из раздела «Заданы в ограждении».");
            return false;
        }

        foreach (var planned in plan)
            planned.Line = typeLine.TryGetValue(planned.Key, out var line) ? line : 0;

        return true;
    }

    private static System.Collections.Generic.List<SupportShortage> ShortLines(
        System.Collections.Generic.List<Planned> plan, System.Collections.Generic.List<Slot> slots,
        System.Collections.Generic.List<LineInfo> lines)
    {
        return plan.GroupBy(p => p.Line)
            .Where(g => g.Count() > slots.Count(s => s.Line == g.Key))
            .Select(g => new SupportShortage
            {
                Line = lines.Count > 1 ? lines[g.Key].Label : null,
                Need = g.Count(),
                Have = slots.Count(s => s.Line == g.Key),
            })
            .ToList();
    }

    // --------------------------------------------------------- element handling

    private static Element Find(Document document, Railing railing, Slot slot)
    {
        // Looks the support up by id. If the id no longer resolves, it searches the railing's
        // non-hidden supports for one within 0.005 ft (about 1.5 mm) of the slot's last recorded
        // location and adopts that support's id.
        var found = document.GetElement(slot.Id);
        if (found != null)
            return found;

        Debug?.Invoke("Find: элемента " + slot.Id.IntegerValue + " (" + slot.Key + ", along "
            + System.Math.Round(slot.Along / Mm) + ") нет");

        // Элемент пропал — ищем опору по положению.
        var match = Supports(document, railing).FirstOrDefault(f =>
        {
            if (f.Symbol == null || IsHidden(f.Symbol))
                return false;
            var point = f.Location as LocationPoint;
            return point != null && (point.Point - slot.Location).GetLength() < 0.005;
        });

        if (match != null)
            slot.Id = match.Id;

        return match;
    }

    private static bool Retype(Document document, Railing railing, Slot slot,
        FamilySymbol symbol, SupportsResult result)
    {
        // Changes the support's type and updates the slot's id and key. Returns false with a
        // warning when the support is gone or the change throws.
        try
        {
            var element = Find(document, railing, slot);
            if (element == null)
            {
                result.Warnings.Add("Опора пропала при расстановке и не найдена по положению.");
                return false;
            }

            // An inactive symbol is activated, and the document regenerated, before the type
            // change.
            if (!symbol.IsActive)
            {
                symbol.Activate();
                document.Regenerate();
            }

            // When ChangeTypeId returns a valid id, the slot follows it so that later Find and
            // move calls address that element.
            var changed = element.ChangeTypeId(symbol.Id);
            if (changed != null && changed != ElementId.InvalidElementId)
                slot.Id = changed;

            slot.Key = KeyOf(symbol);
            result.Retyped++;
            return true;
        }
        catch (System.Exception exception)
        {
            result.Warnings.Add("Не удалось сменить тип опоры на «" + symbol.Name + "»: "
                + exception.Message.Split('\n')[0]);
            return false;
        }
    }

    private static void Unpin(Document document, ElementId id)
    {
        // Clears the pin, if any, so a later move, rotate, retype or delete isn't blocked; a
        // missing element is ignored.
        var element = document.GetElement(id);
        if (element != null && element.Pinned)
            element.Pinned = false;
    }

    // -------------------------------------------------------------- geometry move

    // Переносит опору на заданное место по траектории и поворачивает её по касательной.
    private static bool MoveTo(Document document, Railing railing, Chain chain, Slot slot,
        double along, double vertical)
    {
        if (Find(document, railing, slot) == null)
            return false;

        // The target keeps the support's Lateral offset at the new path position and uses the
        // given height. The move is the difference from the slot's recorded Location, so that
        // Location must match the element's actual point.
        chain.Frame(along, out var p, out var tangent);
        var normal = XYZ.BasisZ.CrossProduct(tangent);

        var target = p + normal * slot.Lateral + new XYZ(0, 0, vertical);
        var move = target - slot.Location;

        if (move.GetLength() > 1e-7)
            ElementTransformUtils.MoveElement(document, slot.Id, move);

        // The heading change is wrapped into -PI..PI and applied after the move, about a vertical
        // axis through the target.
        var angle = System.Math.Atan2(tangent.Y, tangent.X);
        var rotation = angle - slot.Angle;
        while (rotation > System.Math.PI) rotation -= 2 * System.Math.PI;
        while (rotation < -System.Math.PI) rotation += 2 * System.Math.PI;

        if (System.Math.Abs(rotation) > 1e-6)
            ElementTransformUtils.RotateElement(document, slot.Id, Line.CreateBound(target, target + XYZ.BasisZ), rotation);

        // Updating the slot lets later blocking checks and Find use the new position.
        slot.Location = target;
        slot.Angle = angle;
        slot.Along = along;
        return true;
    }

    // Сбрасывает выбранные ограждения к виду по типу.
    public static SupportsResult Restore(Document document, System.Collections.Generic.IEnumerable<ElementId> railingIds)
    {
        // Counts every id that resolves to a railing and warns for railings that can't be reset;
        // the others are reset and regenerated one by one.
        var result = new SupportsResult();
        foreach (var id in railingIds)
        {
            if (!(document.GetElement(id) is Railing railing))
                continue;

            result.Railings++;
            if (!railing.CanReset)
            {
                result.Warnings.Add("Одно из ограждений уже стоит по типу.");
                continue;
            }

            railing.Reset();
            document.Regenerate();
            result.ResetRailings++;
        }

        return result;
    }

    /// <summary>
    /// Formats with up to two decimals in the current culture and drops trailing zeros: 12.5
    /// becomes 12.5 or 12,5 depending on the decimal separator, and 3 becomes 3.
    /// </summary>
    internal static string Format(double value) => value.ToString("0.##", CultureInfo.CurrentCulture);
}
