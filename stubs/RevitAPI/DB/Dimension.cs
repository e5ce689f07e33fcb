// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A linear dimension along a line through references. It is measured when created: each reference gives
    /// a point (its GlobalPoint, a point of its face or curve, the start of a detail curve or grid line, or the centre of the element's box)
    /// projected on the line. Two references make one value and no Segments; more make one segment per gap.
    /// </summary>
    public class Dimension : Element
    {
        private readonly DimensionSegment _whole;
        private readonly List<DimensionSegment> _segments = new List<DimensionSegment>();

        internal Dimension(View view, Line line, IEnumerable<Reference> references)
        {
            OwnerViewId = view.Id;
            Curve = line;
            References = new ReferenceArray();
            foreach (var reference in references) References.Append(reference);
            var along = line.Direction.Normalize();
            var at = References.Cast<Reference>().Select(r => Project(view.Document, r, line.Origin, along)).ToList();
            var measured = at.Count > 0 && at.All(t => t.HasValue);
            var first = measured ? at.Min(t => t.Value) : 0;
            var last = measured ? at.Max(t => t.Value) : 0;
            _whole = Segment(line, along, first, last, measured);
            if (at.Count > 2)
                for (var i = 0; i + 1 < at.Count; i++)
                    _segments.Add(Segment(line, along, at[i] ?? 0, at[i + 1] ?? 0, measured));
            Segments = new DimensionSegmentArray(_segments);
        }

        public Curve Curve { get; }

        public ReferenceArray References { get; }

        public DimensionSegmentArray Segments { get; }

        /// <summary>The measured value in feet; null for a dimension with segments or one that could not be measured.</summary>
        public double? Value { get { return _segments.Count == 0 ? _whole.Value : null; } }

        public string ValueString { get { return _segments.Count == 0 ? _whole.ValueString : null; } }

        public string ValueOverride
        {
            get { return _whole.ValueOverride; }
            set { _whole.ValueOverride = value; }
        }

        /// <summary>The middle of the dimension line.</summary>
        public XYZ Origin { get { return _whole.Origin; } }

        public XYZ TextPosition
        {
            get { return _whole.TextPosition; }
            set { _whole.TextPosition = value; }
        }

        public DimensionType DimensionType { get { return Document?.GetElement(TypeId) as DimensionType; } }

        /// <summary>The family parameter that labels this dimension (family documents).</summary>
        public FamilyParameter FamilyLabel { get; internal set; }

        /// <summary>A dimension goes with any element it measures.</summary>
        internal override bool DependsOn(ElementId id)
        {
            return base.DependsOn(id) || References.Cast<Reference>().Any(r => r != null && r.ElementId == id);
        }

        /// <summary>The box around the dimension line ends and texts, 1.5 paper mm wider each side.</summary>
        internal override BoundingBoxXYZ ComputeBoundingBox(View view)
        {
            view = view ?? Document?.GetElement(OwnerViewId) as View;
            var line = (Line)Curve;
            var along = line.Direction.Normalize();
            var points = new List<XYZ>();
            foreach (var segment in _segments.Count == 0 ? new List<DimensionSegment> { _whole } : _segments)
            {
                var half = (segment.Value ?? 0) * 0.5;
                points.Add(segment.Origin - along * half);
                points.Add(segment.Origin + along * half);
                points.Add(segment.TextPosition);
            }
            var grace = 1.5 / 304.8 * (view == null ? 100 : view.Scale);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X) - grace, points.Min(p => p.Y) - grace, points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X) + grace, points.Max(p => p.Y) + grace, points.Max(p => p.Z))
            };
        }

        internal override Element CopyToView(View view)
        {
            var copy = this is SpotDimension ? new SpotDimension(view, Origin) : new Dimension(view, (Line)Curve, References.Cast<Reference>());
            copy.TypeId = TypeId;
            copy.Category = Category;
            copy.ValueOverride = ValueOverride;
            return copy;
        }

        /// <summary>Where a reference lies along the line (feet from its origin); null when it has no point.</summary>
        private static double? Project(Document document, Reference reference, XYZ origin, XYZ along)
        {
            var point = reference?.GlobalPoint;
            var onGeometry = (reference?.GeometryObject as PlanarFace)?.Origin ?? (reference?.GeometryObject as Curve)?.GetEndPoint(0);
            if (point == null && onGeometry != null)
            {
                var link = document?.GetElement(reference.ElementId) as RevitLinkInstance;
                point = link == null ? onGeometry : link.GetTotalTransform().OfPoint(onGeometry);
            }
            if (point == null && reference != null && document != null)
            {
                var element = document.GetElement(reference.ElementId);
                var curve = (element as CurveElement)?.GeometryCurve ?? (element as Grid)?.Curve;
                if (curve != null) point = curve.GetEndPoint(0);
                else
                {
                    var box = element?.get_BoundingBox(null);
                    if (box != null) point = (box.Min + box.Max) * 0.5;
                }
            }
            return point == null ? (double?)null : (point - origin).DotProduct(along);
        }

        private static DimensionSegment Segment(Line line, XYZ along, double from, double to, bool measured)
        {
            var origin = line.Origin + along * ((from + to) * 0.5);
            return new DimensionSegment(origin, measured ? Math.Abs(to - from) : (double?)null);
        }
    }

    /// <summary>A spot elevation or coordinate: a dimension the add-in leaves out of linear work.</summary>
    public class SpotDimension : Dimension
    {
        /// <summary>A spot dimension at a point of a view; used by tests.</summary>
        internal SpotDimension(View view, XYZ point)
            : base(view, Line.CreateBound(point, point + view.RightDirection), Enumerable.Empty<Reference>())
        {
        }
    }

    /// <summary>One value of a multi-segment dimension: its middle, value, texts.</summary>
    public class DimensionSegment
    {
        internal DimensionSegment(XYZ origin, double? value)
        {
            Origin = origin;
            Value = value;
            TextPosition = origin;
        }

        public XYZ Origin { get; }

        /// <summary>The measured value in feet (null when the stand-in could not measure it).</summary>
        public double? Value { get; }

        /// <summary>The measured value as shown: whole millimetres.</summary>
        public string ValueString
        {
            get { return Value.HasValue ? Math.Round(Value.Value * 304.8).ToString("0", System.Globalization.CultureInfo.InvariantCulture) : null; }
        }

        public string ValueOverride { get; set; } = string.Empty;

        public XYZ TextPosition { get; set; }

        public bool IsTextPositionAdjustable()
        {
            return true;
        }
    }

    /// <summary>The segments of a dimension.</summary>
    public class DimensionSegmentArray : IEnumerable
    {
        private readonly List<DimensionSegment> _items;

        internal DimensionSegmentArray(List<DimensionSegment> items)
        {
            _items = items;
        }

        public int Size { get { return _items.Count; } }

        public DimensionSegment this[int index] { get { return _items[index]; } }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}
