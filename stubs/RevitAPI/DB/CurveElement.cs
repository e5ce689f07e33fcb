// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A line element (model or detail line) with its curve and line style.</summary>
    public class CurveElement : Element
    {
        private Element _lineStyle;

        /// <summary>A line element along a curve; the curve's Reference then refers to this element.</summary>
        internal CurveElement(Curve curve)
        {
            GeometryCurve = curve;
            curve.Owner = this;
        }

        public Curve GeometryCurve { get; }

        /// <summary>The line style: a GraphicsStyle (of a subcategory of Lines).</summary>
        public Element LineStyle
        {
            get { return _lineStyle; }
            set
            {
                if (!(value is GraphicsStyle)) throw new Autodesk.Revit.Exceptions.ArgumentException("Стиль линии должен быть стилем графики.");
                _lineStyle = value;
            }
        }
    }

    /// <summary>A line drawn in one view.</summary>
    public class DetailCurve : CurveElement
    {
        internal DetailCurve(ElementId viewId, Curve curve) : base(curve)
        {
            OwnerViewId = viewId;
        }

        internal override BoundingBoxXYZ ComputeBoundingBox(View view)
        {
            var start = GeometryCurve.GetEndPoint(0);
            var end = GeometryCurve.GetEndPoint(1);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(System.Math.Min(start.X, end.X), System.Math.Min(start.Y, end.Y), System.Math.Min(start.Z, end.Z)),
                Max = new XYZ(System.Math.Max(start.X, end.X), System.Math.Max(start.Y, end.Y), System.Math.Max(start.Z, end.Z))
            };
        }

        internal override Element CopyToView(View view)
        {
            if (!(GeometryCurve is Line)) return null;
            var copy = new DetailCurve(view.Id, Line.CreateBound(GeometryCurve.GetEndPoint(0), GeometryCurve.GetEndPoint(1))) { Category = Category };
            if (LineStyle != null) copy.LineStyle = LineStyle;
            return copy;
        }
    }
}
