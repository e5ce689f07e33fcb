/*
 * Builds the rows of a project-cleanup report for line patterns, fill patterns, line styles,
 * imported CAD instances and annotation types. ScanPatterns runs first and feeds LinePatterns and
 * FillPatterns. It walks object styles, materials, filled region types, wall, floor, roof and
 * ceiling types, colour fill schemes, and the overrides of the relevant views. For each pattern id
 * it records where the pattern is assigned, as PatternUse entries. Each entry's Apply delegate
 * captures only element ids and re-fetches the owner from the Document it is given, so it can
 * write a new pattern id later. The row builders attach those uses, rank replacement candidates by
 * a distance function and hand the rows to MarkDuplicates, which flags exact duplicates and
 * DWG-looking entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.ProjectCleanup
{
    /// <summary>
    /// Holds no state between calls; every method works only on the Document and inputs it is
    /// passed.
    /// </summary>
    internal static class AnnotationAnalyzer
    {
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator in descriptions and Group keys, so
        /// keys built for two patterns compare equal whatever the user's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Revit reports lengths in feet, so multiplying by this gives millimetres; 0.01 ft becomes
        /// 3.048 mm.
        /// </summary>
        private const double MmPerFoot = 304.8;

        // ------------------------------------------------------------------ где назначены образцы

        internal sealed class PatternScan
        {
            /// <summary>
            /// Keyed by the integer id of a line pattern element; each list holds every place the
            /// scan found that pattern assigned.
            /// </summary>
            public Dictionary<int, List<PatternUse>> Line { get; } = new Dictionary<int, List<PatternUse>>();
            public Dictionary<int, List<PatternUse>> Fill { get; } = new Dictionary<int, List<PatternUse>>();
        }

        /// <summary>
        /// Document-wide settings are scanned first, and view overrides last, only for the ids
        /// passed in plus their templates; the returned scan is then passed to LinePatterns and
        /// FillPatterns.
        /// </summary>
        public static PatternScan ScanPatterns(Document doc, ICollection<int> placedViewIds)
        {
            var scan = new PatternScan();    // образец id → места, где он назначен

            // стили объектов: категории и их подкатегории
            var categoryIds = new List<ElementId>();
            foreach (Category top in doc.Settings.Categories)
            {
                ScanCategory(scan, top);
                // Every category's object style is scanned, but only model and annotation
                // categories are kept for the later view-override scan; a subcategory is kept or
                // dropped by its parent's type, not its own.
                if (top.CategoryType == CategoryType.Model || top.CategoryType == CategoryType.Annotation)
                    categoryIds.Add(top.Id);
                foreach (Category sub in top.SubCategories)
                {
                    ScanCategory(scan, sub);
                    if (top.CategoryType == CategoryType.Model || top.CategoryType == CategoryType.Annotation)
                        categoryIds.Add(sub.Id);
                }
            }

            // материалы: поверхность, разрез — фон и передний план раздельно
            foreach (Material material in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>())
            {
                ElementId id = material.Id;
                // The setter captures the id, not the material, so when called it writes to the
                // element as it exists in the Document it receives.
                Add(scan.Fill, material.SurfaceForegroundPatternId, "материалы", (d, n) => ((Material)d.GetElement(id)).SurfaceForegroundPatternId = n);
                Add(scan.Fill, material.SurfaceBackgroundPatternId, "материалы", (d, n) => ((Material)d.GetElement(id)).SurfaceBackgroundPatternId = n);
                Add(scan.Fill, material.CutForegroundPatternId, "материалы", (d, n) => ((Material)d.GetElement(id)).CutForegroundPatternId = n);
                Add(scan.Fill, material.CutBackgroundPatternId, "материалы", (d, n) => ((Material)d.GetElement(id)).CutBackgroundPatternId = n);
            }

            // типы областей штриховки
            foreach (FilledRegionType type in new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>())
            {
                ElementId id = type.Id;
                Add(scan.Fill, type.ForegroundPatternId, "области штриховки", (d, n) => ((FilledRegionType)d.GetElement(id)).ForegroundPatternId = n);
                Add(scan.Fill, type.BackgroundPatternId, "области штриховки", (d, n) => ((FilledRegionType)d.GetElement(id)).BackgroundPatternId = n);
            }

            // типы стен, перекрытий, крыш и потолков: штриховка мелкого масштаба
            foreach (Type type in new[] { typeof(WallType), typeof(FloorType), typeof(RoofType), typeof(CeilingType) })
            foreach (Element element in new FilteredElementCollector(doc).OfClass(type))
            {
                // The parameter is looked up by its numeric built-in id; elements without it, or
                // whose value is not an element id, add nothing.
                var fillPattern = element.get_Parameter((BuiltInParameter)(-1002106));
                if (fillPattern != null && fillPattern.StorageType == StorageType.ElementId)
                {
                    ElementId id = element.Id;
                    // The setter checks again for the parameter and for read-only state when it
                    // runs, and does nothing if either check fails.
                    Add(scan.Fill, fillPattern.AsElementId(), "типы (мелкий масштаб)",
                        (d, n) => { var p = d.GetElement(id).get_Parameter((BuiltInParameter)(-1002106)); if (p != null && !p.IsReadOnly) p.Set(n); });
                }
            }

            // цветовые схемы
            foreach (ColorFillScheme scheme in new FilteredElementCollector(doc).OfClass(typeof(ColorFillScheme)).Cast<ColorFillScheme>())
            {
                ElementId id = scheme.Id;
                IList<ColorFillSchemeEntry> entries;
                // A scheme whose entries cannot be read is skipped as a whole.
                try { entries = scheme.GetEntries(); }
                catch { continue; }
                for (int i = 0; i < entries.Count; i++)
                {
                    // A for-loop variable is shared by all iterations, so without this copy every
                    // lambda would see the final value of i, which equals entries.Count.
                    int index = i;
                    Add(scan.Fill, entries[i].FillPatternId, "цветовые схемы", (d, n) =>
                    {
                        var s = (ColorFillScheme)d.GetElement(id);
                        // The entries are read again and the entry is taken by the same index, so
                        // this relies on the scheme's entry order being unchanged since the scan;
                        // the edited copy must be written back through UpdateEntry.
                        ColorFillSchemeEntry entry = s.GetEntries()[index];
                        entry.FillPatternId = n;
                        s.UpdateEntry(entry);
                    });
                }
            }

            // Views are scanned last and only for the relevant set, which is the ids passed in
            // plus the templates those views use.
            ScanViews(doc, scan, categoryIds, RelevantViews(doc, placedViewIds));
            return scan;
        }

        /// <summary>
        /// For both projection and cut, reads the category's line pattern; a graphics style type
        /// whose pattern cannot be read is skipped, and the other type is still tried.
        /// </summary>
        private static void ScanCategory(PatternScan scan, Category category)
        {
            ElementId categoryId = category.Id;
            foreach (GraphicsStyleType type in new[] { GraphicsStyleType.Projection, GraphicsStyleType.Cut })
            {
                // GetLinePatternId может бросить исключение — такая категория пропускается
                ElementId pattern;
                try { pattern = category.GetLinePatternId(type); }
                catch { continue; }
                var styleType = type;
                Add(scan.Line, pattern, "стили объектов", (d, n) => Category.GetCategory(d, categoryId).SetLinePatternId(n, styleType));
            }
        }

        /// <summary>Размещённые виды и шаблоны, назначенные этим видам.</summary>
        public static HashSet<int> RelevantViews(Document doc, ICollection<int> placedViewIds)
        {
            // Example: placed ids {101, 102}, where only 101 has template 500, give {101, 102,
            // 500}.
            var ids = new HashSet<int>(placedViewIds);
            foreach (int placed in placedViewIds)
            {
                // An id that does not resolve to a View yields null here and adds no template.
                ElementId template = (doc.GetElement(new ElementId(placed)) as View)?.ViewTemplateId;
                if (template != null && template != ElementId.InvalidElementId) ids.Add(template.IntegerValue);
            }
            return ids;
        }

        /// <summary>
        /// Reads category and filter overrides of each relevant view into the scan; any exception
        /// while handling a view skips the rest of that view.
        /// </summary>
        private static void ScanViews(Document doc, PatternScan scan, List<ElementId> categoryIds, HashSet<int> relevant)
        {
            // проверяются только размещённые виды и их шаблоны; вид, чьими переопределениями управляет шаблон, берёт их из шаблона
            foreach (View view in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
            {
                try
                {
                    // All views in the document are enumerated and filtered by id here, and each
                    // is disposed in the finally block, including ones skipped by continue.
                    if (!relevant.Contains(view.Id.IntegerValue)) continue;
                    if (view is ViewSheet || view.ViewType == ViewType.ProjectBrowser || view.ViewType == ViewType.SystemBrowser ||
                        view.ViewType == ViewType.Internal)
                        continue;
                    // A non-template view is skipped when its template controls the visibility/graphics
                    // overrides, because they come from the template, which is scanned through RelevantViews.
                    if (!view.IsTemplate && view.ViewTemplateId != ElementId.InvalidElementId && TemplateControlsOverrides(doc, view)) continue;
                    // Views that do not allow graphics overrides are skipped before any override
                    // is read.
                    if (!view.AreGraphicsOverridesAllowed()) continue;

                    ElementId viewId = view.Id;
                    foreach (ElementId categoryId in categoryIds)
                    {
                        // Categories that cannot be hidden in this view, or that throw when asked,
                        // are skipped.
                        try { if (!view.CanCategoryBeHidden(categoryId)) continue; }
                        catch { continue; }

                        OverrideGraphicSettings settings;
                        try { settings = view.GetCategoryOverrides(categoryId); }
                        catch { continue; }
                        AddOverrides(scan, settings, viewId, categoryId, false);
                    }

                    // Each filter is handled in its own try, so one failing filter does not stop
                    // the rest of that view.
                    foreach (ElementId filterId in view.GetFilters())
                    {
                        try { AddOverrides(scan, view.GetFilterOverrides(filterId), viewId, filterId, true); }
                        catch { }
                    }
                }
                catch { continue; }
                finally { view.Dispose(); }
            }
        }

        /// <summary>
        /// True only when the model, annotation and filter visibility/graphics parameters are all
        /// missing from the template's non-controlled list; if the template leaves any one of them
        /// free, the view is scanned on its own. False when the template id does not resolve to a
        /// View.
        /// </summary>
        private static bool TemplateControlsOverrides(Document doc, View view)
        {
            if (!(doc.GetElement(view.ViewTemplateId) is View template)) return false;
            var free = template.GetNonControlledTemplateParameterIds();
            return new[] { BuiltInParameter.VIS_GRAPHICS_MODEL, BuiltInParameter.VIS_GRAPHICS_ANNOTATION, BuiltInParameter.VIS_GRAPHICS_FILTERS }
                .All(p => !free.Contains(new ElementId(p)));
        }

        /// <summary>
        /// Records the two line-pattern slots and four fill-pattern slots of one category or filter
        /// override, labelled by which of the two it is.
        /// </summary>
        private static void AddOverrides(PatternScan scan, OverrideGraphicSettings settings, ElementId viewId, ElementId target, bool filter)
        {
            string kind = filter ? "фильтры видов" : "переопределения видов";
            // Each setter reads the current settings at apply time and writes the whole object
            // back, so a slot changed by an earlier Apply on the same override is kept rather than
            // overwritten with settings captured during the scan.
            Add(scan.Line, settings.ProjectionLinePatternId, kind, (d, n) => { var s = of(d); s.SetProjectionLinePatternId(n); set(d, s); });
            Add(scan.Line, settings.CutLinePatternId, kind, (d, n) => { var s = of(d); s.SetCutLinePatternId(n); set(d, s); });
            Add(scan.Fill, settings.SurfaceForegroundPatternId, kind, (d, n) => { var s = of(d); s.SetSurfaceForegroundPatternId(n); set(d, s); });
            Add(scan.Fill, settings.SurfaceBackgroundPatternId, kind, (d, n) => { var s = of(d); s.SetSurfaceBackgroundPatternId(n); set(d, s); });
            Add(scan.Fill, settings.CutForegroundPatternId, kind, (d, n) => { var s = of(d); s.SetCutForegroundPatternId(n); set(d, s); });
            Add(scan.Fill, settings.CutBackgroundPatternId, kind, (d, n) => { var s = of(d); s.SetCutBackgroundPatternId(n); set(d, s); });

            OverrideGraphicSettings of(Document d)
            {
                var view = (View)d.GetElement(viewId);
                return filter ? view.GetFilterOverrides(target) : view.GetCategoryOverrides(target);
            }
            void set(Document d, OverrideGraphicSettings s)
            {
                var view = (View)d.GetElement(viewId);
                if (filter) view.SetFilterOverrides(target, s); else view.SetCategoryOverrides(target, s);
            }
        }

        /// <summary>Переопределения графики элемента на виде.</summary>
        public static void AddElementOverrides(PatternScan scan, OverrideGraphicSettings settings, ElementId viewId, ElementId elementId)
        {
            // Same six slots as AddOverrides, for one element's overrides in one view, re-read at
            // apply time for the same reason.
            Add(scan.Line, settings.ProjectionLinePatternId, "элементы на видах", (d, n) => { var s = of(d); s.SetProjectionLinePatternId(n); set(d, s); });
            Add(scan.Line, settings.CutLinePatternId, "элементы на видах", (d, n) => { var s = of(d); s.SetCutLinePatternId(n); set(d, s); });
            Add(scan.Fill, settings.SurfaceForegroundPatternId, "элементы на видах", (d, n) => { var s = of(d); s.SetSurfaceForegroundPatternId(n); set(d, s); });
            Add(scan.Fill, settings.SurfaceBackgroundPatternId, "элементы на видах", (d, n) => { var s = of(d); s.SetSurfaceBackgroundPatternId(n); set(d, s); });
            Add(scan.Fill, settings.CutForegroundPatternId, "элементы на видах", (d, n) => { var s = of(d); s.SetCutForegroundPatternId(n); set(d, s); });
            Add(scan.Fill, settings.CutBackgroundPatternId, "элементы на видах", (d, n) => { var s = of(d); s.SetCutBackgroundPatternId(n); set(d, s); });

            OverrideGraphicSettings of(Document d) => ((View)d.GetElement(viewId)).GetElementOverrides(elementId);
            void set(Document d, OverrideGraphicSettings s) => ((View)d.GetElement(viewId)).SetElementOverrides(elementId, s);
        }

        /// <summary>
        /// Ids of zero or below, including InvalidElementId, record nothing; the list for a pattern
        /// is created on its first use.
        /// </summary>
        private static void Add(Dictionary<int, List<PatternUse>> map, ElementId pattern, string kind, Action<Document, ElementId> apply)
        {
            if (pattern == null || pattern.IntegerValue <= 0) return;
            if (!map.TryGetValue(pattern.IntegerValue, out var uses)) map[pattern.IntegerValue] = uses = new List<PatternUse>();
            uses.Add(new PatternUse { Kind = kind, Apply = apply });
        }

        /// <summary>
        /// Groups uses by Kind, sums Count per kind and lists kinds by descending total; kind A
        /// with Counts 3 and 2 and kind B with Count 4 give "A: 5, B: 4". An empty list gives an
        /// empty string.
        /// </summary>
        private static string WhereText(IEnumerable<PatternUse> uses) =>
            string.Join(", ", uses.GroupBy(u => u.Kind).OrderByDescending(g => g.Sum(u => u.Count)).Select(g => g.Key + ": " + g.Sum(u => u.Count)));

        /// <summary>
        /// True for a name starting with IMPORT or ACAD, containing .DWG or .DXF (all
        /// case-insensitive), or containing any '|'; null or empty is false.
        /// </summary>
        private static bool LooksLikeDwg(string name)
            => !string.IsNullOrEmpty(name) &&
               (name.ToUpperInvariant().StartsWith("IMPORT") || name.ToUpperInvariant().StartsWith("ACAD") ||
                name.Contains("|") || name.ToUpperInvariant().Contains(".DWG") || name.ToUpperInvariant().Contains(".DXF"));

        // ------------------------------------------------------------------ образцы линий и штриховки

        private sealed class PatternSegment
        {
            public int Type;       // Autodesk.Revit.DB.LinePatternSegmentType
            public double Length;  // мм
        }

        /// <summary>
        /// One row per line pattern element, carrying its segment description, its uses from the
        /// scan and its replacement candidates.
        /// </summary>
        public static List<ReplaceRow> LinePatterns(Document doc, PatternScan scan)
        {
            var all = new List<(LinePatternElement Element, List<PatternSegment> Segs)>();
            foreach (LinePatternElement lp in new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)))
            {
                var segs = new List<PatternSegment>();
                // A pattern whose segments cannot be read is kept with an empty segment list
                // rather than dropped.
                try
                {
                    foreach (LinePatternSegment seg in lp.GetLinePattern().GetSegments())
                        segs.Add(new PatternSegment { Type = (int)seg.Type, Length = seg.Length * MmPerFoot });
                }
                catch { }
                all.Add((lp, segs));
            }

            // «Сплошная» всегда первая среди кандидатов
            var solid = new Choice { Id = LinePatternElement.GetSolidPatternId(), Name = "Сплошная" };
            // Keyed by integer id and shared with MarkDuplicates, which picks replacements from
            // it.
            var choices = all.ToDictionary(x => x.Element.Id.IntegerValue, x => new Choice { Id = x.Element.Id, Name = x.Element.Name });

            var rows = new List<ReplaceRow>();
            foreach (var item in all)
            {
                // Group joins every segment as type and length rounded to 0.01 mm, so a dash of
                // 3.048 mm contributes its type number followed by ":3.05"; rows with equal Group
                // are treated as exact duplicates. The description shows only the first 10
                // segments.
                var row = new ReplaceRow
                {
                    Id = item.Element.Id, DeleteId = item.Element.Id, Name = item.Element.Name,
                    Description = string.Join(" ", item.Segs.Take(10).Select(SegText)) + (item.Segs.Count > 10 ? " …" : ""),
                    FromDwg = LooksLikeDwg(item.Element.Name),
                    Group = string.Join("|", item.Segs.Select(s => s.Type + ":" + Math.Round(s.Length, 2).ToString("0.##", Inv)))
                };
                if (scan.Line.TryGetValue(item.Element.Id.IntegerValue, out var uses)) row.UseList.AddRange(uses);
                row.Where = WhereText(row.UseList);
                rows.Add(row);
            }

            // Segment lists by id, used both for ordering candidates and as the distance for
            // MarkDuplicates.
            var segsOf = all.ToDictionary(x => x.Element.Id.IntegerValue, x => x.Segs);
            foreach (var row in rows)
            {
                var mine = segsOf[row.Id.IntegerValue];
                // The solid choice heads every list, then every other pattern ordered by
                // LineDistance, with ties broken by name.
                row.Candidates = new[] { solid }
                    .Concat(rows.Where(other => other != row)
                        .OrderBy(other => LineDistance(mine, segsOf[other.Id.IntegerValue]))
                        .ThenBy(other => other.Name)
                        .Select(other => choices[other.Id.IntegerValue]))
                    .ToList();
            }
            // A DWG-looking pattern gets a replacement only if its closest non-DWG pattern is
            // within 0.08 by LineDistance.
            MarkDuplicates(rows, r => r.Group, (r, o) => LineDistance(segsOf[r.Id.IntegerValue], segsOf[o.Id.IntegerValue]), 0.08, choices);
            return rows.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// A dash prints as "Ш" plus its length, a dot as "·", and any other type as "П" plus its
        /// length, each length to one decimal in mm.
        /// </summary>
        private static string SegText(PatternSegment s) =>
            s.Type == (int)LinePatternSegmentType.Dash ? "Ш" + s.Length.ToString("0.#", Inv)
            : s.Type == (int)LinePatternSegmentType.Dot ? "·" : "П" + s.Length.ToString("0.#", Inv);

        /// <summary>
        /// Both empty gives 0 and one empty gives 2; different counts give 1 plus 0.1 per extra
        /// segment; any type mismatch at a position gives 1.5. Otherwise the result is the summed
        /// length difference over the summed longer lengths: [dash 6, space 3] against [dash 6,
        /// space 2] gives 1/9 ≈ 0.11, above the 0.08 threshold.
        /// </summary>
        private static double LineDistance(List<PatternSegment> a, List<PatternSegment> b)
        {
            if (a.Count == 0 || b.Count == 0) return a.Count == b.Count ? 0 : 2;
            if (a.Count != b.Count) return 1 + Math.Abs(a.Count - b.Count) * 0.1;
            double diff = 0, total = 0;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].Type != b[i].Type) return 1.5;
                diff += Math.Abs(a[i].Length - b[i].Length);
                total += Math.Max(a[i].Length, b[i].Length);
            }
            return total < 1e-9 ? 0 : diff / total;
        }

        /// <summary>
        /// One hatch grid of a fill pattern, normalised so that equal grids give equal keys.
        /// </summary>
        private sealed class Grid
        {
            public double Angle;   // градусы, 0..180
            public double Offset;  // мм — расстояние между линиями
            public double Shift;   // мм — смещение, приведённое к диапазону шага
            public string Segs;    // сегменты, мм
        }

        private sealed class FillInfo
        {
            public FillPatternElement Element;
            public bool Solid;
            public FillPatternTarget Target;
            public List<Grid> Grids = new List<Grid>();
        }

        public static List<ReplaceRow> FillPatterns(Document doc, PatternScan scan)
        {
            var all = new List<FillInfo>();
            foreach (FillPatternElement fp in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)))
            {
                var fill = fp.GetFillPattern();
                var info = new FillInfo { Element = fp, Solid = fill.IsSolidFill, Target = fill.Target };
                if (!info.Solid)
                {
                    foreach (FillGrid grid in fill.GetFillGrids())
                    {
                        // направление повторяется каждые 180°
                        double angle = Math.Round(grid.Angle * 180 / Math.PI, 1) % 180;
                        if (angle < 0) angle += 180;
                        // The double modulo keeps the shift in [0, offset) even when it is
                        // negative: offset 3, shift −1 gives (−1 + 3) % 3 = 2. A zero offset keeps
                        // the raw shift.
                        double offset = grid.Offset * MmPerFoot, mod = offset > 1e-9 ? ((grid.Shift * MmPerFoot) % offset + offset) % offset : grid.Shift * MmPerFoot;
                        info.Grids.Add(new Grid
                        {
                            Angle = angle,
                            Offset = offset,
                            Shift = mod,
                            Segs = string.Join(",", grid.GetSegments().Select(x => Math.Round(x * MmPerFoot, 2).ToString("0.##", Inv)))
                        });
                    }
                }
                // Sorting by angle and then offset makes the Group key and the
                // position-by-position comparison in FillDistance independent of the order in
                // which the pattern defines its grids.
                info.Grids = info.Grids.OrderBy(g => g.Angle).ThenBy(g => g.Offset).ToList();
                all.Add(info);
            }
            // Solid fills are all shown under one fixed name.
            var choices = all.ToDictionary(info => info.Element.Id.IntegerValue, info => new Choice { Id = info.Element.Id, Name = info.Solid ? "Сплошная заливка" : info.Element.Name });
            var infoOf = all.ToDictionary(info => info.Element.Id.IntegerValue);

            var rows = new List<ReplaceRow>();
            foreach (var info in all)
            {
                string kind = info.Target == FillPatternTarget.Model ? "модельная" : "чертёжная";
                // A solid fill gets a null Group, so it never joins an exact-duplicate group;
                // other Group keys combine the target with each grid's angle, offset, shift and
                // segments.
                var row = new ReplaceRow
                {
                    Id = info.Element.Id, DeleteId = info.Element.Id, Name = info.Solid ? "Сплошная заливка" : info.Element.Name, Builtin = info.Solid,
                    FromDwg = !info.Solid && LooksLikeDwg(info.Element.Name),
                    Description = info.Solid ? "заливка" : kind + ", линий: " + info.Grids.Count + ", угол " + string.Join("/", info.Grids.Select(g => g.Angle.ToString("0.#", Inv))) + "°, шаг " + string.Join("/", info.Grids.Select(g => g.Offset.ToString("0.#", Inv))) + " мм",
                    Group = info.Solid ? null : info.Target + ";" + string.Join(";", info.Grids.Select(g => g.Angle.ToString("0.#", Inv) + "/" + Math.Round(g.Offset, 2).ToString("0.##", Inv) + "/" + Math.Round(g.Shift, 2).ToString("0.##", Inv) + "/" + g.Segs))
                };
                if (scan.Fill.TryGetValue(info.Element.Id.IntegerValue, out var uses)) row.UseList.AddRange(uses);
                row.Where = WhereText(row.UseList);
                rows.Add(row);
            }

            // кандидаты — с тем же типом цели
            foreach (var row in rows)
            {
                var mine = infoOf[row.Id.IntegerValue];
                // Only patterns with the same model or drafting target are offered; solid fills
                // sort with weight 5, behind near matches.
                row.Candidates = rows
                    .Where(other => other != row && infoOf[other.Id.IntegerValue].Target == mine.Target)
                    .OrderBy(other => infoOf[other.Id.IntegerValue].Solid ? 5 : FillDistance(mine, infoOf[other.Id.IntegerValue]))
                    .ThenBy(other => other.Name)
                    .Select(other => choices[other.Id.IntegerValue])
                    .ToList();
                // сплошная заливка всегда есть среди кандидатов, в конце списка
                var solid = all.FirstOrDefault(x => x.Solid);
                // Uses the first solid fill found. It is appended when it is not already present,
                // which happens when its target differs from this row's; solid rows themselves get
                // no such entry.
                if (solid != null && !mine.Solid && !row.Candidates.Any(c => c.Id == solid.Element.Id))
                    row.Candidates.Add(choices[solid.Element.Id.IntegerValue]);
            }
            // Built-in rows are excluded from duplicate marking; a distance of 9 for different
            // targets keeps cross-target pairs far above the 0.08 threshold.
            MarkDuplicates(rows.Where(row => !row.Builtin).ToList(), r => r.Group,
                (r, o) => infoOf[r.Id.IntegerValue].Target != infoOf[o.Id.IntegerValue].Target ? 9 : FillDistance(infoOf[r.Id.IntegerValue], infoOf[o.Id.IntegerValue]), 0.08, choices);
            return rows.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Solid against non-solid gives 5 and two solids give 0; different grid counts give 1 plus
        /// 0.2 per grid. Otherwise the per-grid angle gap (folded, so 170° against 10° counts as
        /// 20°) over 90, plus the relative offset gap, is averaged. Example: one grid 45°/3 mm
        /// against 45°/3.2 mm gives 0.2/3.2 = 0.0625. Shift and segments are not compared here.
        /// </summary>
        private static double FillDistance(FillInfo a, FillInfo b)
        {
            if (a.Solid || b.Solid) return a.Solid && b.Solid ? 0 : 5;
            if (a.Grids.Count != b.Grids.Count) return 1 + Math.Abs(a.Grids.Count - b.Grids.Count) * 0.2;
            double distance = 0;
            for (int i = 0; i < a.Grids.Count; i++)
            {
                double angle = Math.Abs(a.Grids[i].Angle - b.Grids[i].Angle);
                angle = Math.Min(angle, 180 - angle);
                double den = Math.Max(Math.Max(a.Grids[i].Offset, b.Grids[i].Offset), 1e-9);
                distance += angle / 90 + Math.Abs(a.Grids[i].Offset - b.Grids[i].Offset) / den;
            }
            return distance / a.Grids.Count;
        }

        /// <summary>Отмечает точные дубли внутри групп с одинаковой сигнатурой и предлагает для импортированных
        /// из DWG ближайший собственный образец, если расстояние до него не больше порога.</summary>
        private static void MarkDuplicates(List<ReplaceRow> rows, Func<ReplaceRow, string> signature,
            Func<ReplaceRow, ReplaceRow, double> distance, double threshold, Dictionary<int, Choice> choices)
        {
            // Rows with a null signature are left out, and only groups of two or more are marked.
            foreach (var group in rows.Where(row => signature(row) != null).GroupBy(signature).Where(g => g.Count() > 1))
            {
                // остаётся не из DWG, самый используемый, с самым коротким именем
                var keep = group.OrderBy(row => row.FromDwg).ThenByDescending(row => row.Uses).ThenBy(row => row.Name.Length).ThenBy(row => row.Name).First();
                // Every other member of the group points at the kept row.
                foreach (var row in group.Where(r => r != keep))
                {
                    row.IsDuplicate = true;
                    row.ReplaceWith = choices[keep.Id.IntegerValue];
                    row.Note = "Точный дубль «" + keep.Name + "»";
                }
            }
            // A DWG-looking row that is not already a duplicate is compared with every non-DWG
            // row, and the nearest one is suggested only within the threshold; otherwise the row
            // just gets a note.
            foreach (var row in rows.Where(row => row.FromDwg && !row.IsDuplicate))
            {
                var match = rows.Where(other => other != row && !other.FromDwg)
                    .OrderBy(other => distance(row, other)).FirstOrDefault();
                if (match != null && distance(row, match) <= threshold)
                {
                    row.ReplaceWith = choices[match.Id.IntegerValue];
                    row.Note = "Из DWG, похож на «" + match.Name + "»";
                }
                else row.Note = "Похоже на импорт из DWG";
            }
        }

        // ------------------------------------------------------------------ стили линий

        public static List<ReplaceRow> LineStyles(Document doc)
        {
            var rows = new List<ReplaceRow>();
            Category parent = Category.GetCategory(doc, BuiltInCategory.OST_Lines);
            // Without a Lines category there is nothing to list, and an empty list is returned.
            if (parent == null) return rows;

            var uses = new Dictionary<int, List<ElementId>>();    // стиль → id линий
            // Maps graphics style id to the curves using it; a curve whose style cannot be read is
            // skipped, and each curve is disposed.
            foreach (CurveElement curve in new FilteredElementCollector(doc).OfClass(typeof(CurveElement)).Cast<CurveElement>())
            {
                try
                {
                    Element style = curve.LineStyle;
                    if (style == null) continue;
                    if (!uses.TryGetValue(style.Id.IntegerValue, out var list)) uses[style.Id.IntegerValue] = list = new List<ElementId>();
                    list.Add(curve.Id);
                }
                catch { continue; }
                finally { curve.Dispose(); }
            }

            var infos = new List<(Category Category, GraphicsStyle Style, int Weight, int Rgb, ElementId Pattern)>();
            foreach (Category sub in parent.SubCategories)
            {
                // Subcategories without a projection graphics style are skipped.
                GraphicsStyle style = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                if (style == null) continue;
                // A missing line weight is treated as 1.
                int? weight = sub.GetLineWeight(GraphicsStyleType.Projection);
                Color color = sub.LineColor;
                // Packs the colour as 0xRRGGBB: red 255, green 128, blue 0 give 0xFF8000. A null
                // or invalid colour becomes 0, the same as black.
                int rgb = color == null || !color.IsValid ? 0 : color.Red << 16 | color.Green << 8 | color.Blue;
                infos.Add((sub, style, weight ?? 1, rgb, sub.GetLinePatternId(GraphicsStyleType.Projection)));
            }

            var choices = infos.ToDictionary(info => info.Style.Id.IntegerValue, info => new Choice { Id = info.Style.Id, Name = info.Category.Name });
            foreach (var info in infos)
            {
                // A null or negative pattern id, or one that does not resolve to an element, is
                // shown as solid.
                string pattern = info.Pattern != null && info.Pattern.IntegerValue >= 0
                    ? (doc.GetElement(info.Pattern)?.Name ?? "сплошная")
                    : "сплошная";
                // The row is identified by the graphics style id, but DeleteId is the subcategory
                // id. Negative category ids mark built-in styles. Group joins weight, colour and
                // pattern id (−1 when null).
                var row = new ReplaceRow
                {
                    Id = info.Style.Id, DeleteId = info.Category.Id, Name = info.Category.Name, Builtin = info.Category.Id.IntegerValue < 0, FromDwg = LooksLikeDwg(info.Category.Name),
                    Description = "вес " + info.Weight + ", #" + info.Rgb.ToString("X6") + ", " + pattern,
                    Group = info.Weight + "|" + info.Rgb + "|" + (info.Pattern?.IntegerValue ?? -1)
                };
                if (uses.TryGetValue(info.Style.Id.IntegerValue, out var curves) && curves.Count > 0)
                {
                    var list = curves;
                    // Here n is the replacement graphics style id. Every recorded curve is tried,
                    // failures are counted, and only then is one exception thrown, so curves
                    // switched before a failure stay switched.
                    row.UseList.Add(new PatternUse { Kind = "линии на видах", Count = list.Count, Apply = (d, n) =>
                    {
                        var style = d.GetElement(n);
                        int failed = 0;
                        foreach (ElementId id in list)
                            try { ((CurveElement)d.GetElement(id)).LineStyle = style; }
                            catch { failed++; }
                        if (failed > 0) throw new System.InvalidOperationException("не переключено линий: " + failed);
                    }});
                }
                row.Where = WhereText(row.UseList);
                rows.Add(row);
            }

            // кандидаты упорядочены по близости веса, цвета и образца линии
            foreach (var row in rows)
            {
                // Other styles are ordered by StyleDistance, then by name.
                var mine = infos.First(info => info.Style.Id == row.Id);
                row.Candidates = infos.Where(other => other.Style.Id != row.Id)
                    .OrderBy(other => StyleDistance(mine.Weight, mine.Rgb, mine.Pattern, other.Weight, other.Rgb, other.Pattern))
                    .ThenBy(other => other.Category.Name)
                    .Select(other => choices[other.Style.Id.IntegerValue])
                    .ToList();
            }
            var byId = infos.ToDictionary(info => info.Style.Id.IntegerValue);
            // Built-in rows take part here, so a custom style can have a built-in one as its kept
            // original; the DWG threshold is 0.05.
            MarkDuplicates(rows.Where(row => !row.Builtin || true).ToList(), r => r.Group,
                (r, o) => { var a = byId[r.Id.IntegerValue]; var b = byId[o.Id.IntegerValue]; return StyleDistance(a.Weight, a.Rgb, a.Pattern, b.Weight, b.Rgb, b.Pattern); }, 0.05, choices);
            // встроенные стили не заменяются
            foreach (var row in rows.Where(r => r.Builtin)) { row.ReplaceWith = null; row.IsDuplicate = false; row.Note = ""; }
            return rows.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Adds the weight gap over 16, the Euclidean RGB distance over 441, and 0.5 when the
        /// patterns differ. 441 is close to the largest RGB distance, √(3·255²) ≈ 441.7, so the
        /// colour term stays near 0..1. Weights 1 and 3 alone give 0.125, above the 0.05 threshold;
        /// red channels differing by 10 give about 0.023, within it.
        /// </summary>
        private static double StyleDistance(int weightA, int rgbA, ElementId patternA, int weightB, int rgbB, ElementId patternB)
        {
            double weight = Math.Abs(weightA - weightB) / 16.0;
            double r = ((rgbA >> 16) & 255) - ((rgbB >> 16) & 255), g = ((rgbA >> 8) & 255) - ((rgbB >> 8) & 255), b = (rgbA & 255) - (rgbB & 255);
            double colour = Math.Sqrt(r * r + g * g + b * b) / 441.0;
            double pattern = ((patternA?.IntegerValue ?? -1) == (patternB?.IntegerValue ?? -1)) ? 0 : 0.5;
            return weight + colour + pattern;
        }

        // ------------------------------------------------------------------ подложки

        public static List<ImportRow> Imports(Document doc)
        {
            var rows = new List<ImportRow>();
            foreach (ImportInstance import in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>())
            {
                // A view-specific instance shows its owner view's name, or a fixed fallback if the
                // view cannot be found.
                string view = import.ViewSpecific ? (doc.GetElement(import.OwnerViewId) as View)?.Name ?? "Вид" : "Модель (все виды)";
                int layers = 0;
                // Layers counts the subcategories of the instance's category, and is 0 if they
                // cannot be read.
                try { layers = import.Category?.SubCategories?.Size ?? 0; }
                catch { }
                var type = doc.GetElement(import.GetTypeId());
                // TypeId falls back to InvalidElementId when the type is missing; Name tries the
                // category name, then the type name, then a fixed fallback. Only non-linked
                // imports get the leftover-styles note.
                rows.Add(new ImportRow
                {
                    Id = import.Id, TypeId = type?.Id ?? ElementId.InvalidElementId,
                    Name = import.Category?.Name ?? type?.Name ?? "DWG",
                    Kind = import.IsLinked ? "Связь" : "Импорт",
                    View = view, Layers = layers,
                    Note = import.IsLinked ? "" : "Слои, образцы и стили импорта остались в проекте"
                });
            }
            return rows.OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        // ------------------------------------------------------------------ типы аннотаций

        /// <summary>Типы текста, размера и областей штриховки с числом использований и ссылок</summary>
        public static List<SimpleRow> AnnotationTypes(Document doc, ProjectCensus census)
        {
            var rows = new List<SimpleRow>();
            foreach (var source in new[]
            {
                (Type: typeof(TextNoteType), Name: "Текст"),
                (Type: typeof(DimensionType), Name: "Размер"),
                (Type: typeof(FilledRegionType), Name: "Область штриховки")
            })
            foreach (ElementType type in new FilteredElementCollector(doc).OfClass(source.Type).Cast<ElementType>())
            {
                // The verdict depends only on the census use count; the system note appears only
                // for unused types with negative ids.
                int uses = census.Uses(type.Id);
                rows.Add(new SimpleRow
                {
                    Id = type.Id, Name = type.Name, Kind = source.Name, Uses = uses, Refs = census.Refs(type.Id),
                    Verdict = uses == 0 ? "Не используется" : "Используется",
                    Note = uses == 0 && type.Id.IntegerValue < 0 ? "Системный" : ""
                });
            }
            // Sorted by kind with the default string comparer, then by name, ignoring case, in the
            // current culture.
            return rows.OrderBy(row => row.Kind).ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }
}
