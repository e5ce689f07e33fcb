/*
 * Highlights discrepancy volumes between the AR and KR monoliths in Revit views by registering a
 * single DirectContext3D server that draws translucent faces, opaque edges and 7-segment place
 * numbers. Show must run first: it registers the shared static instance, turns rows and optional
 * context meshes into colored items, computes the scene outline and groups rows by place into
 * labels, and drops every cached buffer. Revit then calls CanExecute and RenderScene for each
 * view. RenderScene lazily builds vertex and index batches per view, filtering items for flat
 * views, and caches them until the next Show or Clear. Label geometry is cached separately and
 * depends on the view's orientation. A rendering failure is logged and followed by Clear, which
 * hides the graphics without unregistering the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Evdefen.Commands.Collisions;

namespace Evdefen.Commands.MonolithCheck
{
    /// <summary>
    /// Объёмы расхождения АР и КЖ подсвечиваются прямо на виде прозрачной
    /// цветной заливкой, сами элементы остаются видны.
    /// Геометрия кэшируется на вид и рисуется через IDirectContext3DServer.
    /// </summary>
    internal sealed class MonolithDiffGraphics : IDirectContext3DServer
    {
        /// <summary>
        /// Fixed id returned by GetServerId and added to the service's active list in Register, so
        /// the two must stay the same value.
        /// </summary>
        private static readonly Guid ServerId =
            new Guid("3F1E9C62-8B4D-4E7A-9C51-6A2D0B7E4F13");

        // Только-АР красный, только-КЖ зелёный; у контекстных объёмов — нейтральные.
        private static readonly ColorWithTransparency ArFace =
            new ColorWithTransparency(230, 40, 40, 70);
        private static readonly ColorWithTransparency KrFace =
            new ColorWithTransparency(40, 170, 70, 70);
        private static readonly ColorWithTransparency ArEdge =
            new ColorWithTransparency(150, 0, 0, 0);
        private static readonly ColorWithTransparency KrEdge =
            new ColorWithTransparency(0, 110, 30, 0);
        /// <summary>
        /// Orange edges mark meshes that have lines but no triangles, so such a volume is drawn as
        /// a wireframe only.
        /// </summary>
        private static readonly ColorWithTransparency FailedEdge =
            new ColorWithTransparency(255, 140, 0, 0);
        /// <summary>
        /// The fourth constructor argument is transparency, where 0 is opaque: edges are opaque,
        /// difference faces are partly see-through, and context faces at 175 are fainter still.
        /// </summary>
        private static readonly ColorWithTransparency ContextFace =
            new ColorWithTransparency(170, 170, 170, 175);
        private static readonly ColorWithTransparency ContextEdge =
            new ColorWithTransparency(90, 90, 90, 0);
        private static readonly ColorWithTransparency LabelColor =
            new ColorWithTransparency(20, 20, 20, 0);
        /// <summary>
        /// One number per place, drawn at the centre of the combined bounding box of all rows with
        /// that place.
        /// </summary>
        private sealed class PlaceLabel
        {
            public XYZ Position;
            public string Text;
        }

        /// <summary>
        /// Read on every opaque pass, so toggling it takes effect on the next redraw without
        /// rebuilding any cache.
        /// </summary>
        public static bool ShowLabels = true;

        /// <summary>
        /// Pairs a mesh with its colors and an axis-aligned box over all triangle and line
        /// vertices; the box feeds the flat-view visibility filter.
        /// </summary>
        private sealed class Item
        {
            public Item(MonolithMesh mesh, ColorWithTransparency face, ColorWithTransparency edge)
            {
                Mesh = mesh;
                Face = face;
                Edge = edge;
                var pts = mesh.Triangles.Concat(mesh.Lines).ToList();
                // A mesh with no points gets a zero box at the origin instead of letting Min or
                // Max throw on an empty sequence.
                Min = pts.Count == 0 ? XYZ.Zero : new XYZ(
                    pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
                Max = pts.Count == 0 ? XYZ.Zero : new XYZ(
                    pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
            }
            public MonolithMesh Mesh { get; }
            public ColorWithTransparency Face { get; }
            public ColorWithTransparency Edge { get; }
            public XYZ Min { get; }
            public XYZ Max { get; }
        }

        /// <summary>
        /// Created once by Register and reused by every later Show; Clear only empties its state.
        /// </summary>
        private static MonolithDiffGraphics _instance;
        private List<Item> _items = new List<Item>();
        private List<PlaceLabel> _labels = new List<PlaceLabel>();
        /// <summary>
        /// Every real key contains '|' separators, so resetting this to an empty string forces
        /// LabelBatches to rebuild on the next draw.
        /// </summary>
        private string _labelKey = "";
        private List<Batch> _labelBatches = new List<Batch>();
        private Document _document;
        /// <summary>
        /// One box over all items, returned for every view whether or not the view filters items.
        /// </summary>
        private Outline _outline;

        // Буферы кэшируются на вид и перестраиваются только при смене набора.
        private readonly Dictionary<int, (List<Batch> faces, List<Batch> edges)> _batches =
            new Dictionary<int, (List<Batch> faces, List<Batch> edges)>();

        /// <summary>
        /// Rows without a mesh are dropped entirely, so they get neither geometry nor a label.
        /// </summary>
        public static void Show(Document document, IEnumerable<MonolithDiscrepancy> rows,
            IEnumerable<MonolithMesh> context = null)
        {
            var server = Register();
            var visible = rows.Where(r => r.Mesh != null).ToList();
            var items = new List<Item>();
            foreach (var c in context ?? Enumerable.Empty<MonolithMesh>())
                items.Add(new Item(c, ContextFace, ContextEdge));
            foreach (var r in visible)
            {
                // Face color follows the side; the edge color switches to FailedEdge when the mesh
                // has no triangles.
                items.Add(new Item(
                    r.Mesh,
                    r.Side == MonolithSide.Ar ? ArFace : KrFace,
                    r.Mesh.Triangles.Count == 0
                        ? FailedEdge
                        : (r.Side == MonolithSide.Ar ? ArEdge : KrEdge)));
            }
            server._document = document;
            server._items = items;
            // Clearing the per-view cache and the label key makes the next RenderScene rebuild
            // everything from the new items.
            server._batches.Clear();
            server._outline = Bounds(items);
            // Only places above zero get labels. Example: two rows with place 3 spanning X 0–2 and
            // 4–6 give a label at X = 3, the middle of 0–6.
            server._labels = visible.Where(r => r.Place > 0).GroupBy(r => r.Place)
                .Select(g => new PlaceLabel
                {
                    Text = g.Key.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Position = new XYZ(
                        (g.Min(r => r.Min.X) + g.Max(r => r.Max.X)) / 2,
                        (g.Min(r => r.Min.Y) + g.Max(r => r.Max.Y)) / 2,
                        (g.Min(r => r.Min.Z) + g.Max(r => r.Max.Z)) / 2),
                }).ToList();
            server._labelKey = "";
        }

        /// <summary>
        /// Safe before any Show; with items emptied and document null, CanExecute returns false,
        /// which hides the graphics while the server stays registered.
        /// </summary>
        public static void Clear()
        {
            if (_instance == null) return;
            _instance._items = new List<Item>();
            _instance._labels = new List<PlaceLabel>();
            _instance._labelKey = "";
            _instance._document = null;
            _instance._batches.Clear();
        }

        /// <summary>
        /// Adds the server to the DirectContext3D service and appends its id to the active list,
        /// otherwise Revit would not call it.
        /// </summary>
        private static MonolithDiffGraphics Register()
        {
            if (_instance != null) return _instance;
            _instance = new MonolithDiffGraphics();
            var service = (MultiServerService)ExternalServiceRegistry.GetService(
                ExternalServices.BuiltInExternalServices.DirectContext3DService);
            service.AddServer(_instance);
            var active = service.GetActiveServerIds();
            // The check keeps repeated registration from adding the id twice.
            if (!active.Contains(ServerId)) active.Add(ServerId);
            service.SetActiveServers(active);
            return _instance;
        }

        public Guid GetServerId() => ServerId;

        public ExternalServiceId GetServiceId() =>
            ExternalServices.BuiltInExternalServices.DirectContext3DService;

        public string GetName() => EvdefenProduct.Name + ": сверка АР–КЖ";
        public string GetVendorId() => "Evdefen";
        public string GetDescription() => "Подсветка объёмов расхождения монолита АР и КЖ";
        public string GetApplicationId() => "";
        public string GetSourceId() => "";
        public bool UsesHandles() => false;
        /// <summary>
        /// Returning true makes Revit call RenderScene in both passes; RenderScene draws faces in
        /// the transparent pass and edges and labels in the other.
        /// </summary>
        public bool UseInTransparentPass(View view) => true;

        // Видна только в 3D- и плоских видах документа, для которого создана сверка.
        public bool CanExecute(View view)
        {
            // Also false before the first Show and after Clear, and always false for view
            // templates.
            if (_items.Count == 0 || _document == null) return false;
            if (!(view is View3D) && !MonolithViewScope.IsFlatView(view)) return false;
            return !view.IsTemplate && view.Document.Equals(_document);
        }

        public Outline GetBoundingBox(View view) => _outline;

        public void RenderScene(View view, DisplayStyle displayStyle)
        {
            try
            {
                // All 3D views share key -1 because they are never filtered; each flat view gets
                // its own entry.
                int viewId = view is View3D ? -1 : view.Id.IntegerValue;
                if (!_batches.TryGetValue(viewId, out var batches))
                {
                    // A null filter means no filtering: a 3D view, or a flat view for which
                    // VisibleFilter returns null, uses every item.
                    var visible = view is View3D ? null : MonolithViewScope.VisibleFilter(view);
                    var current = visible == null
                        ? _items
                        : _items.Where(i => visible(i.Min, i.Max))
                            .ToList();
                    // Faces and edges are built together on the first pass that needs them, so the
                    // second pass reads the cache.
                    _batches[viewId] = batches = (BuildFaces(current), BuildEdges(current));
                }

                foreach (var batch in DrawContext.IsTransparentPass() ? batches.faces : batches.edges)
                    batch.Flush();
                // Labels are drawn only in the opaque pass, so they are never blended with the
                // faces.
                if (ShowLabels && _labels.Count > 0 && !DrawContext.IsTransparentPass())
                    foreach (var batch in LabelBatches(view))
                        batch.Flush();
            }
            catch (Exception ex)
            {
                // Clearing after the error stops Revit from failing again on every redraw.
                EvdefenLogger.Error("Сверка АР–КЖ: отрисовка разницы", ex);
                Clear();
            }
        }

        /// <summary>
        /// Each triangle gets its own three vertices sharing one normal (flat shading), and the
        /// triangle count comes from Normals, three Triangles points per normal.
        /// </summary>
        private static List<Batch> BuildFaces(List<Item> items)
        {
            var triangles = new List<(XYZ, XYZ, XYZ, XYZ, ColorWithTransparency)>();
            foreach (var item in items)
            {
                var color = item.Face;
                var mesh = item.Mesh;
                for (int t = 0; t < mesh.Normals.Count; t++)
                    triangles.Add((mesh.Triangles[3 * t], mesh.Triangles[3 * t + 1],
                        mesh.Triangles[3 * t + 2], mesh.Normals[t], color));
            }

            var batches = new List<Batch>();
            // Chunks restart vertex and index numbering at 0. Example: 45000 triangles give
            // batches of 20000, 20000 and 5000; an empty list gives no batches.
            for (int offset = 0; offset < triangles.Count; offset += MaxTrianglesPerBatch)
            {
                var chunk = triangles.Skip(offset).Take(MaxTrianglesPerBatch).ToList();
                int vertexCount = chunk.Count * 3;
                var vertices = new VertexBuffer(vertexCount *
                    VertexPositionNormalColored.GetSizeInFloats());
                vertices.Map(vertexCount * VertexPositionNormalColored.GetSizeInFloats());
                var stream = vertices.GetVertexStreamPositionNormalColored();
                foreach (var tri in chunk)
                {
                    stream.AddVertex(new VertexPositionNormalColored(tri.Item1, tri.Item4, tri.Item5));
                    stream.AddVertex(new VertexPositionNormalColored(tri.Item2, tri.Item4, tri.Item5));
                    stream.AddVertex(new VertexPositionNormalColored(tri.Item3, tri.Item4, tri.Item5));
                }
                vertices.Unmap();

                var indices = new IndexBuffer(chunk.Count * IndexTriangle.GetSizeInShortInts());
                indices.Map(chunk.Count * IndexTriangle.GetSizeInShortInts());
                var indexStream = indices.GetIndexStreamTriangle();
                for (int t = 0; t < chunk.Count; t++)
                    indexStream.AddTriangle(new IndexTriangle(3 * t, 3 * t + 1, 3 * t + 2));
                indices.Unmap();

                // Three indices per triangle, and the primitive count is the triangle count of
                // this chunk.
                batches.Add(new Batch(vertices, vertexCount, indices, chunk.Count * 3,
                    VertexFormatBits.PositionNormalColored,
                    PrimitiveType.TriangleList, chunk.Count));
            }
            return batches;
        }

        /// <summary>
        /// Lines holds consecutive point pairs; a trailing unpaired point is ignored by the i + 1
        /// bound.
        /// </summary>
        private static List<Batch> BuildEdges(List<Item> items)
        {
            var lines = new List<(XYZ, XYZ, ColorWithTransparency)>();
            foreach (var item in items)
                for (int i = 0; i + 1 < item.Mesh.Lines.Count; i += 2)
                    lines.Add((item.Mesh.Lines[i], item.Mesh.Lines[i + 1], item.Edge));

            return BuildLineBatches(lines);
        }

        /// <summary>Сегменты цифр 7-сегментного шрифта для номеров мест.</summary>
        private static readonly string[] DigitSegments =
        {
            "abcdef", "bc", "abged", "abgcd", "fgbc", "afgcd", "afgedc", "abc", "abcdefg",
            "abcdfg"
        };

        /// <summary>
        /// The cache key combines the view id with the right and up directions rounded to 0.05, so
        /// small camera turns reuse the labels. Example: X 0.973 becomes Round(19.46) / 20 = 0.95.
        /// There is a single cache slot, so switching views rebuilds it.
        /// </summary>
        private List<Batch> LabelBatches(View view)
        {
            var right = view.RightDirection;
            var up = view.UpDirection;
            Func<XYZ, string> quant = v => string.Format(
                System.Globalization.CultureInfo.InvariantCulture, "{0:0.00},{1:0.00},{2:0.00}",
                Math.Round(v.X * 20) / 20, Math.Round(v.Y * 20) / 20, Math.Round(v.Z * 20) / 20);
            var key = view.Id.IntegerValue + "|" + quant(right) + "|" + quant(up);
            if (key != _labelKey)
            {
                _labelKey = key;
                _labelBatches = BuildLabels(view, right, up);
            }
            return _labelBatches;
        }

        private List<Batch> BuildLabels(View view, XYZ right, XYZ up)
        {
            // Height is in feet, 304.8 mm each. Example: a 55 ft scene gives 55 / 110 = 0.5 ft
            // (about 152 mm), within the clamp; a plan at scale 100 gives 250 mm, about 0.82 ft.
            double h;
            if (view is View3D)
            {
                var size = _outline.MaximumPoint - _outline.MinimumPoint;
                // высота цифр — от 100 до 700 мм в зависимости от размера сцены
                h = Math.Min(Math.Max(Math.Max(size.X, Math.Max(size.Y, size.Z)) / 110, 100 / 304.8),
                    700 / 304.8);
            }
            else
            {
                // план: 2,5 мм на листе с учётом масштаба вида
                h = Math.Max(view.Scale, 1) * 2.5 / 304.8;
            }
            var visible = view is View3D ? null : MonolithViewScope.VisibleFilter(view);
            var lines = new List<(XYZ, XYZ, ColorWithTransparency)>();
            var placed = new List<(double X, double Y, double Hw, double Hh)>();
            // короткие номера размещаются первыми
            foreach (var lbl in _labels.OrderBy(l => l.Text.Length).ThenBy(l => l.Text))
            {
                // A label point is tested as a zero-size box, so labels outside the flat view's
                // scope are skipped.
                if (visible != null && !visible(lbl.Position, lbl.Position)) continue;
                // Half-width is the text width (0.6h per digit, 0.3h per gap) halved plus a 0.25h
                // margin; "12" gives (1.2 + 0.3)h / 2 + 0.25h = 1.0h. Half-height 0.75h adds the
                // same margin to h / 2.
                double hw = (lbl.Text.Length * 0.6 + (lbl.Text.Length - 1) * 0.3) * h / 2 + 0.25 * h;
                double hh = h * 0.75;
                // Label positions are compared in view-plane coordinates, so overlap is judged as
                // seen on screen.
                double px = lbl.Position.DotProduct(right), py = lbl.Position.DotProduct(up);
                double sx = 0, sy = 0;
                bool free = false;
                // Ring 0 tries the label's own spot, then rings 1–8 try eight directions 45° apart
                // at ring × 2.2 half-sizes. The first spot whose box overlaps no placed box wins;
                // if none is free, sx and sy stay 0 and the label overlaps in place.
                for (int ring = 0; ring <= 8 && !free; ring++)
                {
                    int steps = ring == 0 ? 1 : 8;
                    for (int k = 0; k < steps && !free; k++)
                    {
                        double angle = k * Math.PI / 4;
                        double cx = ring == 0 ? 0 : Math.Cos(angle) * ring * hw * 2.2;
                        double cy = ring == 0 ? 0 : Math.Sin(angle) * ring * hh * 2.2;
                        if (placed.Any(p => Math.Abs(p.X - (px + cx)) < p.Hw + hw &&
                                            Math.Abs(p.Y - (py + cy)) < p.Hh + hh))
                            continue;
                        sx = cx;
                        sy = cy;
                        free = true;
                    }
                }
                // The chosen box is recorded so later labels avoid it.
                placed.Add((px + sx, py + sy, hw, hh));
                var center = lbl.Position + right * sx + up * sy;
                if (sx != 0 || sy != 0)
                {
                    // выноска от элемента к смещённому номеру, до края рамки
                    double len = Math.Sqrt(sx * sx + sy * sy);
                    // d is the distance from the label centre to its frame edge along the leader
                    // direction; the 1e-6 floor avoids division by zero when the offset is purely
                    // horizontal or vertical.
                    double d = Math.Min(hw / Math.Max(Math.Abs(sx / len), 1e-6),
                        hh / Math.Max(Math.Abs(sy / len), 1e-6));
                    // Example: an offset of 2.2hw to the right gives len = 2.2hw and d = hw, so
                    // the leader ends at the frame's left edge.
                    var near = center - (right * sx + up * sy) * (Math.Min(d, len) / len);
                    lines.Add((lbl.Position, near, LabelColor));
                }
                AddText(lines, center, lbl.Text, right, up, h);
            }
            return BuildLineBatches(lines);
        }

        /// <summary>
        /// Digits sit in w × h cells with a 0.3h gap, centred on the given point; non-digit
        /// characters are skipped but keep their slot.
        /// </summary>
        private static void AddText(List<(XYZ, XYZ, ColorWithTransparency)> lines, XYZ center,
            string text, XYZ right, XYZ up, double h)
        {
            double w = 0.6 * h, gap = 0.3 * h;
            double x0 = -(text.Length * w + (text.Length - 1) * gap) / 2;
            double y0 = -h / 2;
            // Thickness is 3.5% of the height and sets the offset of the extra parallel strokes.
            double thick = 0.035 * h;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] < '0' || text[i] > '9') continue;
                double ox = x0 + i * (w + gap);
                // Digit values 0–9 index DigitSegments directly; the range check above guarantees
                // the index is valid.
                string segs = DigitSegments[text[i] - '0'];
                foreach (char s in segs)
                {
                    double x1, y1, x2, y2;
                    switch (s)
                    {
                        case 'a': x1 = 0; y1 = h; x2 = w; y2 = h; break;            // верх
                        case 'b': x1 = w; y1 = h; x2 = w; y2 = h / 2; break;        // верх-право
                        case 'c': x1 = w; y1 = h / 2; x2 = w; y2 = 0; break;        // низ-право
                        case 'd': x1 = 0; y1 = 0; x2 = w; y2 = 0; break;            // низ
                        case 'e': x1 = 0; y1 = 0; x2 = 0; y2 = h / 2; break;        // низ-лево
                        case 'f': x1 = 0; y1 = h / 2; x2 = 0; y2 = h; break;        // верх-лево
                        // Any letter not listed, in practice 'g', is the middle bar.
                        default: x1 = 0; y1 = h / 2; x2 = w; y2 = h / 2; break;     // среднее
                    }
                    // сегмент как три параллельные линии — заметно толще на экране
                    foreach (var off in new[] { new[] { 0.0, 0.0 }, new[] { thick, 0.0 },
                                                new[] { 0.0, thick } })
                        lines.Add((center + right * (ox + x1 + off[0]) + up * (y0 + y1 + off[1]),
                            center + right * (ox + x2 + off[0]) + up * (y0 + y2 + off[1]),
                            LabelColor));
                }
            }
        }

        /// <summary>
        /// Two vertices per line with per-vertex color; each batch holds up to 30000 lines, so
        /// 60000 vertices.
        /// </summary>
        private static List<Batch> BuildLineBatches(List<(XYZ, XYZ, ColorWithTransparency)> lines)
        {
            var batches = new List<Batch>();
            for (int offset = 0; offset < lines.Count; offset += MaxLinesPerBatch)
            {
                var chunk = lines.Skip(offset).Take(MaxLinesPerBatch).ToList();
                int vertexCount = chunk.Count * 2;
                var vertices = new VertexBuffer(vertexCount *
                    VertexPositionColored.GetSizeInFloats());
                vertices.Map(vertexCount * VertexPositionColored.GetSizeInFloats());
                var stream = vertices.GetVertexStreamPositionColored();
                foreach (var line in chunk)
                {
                    stream.AddVertex(new VertexPositionColored(line.Item1, line.Item3));
                    stream.AddVertex(new VertexPositionColored(line.Item2, line.Item3));
                }
                vertices.Unmap();

                var indices = new IndexBuffer(chunk.Count * IndexLine.GetSizeInShortInts());
                indices.Map(chunk.Count * IndexLine.GetSizeInShortInts());
                var indexStream = indices.GetIndexStreamLine();
                for (int i = 0; i < chunk.Count; i++)
                    indexStream.AddLine(new IndexLine(2 * i, 2 * i + 1));
                indices.Unmap();

                batches.Add(new Batch(vertices, vertexCount, indices, chunk.Count * 2,
                    VertexFormatBits.PositionColored,
                    PrimitiveType.LineList, chunk.Count));
            }
            return batches;
        }

        /// <summary>
        /// With no points the outline collapses to a single point at the origin.
        /// </summary>
        private static Outline Bounds(List<Item> items)
        {
            var points = items.SelectMany(i => i.Mesh.Triangles.Concat(i.Mesh.Lines)).ToList();
            if (points.Count == 0) return new Outline(XYZ.Zero, XYZ.Zero);
            return new Outline(
                new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
        }

        // Большие наборы режутся на буферы по 20000 треугольников / 30000 линий.
        private const int MaxTrianglesPerBatch = 20000;
        private const int MaxLinesPerBatch = 30000;

        /// <summary>
        /// Owns one vertex and index buffer pair; VertexFormat and EffectInstance are built from
        /// the same format bits, so they match the vertex layout written into the buffers.
        /// </summary>
        private sealed class Batch
        {
            private readonly VertexBuffer _vertices;
            private readonly int _vertexCount;
            private readonly IndexBuffer _indices;
            private readonly int _indexCount;
            private readonly VertexFormat _format;
            private readonly EffectInstance _effect;
            private readonly PrimitiveType _type;
            private readonly int _primitiveCount;

            public Batch(VertexBuffer vertices, int vertexCount, IndexBuffer indices,
                int indexCount, VertexFormatBits format, PrimitiveType type, int primitiveCount)
            {
                _vertices = vertices;
                _vertexCount = vertexCount;
                _indices = indices;
                _indexCount = indexCount;
                _format = new VertexFormat(format);
                _effect = new EffectInstance(format);
                _type = type;
                _primitiveCount = primitiveCount;
            }

            public void Flush()
            {
                // Draws every primitive from the start of the buffer; DrawContext is only usable
                // inside RenderScene, which is the only place Flush is called.
                DrawContext.FlushBuffer(_vertices, _vertexCount, _indices, _indexCount,
                    _format, _effect, _type, 0, _primitiveCount);
            }
        }
    }
}
