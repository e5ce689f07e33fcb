/*
 * Unrolls Revit railings into a single new drafting view, laying each railing out flat so that
 * drawing x is its distance along the railing path and y is its height. Build draws the railings
 * one after another, each placed right after the previous one. Each railing is drawn by Draw,
 * which projects the edges of the railing body, hand rails, top rail and supports through a Path
 * of its plan curves, removes duplicate lines, merges chords along arcs and docks the railing's
 * start height onto the previous railing's end height. Dimensions, arc radius labels, turn lines
 * and a title are then added around each block. Once every railing is drawn, Build adds a post
 * spacing chain under each block and red separators between blocks, and gives the view a unique
 * name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Evdefen.Commands.RailingUnroll
{
    /// <summary>
    /// Every drafting coordinate is built as ox plus a station along the path for x, and a
    /// projected model height plus the block's shift for y.
    /// </summary>
    internal static class RailingUnrollService
    {
        /// <summary>
        /// Millimetres expressed in Revit's internal feet; every paper or model distance in this
        /// class is written as a count of Mm.
        /// </summary>
        private const double Mm = 0.0032808398950131233;

        /// <summary>
        /// Cap on the line segments collected for one railing; once it is reached, Draw stops
        /// reading geometry and marks the title as incomplete.
        /// </summary>
        private const int MaxLines = 30000;

        /// <summary>
        /// With a zero gap, blocks touch, and the separator drawn at Ox - Gap falls exactly on a
        /// block's left edge.
        /// </summary>
        private const double Gap = 0.0;

        /// <summary>
        /// Returns a result whose Note lists the railings that could not be drawn, and whose View
        /// is set only when at least one railing produced a block.
        /// </summary>
        public static UnrollResult Build(Document document, IList<Railing> railings, UnrollTitleParameter titleParameter)
        {
            UnrollResult result = new UnrollResult();
            List<string> notes = new List<string>();
            // The first drafting view family type found is used; without one, no view can be
            // created and the method stops with a note.
            ViewFamilyType type = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
            if (type == null)
            {
                result.Note = "В проекте нет типа чертёжного вида.";
                return result;
            }

            // The view is created before any railing is tried, so that Draw has a place to draw
            // into; it is deleted again further down if nothing was drawn.
            ViewDrafting view = ViewDrafting.Create(document, type.Id);
            // Scale 20 also drives the text width estimates in AnnotateArcs and StationDimension,
            // which multiply paper millimetres by view.Scale.
            view.Scale = 20;
            List<Block> blocks = new List<Block>();
            GraphicsStyle red = null;
            // OriginX is the right edge of the previous block. AlongX is the end height of
            // the previous railing, used to dock the next one.
            double originX = 0.0;
            double alongX = 0.0;
            foreach (Railing railing in railings)
            {
                // Example: if the first block's path is 10 ft long, originX becomes 10 and the
                // second block starts at x = 10.
                double ox = blocks.Count == 0 ? 0.0 : originX + Gap;
                Block block;
                // The red style is passed by ref, so TurnStyle runs at most once per Build, for
                // the first railing that has an interior fragment station, and that style is
                // reused afterwards.
                string note = Draw(document, view, railing, titleParameter, ox, alongX, ref red, out block);
                // A skipped railing leaves originX and alongX unchanged, so the next railing docks
                // onto the last one that was drawn.
                if (note != null)
                {
                    notes.Add(note);
                }
                else
                {
                    blocks.Add(block);
                    originX = ox + block.Path.Length;
                    alongX = block.EndY;
                }
            }

            if (blocks.Count > 0)
            {
                // All post chains share one baseline below the lowest block, so the dimensions of
                // different railings line up.
                double y = blocks.Min(b => b.MinY);
                double end = blocks.Max(b => b.MaxY);
                // Annotate returns 350 mm below y, or 500 mm below y when it draws a chain, so
                // bottom always ends up under the deepest chain.
                double bottom = y - 300 * Mm;
                foreach (Block block in blocks)
                {
                    // Stations and post positions are relative to the block, and Annotate adds
                    // block.Ox itself.
                    bottom = Math.Min(bottom, Annotate(document, view, block.Path.FragmentStations(), block.PostStations, block.Ox, y));
                }

                // The separator style is looked up only when there is at least one boundary
                // between blocks; when it is null, separators keep the default line style.
                GraphicsStyle separatorStyle = blocks.Count > 1 ? RedStyle(document) : null;
                for (int index = 1; index < blocks.Count; index++)
                {
                    try
                    {
                        double cutX = blocks[index].Ox - Gap;
                        // Each separator runs from 100 mm below the lowest chain to 600 mm above
                        // the highest geometry of all blocks; a separator that fails to be created
                        // is skipped.
                        DetailCurve separator = document.Create.NewDetailCurve(view, Line.CreateBound(new XYZ(cutX, bottom - 100 * Mm, 0), new XYZ(cutX, end + 600 * Mm, 0)));
                        if (separatorStyle != null) separator.LineStyle = separatorStyle;
                    }
                    catch { }
                }
            }

            // One line per skipped railing; the note is empty when every railing was drawn.
            result.Note = string.Join("\n", notes);
            if (blocks.Count == 0)
            {
                // Nothing was drawn, so the empty view is removed and result.View stays null.
                document.Delete(view.Id);
                return result;
            }

            SetDraftingViewName(document, view, blocks.Select(block => block.Title));

            result.View = view;
            return result;
        }

        private static void SetDraftingViewName(Document document, ViewDrafting view, IEnumerable<string> titles)
        {
            // Control characters, and any non-space character that NamingUtils.IsValidName
            // rejects, become spaces, so the joined block titles can be used in a view name.
            string title = new string(string.Join(" + ", titles).Select(
                c => char.IsControl(c) || (!char.IsWhiteSpace(c) && !NamingUtils.IsValidName(c.ToString())) ? ' ' : c).ToArray());
            // Splitting on whitespace with a null separator and rejoining collapses runs of spaces
            // and trims the ends.
            title = string.Join(" ", title.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            // When every character was removed, the view's own id number stands in for the title.
            String pattern = $"Развертка по ограждению " + (title.Length > 0 ? title : view.Id.IntegerValue.ToString());
            // Other views' names are compared case-insensitively; the new view itself is left out
            // so that its current name does not block a match.
            HashSet<string> existing = new HashSet<string>(
                new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
                    .Where(other => other.Id != view.Id).Select(other => other.Name),
                StringComparer.OrdinalIgnoreCase);
            String name = pattern;
            // Example: if the base name and the base name with " (2)" both exist, the view gets "
            // (3)".
            for (int copy = 2; existing.Contains(name); copy++) name = pattern + " (" + copy + ")";
            view.Name = name;
        }

        /// <summary>
        /// Returns the projection style of a red dashed Lines subcategory, reusing an existing one
        /// when possible; otherwise it creates a subcategory with line weight 1, and a dash pattern
        /// too when no dashed pattern exists.
        /// </summary>
        private static GraphicsStyle TurnStyle(Document document)
        {
            Category lines = document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            List<LinePatternElement> patterns = new FilteredElementCollector(document).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>().ToList();
            Dictionary<ElementId, LinePatternElement> dashed = patterns.Where(IsDashed).ToDictionary(p => p.Id);
            // The first subcategory whose colour is exactly pure red and whose projection pattern
            // passes IsDashed is reused as it is.
            Category red = lines.SubCategories.Cast<Category>().FirstOrDefault(c => IsRed(c.LineColor) && dashed.ContainsKey(c.GetLinePatternId(GraphicsStyleType.Projection)));
            if (red != null) return red.GetGraphicsStyle(GraphicsStyleType.Projection);
            String name = "AL_" + "Штрих" + "_" + "Красная" + "_1";
            // The numeric suffix is raised until no Lines subcategory has that name, for example
            // _1 taken gives _2.
            for (int copy = 2; lines.SubCategories.Contains(name); copy++) name = "AL_" + "Штрих" + "_" + "Красная" + "_" + copy;
            // A dashed pattern with the _1 name sorts first; otherwise the alphabetically first
            // dashed pattern is used.
            LinePatternElement pattern = dashed.Values.OrderByDescending(p => p.Name == "AL_" + "Штрих" + "_" + "Красная" + "_1").ThenBy(p => p.Name).FirstOrDefault();
            if (pattern == null)
            {
                string patternName = name;
                while (patterns.Any(p => p.Name == patternName)) patternName += "_";
                // 3 mm dash, then 1.5 mm space.
                using (LinePattern linePattern = new LinePattern(patternName))
                {
                    linePattern.SetSegments(new List<LinePatternSegment> { new LinePatternSegment(LinePatternSegmentType.Dash, 3 * Mm), new LinePatternSegment(LinePatternSegmentType.Space, 1.5 * Mm) });
                    pattern = LinePatternElement.Create(document, linePattern);
                }
            }
            Category subcategory = document.Settings.Categories.NewSubcategory(lines, name);
            subcategory.LineColor = new Color(255, 0, 0);
            subcategory.SetLineWeight(1, GraphicsStyleType.Projection);
            subcategory.SetLinePatternId(pattern.Id, GraphicsStyleType.Projection);
            return subcategory.GetGraphicsStyle(GraphicsStyleType.Projection);
        }

        /// <summary>
        /// Only exact RGB 255, 0, 0 counts; a darker red does not.
        /// </summary>
        private static bool IsRed(Color color) { return color.IsValid && color.Red == 255 && color.Green == 0 && color.Blue == 0; }
        private static bool IsDashed(LinePatternElement element)
        {
            using (LinePattern pattern = element.GetLinePattern())
            {
                IList<LinePatternSegment> segments = pattern.GetSegments();
                // A pattern counts as dashed when it has at least one dash and one space and no
                // dots, so dash-dot patterns are rejected.
                return segments.Any(s => s.Type == LinePatternSegmentType.Dash) && segments.Any(s => s.Type == LinePatternSegmentType.Space) && segments.All(s => s.Type != LinePatternSegmentType.Dot);
            }
        }

        /// <summary>
        /// Picks a red Lines subcategory for the borders between railings; if it has to make or
        /// recolour one, it uses line weight 4. Any exception yields null, and the separators then
        /// keep the default style.
        /// </summary>
        private static GraphicsStyle RedStyle(Document document)
        {
            try
            {
                Category lines = document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                string name = EvdefenProduct.Name + " - граница ограждений";
                Category red = null;
                foreach (Category child in lines.SubCategories)
                {
                    // Negative ids are built-in subcategories, which are passed over.
                    if (child.Id.IntegerValue < 0) continue;
                    Color color = child.LineColor;
                    if (!color.IsValid || color.Red != 255 || color.Green != 0 || color.Blue != 0) continue;
                    // The first red subcategory found is kept, unless one with the product-named
                    // border name appears later, which then wins.
                    if (red == null || child.Name == name) red = child;
                }

                if (red == null)
                {
                    // A subcategory that already has the border name but is not red is reused and
                    // recoloured rather than duplicated.
                    red = lines.SubCategories.Contains(name) ? lines.SubCategories.get_Item(name)
                        : document.Settings.Categories.NewSubcategory(lines, name);
                    red.LineColor = new Color(255, 0, 0);
                    red.SetLineWeight(4, GraphicsStyleType.Projection);
                }

                return red.GetGraphicsStyle(GraphicsStyleType.Projection);
            }
            catch { return null; }
        }

        /// <summary>
        /// Draws one railing at horizontal offset ox, shifted vertically so that its start docks at
        /// dockY. On success it returns null and sets block; on failure it returns a note and block
        /// stays null.
        /// </summary>
        private static string Draw(Document document, ViewDrafting view, Railing railing, UnrollTitleParameter titleParameter,
            double ox, double dockY, ref GraphicsStyle red, out Block block)
        {
            string label = "ограждение " + railing.Id.IntegerValue;
            block = null;

            List<Curve> curves = new List<Curve>();
            // The path curves are copied so that Path can build cumulative stations from them.
            foreach (Curve curve in railing.GetPath()) curves.Add(curve);
            if (curves.Count == 0) return label + ": у ограждения нет траектории.";

            Path path = new Path(curves);
            double length = 0.0, minY;
            List<Element> elements = new List<Element> { railing };
            // Hand rails and the top rail are added when they can be read; a failure to read them
            // just leaves them out.
            try { foreach (ElementId id in railing.GetHandRails()) { Element hand = document.GetElement(id); if (hand != null) elements.Add(hand); } }
            catch { }
            try { if (railing.TopRail != ElementId.InvalidElementId) { Element t = document.GetElement(railing.TopRail); if (t != null) elements.Add(t); } }
            catch { }
            // Support family instances are drawn with the railing, and their location points also
            // give post stations.
            List<FamilyInstance> supportInstances = Evdefen.Commands.RailingSupports.RailingSupportsService.Supports(document, railing);
            elements.AddRange(supportInstances);

            List<double> postPositions = new List<double>();
            foreach (FamilyInstance support in supportInstances)
            {
                if (support.Location is LocationPoint post)
                {
                    // Only the station is kept; a support's height does not matter for the post
                    // chain.
                    path.Project(post.Point, out double along, out double unusedHeight);
                    postPositions.Add(along);
                }
            }

            HashSet<string> seen = new HashSet<string>(); List<double[]> segments = new List<double[]>();
            bool truncated = false;

            // Adds one projected segment. It returns false only when the MaxLines cap is hit,
            // which tells the caller to stop; dropped tiny or duplicate segments still return
            // true.
            bool Add(double along1, double height1, double along2, double height2)
            {
                // Example: a segment that moves 0.1 mm along and 0.1 mm in height sums to 0.2 mm,
                // below 0.3 mm, so it is dropped.
                if (Math.Abs(along1 - along2) + Math.Abs(height1 - height2) < 0.3 * Mm) return true;
                // Key maps a segment and its reverse to the same string, so an edge shared by two
                // faces or solids is drawn once.
                if (!seen.Add(Key(along1, height1, along2, height2))) return true;
                if (segments.Count >= MaxLines)
                {
                    truncated = true;
                    return false;
                }
                segments.Add(new double[] { along1, height1, along2, height2 });
                return true;
            }

            // Silhouettes of triangulated faces are added only when the path contains an arc; on a
            // path made only of lines, just the tessellated edges are drawn.
            bool hasArc = path.HasArc;
            // Fine detail gives the most geometry; references are not needed because the lines are
            // redrawn as detail curves.
            Autodesk.Revit.DB.Options geometryOptions = new Autodesk.Revit.DB.Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = false,
                IncludeNonVisibleObjects = false
            };
            foreach (Element sourceElement in elements)
            {
                if (truncated) break;
                GeometryElement geometry = sourceElement.get_Geometry(geometryOptions);
                if (geometry == null) continue;
                foreach (Solid solid in Solids(geometry))
                {
                    // A tall upright solid of the railing body counts as a post.
                    if (sourceElement == railing)
                    {
                        BoundingBoxXYZ bounds = solid.GetBoundingBox();
                        XYZ size = bounds.Max - bounds.Min;
                        // Example: a 50 × 50 × 1000 mm solid whose box is not tilted is a post,
                        // since its height is more than twice the larger plan size.
                        if (size.Z > 2.0 * Math.Max(size.X, size.Y) && Math.Abs(bounds.Transform.BasisZ.Z) > 0.99)
                        {
                            // The box centre is in the box's local frame, so it is moved into
                            // model coordinates before projection.
                            XYZ spineCenter = bounds.Transform.OfPoint((bounds.Min + bounds.Max) * 0.5);
                            path.Project(spineCenter, out double along, out double unusedHeight);
                            postPositions.Add(along);
                        }
                    }
                    foreach (Edge edge in solid.Edges)
                    {
                        // Each edge is split into chords, and each chord is projected end to end,
                        // so edges along an arc path unroll into straight pieces.
                        IList<XYZ> points = edge.Tessellate();
                        for (int index = 0; index + 1 < points.Count; index++)
                        {
                            path.Project(points[index], out double a1, out double h1);
                            path.Project(points[index + 1], out double a2, out double h2);
                            if (!Add(a1, h1, a2, h2)) break;
                        }
                        if (truncated) break;
                    }

                    if (hasArc && !truncated)
                    {
                        foreach (Face face in solid.Faces)
                        {
                            foreach (double[] segment in Silhouette(face.Triangulate(), path))
                                if (!Add(segment[0], segment[1], segment[2], segment[3])) break;
                            if (truncated) break;
                        }
                    }
                    if (truncated) break;
                }
            }

            // Elements with no solids, or only tiny segments, leave nothing to draw.
            if (segments.Count == 0) return label + ": геометрии для развёртки не найдено.";

            // This runs before the bounds are measured, so that the merged chords are what gets
            // drawn and dimensioned.
            MergeArcLines(segments, path, document.Application.ShortCurveTolerance);
            length = path.Length;
            minY = segments.Min(g => Math.Min(g[1], g[3]));
            // The window equals 100 * Mm. topSupport is the lowest segment end within that
            // distance of the path start, endSupport within that distance of the path end; both
            // fall back to minY.
            double topSupport = EdgeBottom(segments, a => a <= 0.32808398950131235, minY);
            double endSupport = EdgeBottom(segments, a => a >= length - 0.32808398950131235, minY);
            // Example: if the previous block ended at height 3.0 and this one starts at 1.0, shift
            // is 2.0 and every height is raised by 2.0. The first block docks at 0.
            double shift = dockY - topSupport;
            block = new Block
            {
                Id = railing.Id.IntegerValue,
                Path = path,
                PostStations = postPositions,
                Ox = ox,
                MinY = minY + shift,
                MaxY = segments.Max(g => Math.Max(g[1], g[3])) + shift,
                EndY = endSupport + shift
            };
            // Segments are drawn in model feet at ox plus station and height plus shift; a segment
            // that fails to be created is skipped.
            foreach (double[] s in segments)
            {
                try { document.Create.NewDetailCurve(view, Line.CreateBound(new XYZ(ox + s[0], s[1] + shift, 0), new XYZ(ox + s[2], s[3] + shift, 0))); }
                catch { }
            }

            List<double> fragments = path.FragmentStations();
            // More than two stations means at least one arc end or corner between the start and
            // the end, which is what needs the red turn lines.
            if (fragments.Count > 2 && red == null) red = TurnStyle(document);
            AnnotateFragmentDimensions(document, view, fragments, segments, ox, shift, block.MinY, block.MaxY);
            // AnnotateArcs returns a height above all radius labels and turn notes, and the title
            // is placed there.
            double top = AnnotateArcs(document, view, path, fragments, ox, block.MinY, block.MaxY, red);

            string parameterValue = titleParameter?.Read(railing);
            // Block.Title feeds the view name and falls back to the bare id, while the shown title
            // text falls back to the word for railing plus the id.
            block.Title = string.IsNullOrWhiteSpace(parameterValue) ? railing.Id.IntegerValue.ToString() : parameterValue.Trim();
            if (string.IsNullOrWhiteSpace(parameterValue)) parameterValue = "Ограждение " + railing.Id.IntegerValue;
            // A truncated unroll gets a second title line saying it is incomplete beyond MaxLines
            // lines.
            if (truncated) parameterValue += "\nРазвёртка неполная (более " + MaxLines + " линий)";
            DrawTitle(document, view, new XYZ(ox + path.Length / 2.0, top, 0), parameterValue);
            return null;
        }

        /// <summary>
        /// Along each arc span, fuses the many short horizontal chords produced by tessellation
        /// into one line per height band. Sloped segments are left alone.
        /// </summary>
        private static void MergeArcLines(List<double[]> segments, Path path, double shortCurveTolerance)
        {
            // Splits every horizontal segment that crosses station value into two at that point,
            // and snaps ends within tolerance onto it. Walking backwards means pieces appended at
            // the end are not visited again.
            double station(double value)
            {
                for (int i = segments.Count - 1; i >= 0; i--)
                {
                    double[] segment = segments[i];
                    // Segments rising more than 0.5 mm, or shorter than twice the tolerance, are
                    // neither snapped nor split.
                    if (Math.Abs(segment[1] - segment[3]) > 0.5 * Mm) continue;
                    if (Math.Abs(segment[0] - segment[2]) <= 2 * shortCurveTolerance) continue;
                    if (Math.Abs(segment[0] - value) <= shortCurveTolerance) segment[0] = value;
                    if (Math.Abs(segment[2] - value) <= shortCurveTolerance) segment[2] = value;
                    if (value <= Math.Min(segment[0], segment[2]) || value >= Math.Max(segment[0], segment[2])) continue;
                    // Linear interpolation: a segment from 0 to 10 at height 1 split at 4 gives
                    // pieces 0 to 4 and 4 to 10, both at height 1.
                    double height = segment[1] + (segment[3] - segment[1]) * (value - segment[0]) / (segment[2] - segment[0]);
                    segments[i] = new double[] { segment[0], segment[1], value, height };
                    segments.Add(new double[] { value, height, segment[2], segment[3] });
                }
                return value;
            }

            // Pieces of a band whose ends lie within 3 mm, or within the short curve tolerance if
            // that is larger, count as one run.
            double joinGap = Math.Max(3 * Mm, shortCurveTolerance);
            foreach ((double start, double end, double unusedRadius) in path.Arcs())
            {
                station(start); station(end);
                // Chords are the horizontal segments longer than the tolerance that lie fully
                // inside this arc span; they are sorted by height so that bands can be cut in one
                // pass.
                List<double[]> chords = segments.Where(s => Math.Abs(s[1] - s[3]) <= 0.5 * Mm
                    && Math.Abs(s[0] - s[2]) > shortCurveTolerance && Math.Min(s[0], s[2]) >= start - 1e-8 && Math.Max(s[0], s[2]) <= end + 1e-8)
                    .OrderBy(s => (s[1] + s[3]) / 2).ToList();
                List<double[]> fills = new List<double[]>();
                HashSet<double[]> removed = new HashSet<double[]>();
                for (int first = 0; first < chords.Count;)
                {
                    double height = (chords[first][1] + chords[first][3]) / 2;
                    int after = first + 1;
                    while (after < chords.Count && (chords[after][1] + chords[after][3]) / 2 - height <= 0.5 * Mm) after++;
                    List<double[]> band = chords.GetRange(first, after - first).OrderBy(s => Math.Min(s[0], s[2])).ToList();
                    for (int i = 0; i < band.Count;)
                    {
                        // The run's left end is clamped to the arc start, and its right end to the
                        // arc end when the fill is created.
                        double left = Math.Max(start, Math.Min(band[i][0], band[i][2]));
                        double right = Math.Max(band[i][0], band[i][2]);
                        int j = i + 1;
                        while (j < band.Count && Math.Min(band[j][0], band[j][2]) <= right + joinGap) { right = Math.Max(right, Math.Max(band[j][0], band[j][2])); j++; }
                        // A lone chord is kept as it is; only runs of two or more are replaced by
                        // one fill line at the band height.
                        if (j - i > 1)
                        {
                            for (int k = i; k < j; k++) removed.Add(band[k]);
                            fills.Add(new double[] { left, height, Math.Min(right, end), height });
                        }
                        i = j;
                    }
                    first = after;
                }
                // Removal uses the array references, so only the exact chords that were merged are
                // taken out.
                segments.RemoveAll(removed.Contains); segments.AddRange(fills);
            }
        }

        /// <summary>
        /// Writes radius labels for the arcs in stacked rows, draws vertical turn lines at the
        /// interior stations and writes angle notes at corners. Returns the height just above all
        /// of them.
        /// </summary>
        private static double AnnotateArcs(Document document, ViewDrafting view, Path path, List<double> stations, double ox, double bottom, double top, GraphicsStyle red)
        {
            List<TextNoteType> ordinary = new FilteredElementCollector(document).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            TextNoteType style = ordinary.FirstOrDefault(t => !IsRedText(t));
            // The red text type is only needed when there are interior stations. It is the first
            // text type whose colour value is 255, or else a duplicate of the first other type
            // with its colour set to 255.
            TextNoteType turnStyle = stations.Count > 2 ? ordinary.FirstOrDefault(IsRedText) : null;
            if (turnStyle == null && style != null && stations.Count > 2)
            {
                string name = EvdefenProduct.Name + " - линия поворота";
                while (ordinary.Any(t => t.Name == name)) name += "_";
                turnStyle = (TextNoteType)style.Duplicate(name);
                turnStyle.get_Parameter(BuiltInParameter.LINE_COLOR).Set(255);
            }
            List<double> labelEnds = new List<double>();
            // Interior stations only, keyed by drawing x; each value is the top of its turn line,
            // starting 290 mm above the block.
            Dictionary<double, double> corner = stations.Skip(1).Take(stations.Count - 2).ToDictionary(station => ox + station, station => top + 290 * Mm);
            double tolerance = document.Application.ShortCurveTolerance;
            CultureInfo culture = CultureInfo.GetCultureInfo("ru-RU");
            foreach ((double start, double end, double radius) in path.Arcs())
            {
                double left;
                double a = ox + start, b = ox + end;
                // Arcs shorter than the short curve tolerance get no label.
                if (b - a <= tolerance) continue;
                double center = (a + b) / 2;
                String label = string.Format(culture, "R = {0:0.#} мм", radius / Mm);
                // Estimated width: 2.5 paper mm per character times the scale. For example, 10
                // characters at scale 20 give 500 mm of model width.
                double width = label.Length * 2.5 * Mm * view.Scale;
                left = Math.Min(a, center - width / 2);
                double right = Math.Max(b, center + width / 2);
                // A label goes into the first row whose last label ends at least 50 mm before this
                // one's left edge; otherwise a new row is opened. Row k sits at top + 400 + 200k
                // mm.
                int slot = labelEnds.FindIndex(previous => previous + 50 * Mm <= left);
                if (slot < 0)
                {
                    slot = labelEnds.Count;
                    labelEnds.Add(right);
                }
                else labelEnds[slot] = right;
                double y = top + (400 + 200 * slot) * Mm;
                foreach (double station in new[] { a, b })
                    if (corner.TryGetValue(station, out double value)) corner[station] = Math.Max(value, y);
                if (style != null)
                {
                    TextNoteOptions options = new TextNoteOptions(style.Id) { HorizontalAlignment = HorizontalTextAlignment.Center };
                    TextNote.Create(document, view.Id, new XYZ(center, y + 100 * Mm, 0), label, options);
                }
            }
            Dictionary<double, double> turnCorners = path.Corners().ToDictionary(pair => ox + pair.Key, pair => pair.Value);
            foreach (KeyValuePair<double, double> item in corner)
            {
                // Each turn line runs from 390 mm below the block bottom to 20 mm above its corner
                // value.
                DetailCurve stationMark = document.Create.NewDetailCurve(view, Line.CreateBound(new XYZ(item.Key, bottom - 390 * Mm, 0), new XYZ(item.Key, item.Value + 20 * Mm, 0)));
                if (red != null) stationMark.LineStyle = red;
                if (turnStyle != null)
                {
                    TextNoteOptions annotation = new TextNoteOptions(turnStyle.Id) { Rotation = Math.PI / 2 };
                    TextNote.Create(document, view.Id, new XYZ(item.Key - 20 * Mm, item.Value + 45 * Mm, 0), "Линия поворота", annotation);
                    // Angle notes appear only at curve joints with a turn; arc ends that are
                    // interior stations but not such joints get just the line and the vertical
                    // text.
                    if (turnCorners.TryGetValue(item.Key, out double angle)) TextNote.Create(document, view.Id, new XYZ(item.Key + 50 * Mm, top + 310 * Mm, 0), "Угол " + angle.ToString("0.###", culture) + "°", turnStyle.Id);
                }
            }
            // Example: with two label rows the title goes 1350 mm above top; with none, 950 mm.
            return top + (950 + 200 * labelEnds.Count) * Mm;
        }

        /// <summary>
        /// A text type with no colour parameter counts as not red.
        /// </summary>
        private static bool IsRedText(TextNoteType type) { return type.get_Parameter(BuiltInParameter.LINE_COLOR)?.AsInteger() == 255; }

        // Project the mesh onto the unrolled plane. An edge is drawn when its adjacent
        // triangles are wound both ways there, i.e. it is a fold of the projected mesh.
        private static IEnumerable<double[]> Silhouette(Mesh mesh, Path path)
        {
            IList<XYZ> vertices = mesh.Vertices;
            (double along, double height)[] projected = new (double, double)[vertices.Count];
            // Each vertex is projected once and shared by all the triangles that use it.
            for (int index = 0; index < vertices.Count; index++) path.Project(vertices[index], out projected[index].along, out projected[index].height);

            Dictionary<(int, int), int> orientations = new Dictionary<(int, int), int>();
            void Mark(int a, int b, int orientation)
            {
                (int x, int y) = a < b ? (a, b) : (b, a);
                orientations.TryGetValue((x, y), out int seen);
                orientations[(x, y)] = seen | orientation;
            }

            for (int index = 0; index < mesh.NumTriangles; index++)
            {
                MeshTriangle triangle = mesh.get_Triangle(index);
                int startIndex = (int)triangle.get_Index(0);
                int endIndex = (int)triangle.get_Index(1);
                int offsetIndex = (int)triangle.get_Index(2);
                (double, double) start = projected[startIndex], end = projected[endIndex], offset = projected[offsetIndex];
                // The 2D cross product of two triangle sides; its sign is the triangle's winding
                // in the unrolled plane. Near-zero values, for triangles seen edge-on, are
                // skipped.
                double orientation = (end.Item1 - start.Item1) * (offset.Item2 - start.Item2) - (end.Item2 - start.Item2) * (offset.Item1 - start.Item1);
                if (Math.Abs(orientation) < 1e-12) continue;
                int bit = orientation > 0 ? 1 : 2;
                Mark(startIndex, endIndex, bit); Mark(endIndex, offsetIndex, bit); Mark(offsetIndex, startIndex, bit);
            }

            foreach (KeyValuePair<(int, int), int> pair in orientations)
            {
                // A value of 3 means both windings were seen on that edge.
                if (pair.Value != 3) continue;
                (double, double) start = projected[pair.Key.Item1], end = projected[pair.Key.Item2];
                yield return new double[] { start.Item1, start.Item2, end.Item1, end.Item2 };
            }
        }

        // Lowest endpoint height of the segments whose station satisfies near; falls back to
        // the given value when there is none.
        private static double EdgeBottom(List<double[]> segments, Func<double, bool> near, double fallback)
        {
            double bottom = double.MaxValue;
            foreach (double[] s in segments)
            {
                if (near(s[0])) bottom = Math.Min(bottom, s[1]);
                if (near(s[2])) bottom = Math.Min(bottom, s[3]);
            }

            return bottom == double.MaxValue ? fallback : bottom;
        }

        /// <summary>
        /// These wrappers turn an exception from the getter into an empty list or null.
        /// </summary>
        private static IList<ElementId> SafeIds(Func<ICollection<ElementId>> get) { try { return get().ToList(); } catch { return new List<ElementId>(); } }
        private static IList<Curve> SafePath(Func<IList<Curve>> get) { try { return get(); } catch { return null; } }

        // Height dimension of each fragment between its stations, taken from the drawn segments.
        private static void AnnotateFragmentDimensions(Document document, ViewDrafting view, List<double> stations, List<double[]> segments, double ox, double shift, double bottom, double top)
        {
            // First draws an unlabelled chain of the fragment stations 180 mm above the block.
            StationDimension(document, view, stations, ox, top + 180 * Mm, null);
            double tolerance = document.Application.ShortCurveTolerance;

            double? previous = null;
            for (int fragment = 0; fragment + 1 < stations.Count; fragment++)
            {
                double start = stations[fragment], end = stations[fragment + 1];
                double lowest = double.PositiveInfinity, highest = double.NegativeInfinity;
                foreach (double[] segment in segments)
                {
                    double dx = segment[2] - segment[0];
                    // Vertical segments have no slope to clip, so they count only when their
                    // station lies inside the fragment.
                    if (Math.Abs(dx) < 1e-9)
                    {
                        if (segment[0] >= start && segment[0] <= end)
                        {
                            lowest = Math.Min(lowest, Math.Min(segment[1], segment[3]) + shift);
                            highest = Math.Max(highest, Math.Max(segment[1], segment[3]) + shift);
                        }
                        continue;
                    }

                    double t1 = (start - segment[0]) / dx, t2 = (end - segment[0]) / dx;
                    // Clips the segment's parameter range to the fragment. Example: a segment from
                    // 0 to 10 and a fragment from 2 to 5 give 0.2 to 0.5.
                    double along1 = Math.Max(0, Math.Min(t1, t2)), along2 = Math.Min(1, Math.Max(t1, t2));
                    if (along1 > along2) continue;
                    double height1 = segment[1] + (segment[3] - segment[1]) * along1 + shift;
                    double height2 = segment[1] + (segment[3] - segment[1]) * along2 + shift;
                    lowest = Math.Min(lowest, Math.Min(height1, height2));
                    highest = Math.Max(highest, Math.Max(height1, height2));
                }
                // A fragment that no segment reaches is measured over the whole block height.
                if (double.IsInfinity(lowest)) { lowest = bottom; highest = top; }

                double heightValue = highest - lowest;
                // A fragment is skipped when its height is at most the tolerance or within 1 mm of
                // the last dimensioned height, so a run of equal fragments gets only one
                // dimension.
                if (heightValue <= tolerance || (previous.HasValue && Math.Abs(previous.Value - heightValue) < 1 * Mm)) continue;
                previous = heightValue;
                // The dimension stands 180 mm left of the fragment start, with two short
                // horizontal detail lines as its references.
                double outsideX = ox + start - 180 * Mm;
                ReferenceArray references = new ReferenceArray();
                try
                {
                    foreach (double height in new[] { lowest, highest })
                        references.Append(document.Create.NewDetailCurve(view, Line.CreateBound(new XYZ(outsideX - 25 * Mm, height, 0), new XYZ(outsideX + 80 * Mm, height, 0))).GeometryCurve.Reference);
                    document.Create.NewDimension(view, Line.CreateBound(new XYZ(outsideX, lowest, 0), new XYZ(outsideX, highest, 0)), references);
                }
                catch { }
            }
        }

        // Dimension chain of the post positions, grouping equal spacings; returns the lowest y used.
        private static double Annotate(Document document, ViewDrafting view, List<double> fragments, List<double> positions, double ox, double baseY)
        {
            double tolerance = document.Application.ShortCurveTolerance;
            List<double> posts = new List<double>();
            // Posts are sorted, and any post within tolerance of the previous kept post is dropped
            // as a duplicate.
            foreach (double along in positions.OrderBy(x => x)) if (posts.Count == 0 || along - posts[posts.Count - 1] > tolerance) posts.Add(along);
            double y = baseY - 350 * Mm;
            if (posts.Count == 0) return y;

            List<double> stations = new List<double> { 0.0 };
            List<string> labels = new List<string>();
            // A first post at the start is snapped to 0 so that it coincides with the chain's
            // first station instead of adding a zero-length segment.
            if (posts[0] > tolerance) { stations.Add(posts[0]); labels.Add(null); }
            else posts[0] = 0;

            CultureInfo culture = CultureInfo.GetCultureInfo("ru-RU");
            int start = 0;
            while (start + 1 < posts.Count)
            {
                double spacing = posts[start + 1] - posts[start];
                int end = start + 1;
                // A run of equal spacings does not go past the next fragment station after the
                // run's first post; FirstOrDefault gives 0 when none lies beyond it.
                double breakStart = fragments.FirstOrDefault(x => x > posts[start] + tolerance);
                while (end + 1 < posts.Count && posts[end + 1] <= breakStart + tolerance && Math.Abs(posts[end + 1] - posts[end] - spacing) < 0.1 * Mm) end++;
                stations.Add(posts[end]);
                // Example: posts at 0, 1000, 2000 and 3000 mm give the label 1000 × 3 = 3000. A
                // single spacing keeps the measured value.
                labels.Add(end - start == 1 ? null : string.Format(culture, "{0:0.#} × {1} = {2:0.#}", spacing / Mm, end - start, (posts[end] - posts[start]) / Mm));
                start = end;
            }

            double fragmentEnd = fragments[fragments.Count - 1];
            // A last segment to the path end is added when the last post stops short of it.
            if (fragmentEnd - stations[stations.Count - 1] > tolerance) { stations.Add(fragmentEnd); labels.Add(null); }
            StationDimension(document, view, stations, ox, y, labels);
            return y - 150 * Mm;
        }

        // Linear dimension of the given stations, with optional segment text overrides.
        private static void StationDimension(Document document, ViewDrafting view, List<double> stations, double ox, double y, List<string> labels)
        {
            // A dimension needs at least two references, and each one is a 50 mm vertical tick at
            // its station.
            if (stations.Count < 2) return;
            try
            {
                ReferenceArray references = new ReferenceArray();
                foreach (double station in stations)
                {
                    double x = ox + station;
                    references.Append(document.Create.NewDetailCurve(view, Line.CreateBound(new XYZ(x, y - 25 * Mm, 0), new XYZ(x, y + 25 * Mm, 0))).GeometryCurve.Reference);
                }

                Dimension dimension = document.Create.NewDimension(view, Line.CreateBound(new XYZ(ox + stations[0], y, 0), new XYZ(ox + stations[stations.Count - 1], y, 0)), references);
                if (labels == null || dimension == null) return;
                // With two stations the dimension has one value and no segments, so the override
                // is set on the dimension itself.
                if (stations.Count == 2) { if (labels[0] != null) dimension.ValueOverride = labels[0]; }
                else
                {
                    for (int i = 0; i < labels.Count; i++) if (labels[i] != null) dimension.Segments[i].ValueOverride = labels[i];
                    // Regenerate runs after the overrides are set and before the segments' values
                    // and text positions are read.
                    document.Regenerate();
                    for (int i = 0; i < labels.Count; i++)
                    {
                        DimensionSegment segment = dimension.Segments[i];
                        string label = labels[i] ?? segment.ValueString ?? "";
                        double unit = Mm * view.Scale;
                        // Estimated width: 1.5 paper mm per character plus 1, times the scale. For
                        // example, three characters at scale 20 give 110 mm; shorter segments have
                        // their text moved.
                        double width = (label.Length * 1.5 + 1) * unit;
                        if (stations[i + 1] - stations[i] >= width || !segment.IsTextPositionAdjustable()) continue;
                        XYZ original = segment.TextPosition;
                        // Text of the first segment moves to the left of the first station and
                        // text of the last moves to the right of the last station; text of
                        // interior segments drops 4 paper mm.
                        if (i == 0 || i == labels.Count - 1)
                        {
                            bool endRun = i == 0;
                            double wallX = ox + (endRun ? stations[0] : stations[stations.Count - 1]);
                            double clear = width / 2 + 2 * unit;
                            segment.TextPosition = new XYZ(wallX + (endRun ? -clear : clear), original.Y, original.Z);
                        }
                        else segment.TextPosition = original - XYZ.BasisY * (4 * unit);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns sorted positions into spacing runs. Example: 0, 1000, 2000 and 2500 mm give
        /// "2×1000; 500". Fewer than two positions give an empty string.
        /// </summary>
        private static string Steps(List<double> positions)
        {
            List<string> parts = new List<string>();
            double? current = null;
            int count = 0;
            for (int index = 1; index <= positions.Count; index++)
            {
                // Spacings are rounded to 0.1 mm, and a run continues while the next spacing is
                // within 1 mm of the current one.
                double? spacing = index < positions.Count ? (double?)(Math.Round((positions[index] - positions[index - 1]) / Mm * 10) / 10) : null;
                if (spacing.HasValue && current.HasValue && Math.Abs(spacing.Value - current.Value) < 1.0) { count++; continue; }
                if (current.HasValue) parts.Add((count > 1 ? count + "×" : "") + current.Value.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")));
                current = spacing; count = 1;
            }
            return string.Join("; ", parts);
        }

        // 5 mm title text; reuses a matching text type if the project has one.
        private static void DrawTitle(Document document, View view, XYZ point, string text)
        {
            List<TextNoteType> all = new FilteredElementCollector(document).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            List<TextNoteType> ordinary = all.Where(t => !IsRedText(t)).ToList();
            // A text size within 0.01 mm of 5 mm counts as a match; red types are never used.
            TextNoteType title = ordinary.FirstOrDefault(t => { Parameter w = t.get_Parameter(BuiltInParameter.TEXT_SIZE); return w != null && Math.Abs(w.AsDouble() - 5 * Mm) < 0.01 * Mm; });
            if (title == null)
            {
                TextNoteType first = ordinary.FirstOrDefault();
                // With no ordinary text type to copy, the title is left out.
                if (first == null) return;
                string name = EvdefenProduct.Name + " - Заголовок 5 мм";
                while (all.Any(t => t.Name == name)) name += "_";
                title = (TextNoteType)first.Duplicate(name);
                title.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(5 * Mm);
            }
            TextNoteOptions options = new TextNoteOptions(title.Id) { HorizontalAlignment = HorizontalTextAlignment.Center };
            TextNote.Create(document, view.Id, point, text, options);
        }

        // Round to 0.2 mm so the same edge arrives with one key from either direction.
        private static string Key(double a1, double h1, double a2, double h2)
        {
            // Example: segments from (0,0) to (1,1) and from (1,1) to (0,0) round to the same grid
            // cells, and the ordering picks the same first endpoint for both.
            long ra = (long)Math.Round(a1 / (0.2 * Mm)), rh = (long)Math.Round(h1 / (0.2 * Mm)), sa = (long)Math.Round(a2 / (0.2 * Mm)), sh = (long)Math.Round(h2 / (0.2 * Mm));
            return (ra < sa || (ra == sa && rh <= sh)) ? ra + "," + rh + "," + sa + "," + sh : sa + "," + sh + "," + ra + "," + rh;
        }

        // Non-empty solids nested in families and shared-geometry instances.
        private static IEnumerable<Solid> Solids(GeometryElement geometry)
        {
            foreach (GeometryObject item in geometry)
            {
                // Solids with no faces are skipped, and geometry instances are searched
                // recursively in their instance coordinates.
                if (item is Solid solid && solid.Faces.Size > 0) yield return solid;
                else if (item is GeometryInstance instance)
                    foreach (Solid nested in Solids(instance.GetInstanceGeometry())) yield return nested;
            }
        }

        /// <summary>
        /// Lays the railing's plan curves end to end; a station is the distance from the path
        /// start, and _start holds each curve's starting station.
        /// </summary>
        private sealed class Path
        {
            public double Length;
            public double BaseHeight;
            private readonly List<Curve> _curves = new List<Curve>();
            private readonly List<double> _start = new List<double>();

            public Path(IEnumerable<Curve> curves)
            {
                foreach (Curve curve in curves)
                {
                    _curves.Add(curve);
                    _start.Add(Length);
                    Length += curve.Length;
                }
            }

            public int Count => _curves.Count;
            public bool HasArc => _curves.Any(curve => curve is Arc);
            public double StartOf(int index) => _start[index];

            public IEnumerable<(double start, double end, double radius)> Arcs()
            {
                for (int i = 0; i < _curves.Count; i++) if (_curves[i] is Arc arc) yield return (_start[i], _start[i] + arc.Length, arc.Radius);
            }

            public List<double> FragmentStations()
            {
                // Example: a 2 ft line joined at a turn to a 3 ft line gives stations 0, 2 and 5;
                // Distinct merges an arc end that is also a corner.
                return Arcs().SelectMany(arc => new[] { arc.start, arc.end }).Concat(Corners().Select(corner => corner.Key))
                    .Concat(new[] { 0.0, Length }).Distinct().OrderBy(x => x).ToList();
            }

            /// <summary>
            /// Finds the curve nearest to the point. Lines and horizontal arcs are measured in
            /// plan, other curves in 3D through curve.Project. Height is always the point's Z, and
            /// the station is clamped to the nearest curve's span.
            /// </summary>
            public void Project(XYZ point, out double along, out double height)
            {
                along = 0.0; height = point.Z;
                double best = double.MaxValue;
                for (int i = 0; i < _curves.Count; i++)
                {
                    Curve curve = _curves[i];
                    double candidateAlong, candidateHeight, distance;
                    if (curve is Line line)
                    {
                        XYZ from = line.GetEndPoint(0), to = line.GetEndPoint(1);
                        double dx = to.X - from.X, dy = to.Y - from.Y;
                        double denominator = dx * dx + dy * dy;
                        // raw is the plan projection parameter of the point on the line; a line
                        // with no plan length gives 0.
                        double raw = denominator < 1e-12 ? 0 : ((point.X - from.X) * dx + (point.Y - from.Y) * dy) / denominator;
                        double t = Math.Max(0.0, Math.Min(1.0, raw));
                        double px = from.X + dx * t, py = from.Y + dy * t;
                        distance = Math.Sqrt((point.X - px) * (point.X - px) + (point.Y - py) * (point.Y - py));
                        // The station uses the line's full length, so on a sloped line the plan
                        // parameter is scaled by the 3D length.
                        candidateAlong = _start[i] + line.Length * raw;
                        candidateAlong = Math.Max(_start[i], Math.Min(_start[i] + line.Length, candidateAlong));
                        candidateHeight = point.Z;
                    }
                    else if (curve is Arc arc && Math.Abs(arc.Normal.Z) > 0.9999999999)
                    {
                        double raw = ProjectPlanArc(arc, point, out distance);
                        candidateAlong = _start[i] + raw;
                        candidateHeight = point.Z;
                    }
                    else
                    {
                        IntersectionResult nearest = curve.Project(point);
                        if (nearest == null) continue;
                        distance = nearest.Distance;
                        candidateAlong = _start[i] + curve.ComputeNormalizedParameter(nearest.Parameter) * curve.Length;
                        candidateHeight = point.Z;
                    }
                    // On equal distances the earlier curve wins.
                    if (distance < best) { best = distance; along = candidateAlong; height = candidateHeight; }
                }
            }

            // Exact planar arc distance. Outside the sweep interval the distance is to whichever
            // end is nearer; inside, it is |dist(center,point) - R|.
            private static double ProjectPlanArc(Arc arc, XYZ point, out double distance)
            {
                XYZ center = arc.Center;
                XYZ a = arc.GetEndPoint(0), b = arc.GetEndPoint(1);
                XYZ u = a - center, v = point - center;
                double rho = PlanDistance(center, point);
                if (rho > 1e-9)
                {
                    // The angle from the start point to the point, measured in the arc's own
                    // direction; the sign of Normal.Z handles arcs that run clockwise. Example: a
                    // quarter turn on a 2 ft radius gives a station of about 3.14 ft.
                    double sweep = Math.Atan2(Math.Sign(arc.Normal.Z) * (u.X * v.Y - u.Y * v.X), u.X * v.X + u.Y * v.Y);
                    if (sweep < 0) sweep += 2 * Math.PI;
                    double along = sweep * arc.Radius;
                    if (along <= arc.Length)
                    {
                        distance = Math.Abs(rho - arc.Radius);
                        return along;
                    }
                }
                double distanceToA = PlanDistance(a, point), distanceToB = PlanDistance(b, point);
                distance = Math.Min(distanceToA, distanceToB);
                // Outside the sweep, or at the centre itself, the station snaps to the nearer arc
                // end.
                return distanceToA <= distanceToB ? 0 : arc.Length;
            }

            private static double PlanDistance(XYZ a, XYZ b)
            {
                double x = a.X - b.X, y = a.Y - b.Y;
                return Math.Sqrt(x * x + y * y);
            }

            // Station of each joint between curves -> turn angle in degrees.
            public List<KeyValuePair<double, double>> Corners()
            {
                List<KeyValuePair<double, double>> corners = new List<KeyValuePair<double, double>>();
                for (int i = 1; i < _curves.Count; i++)
                {
                    // Unit tangents at the end of the previous curve and at the start of the next.
                    XYZ before = Unit(_curves[i - 1].ComputeDerivatives(1.0, true).BasisX);
                    XYZ after = Unit(_curves[i].ComputeDerivatives(0.0, true).BasisX);
                    // The dot product is clamped before Acos to guard against rounding;
                    // perpendicular tangents give 90.
                    double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, before.DotProduct(after)))) * 180 / Math.PI;
                    if (angle > 1e-3) corners.Add(new KeyValuePair<double, double>(_start[i], angle));
                }

                return corners;
            }

            /// <summary>
            /// A zero-length derivative falls back to BasisX so that Normalize is never called on
            /// it.
            /// </summary>
            private static XYZ Unit(XYZ v) { return v.GetLength() < 1e-9 ? XYZ.BasisX : v.Normalize(); }
        }

        /// <summary>
        /// Placement of one drawn railing: Ox is its left x, MinY and MaxY are shifted height
        /// bounds, and EndY is the height the next railing docks onto.
        /// </summary>
        private sealed class Block
        {
            public int Id;
            public Path Path;
            public string Title;
            public List<double> PostStations;
            public double Ox, MinY, MaxY, EndY;
        }
    }
}
