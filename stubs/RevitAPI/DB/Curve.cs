// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A curve over a raw parameter range (length along a line, angle on an arc); normalized parameters run 0..1
    /// over that range.
    /// </summary>
    public abstract class Curve : GeometryObject
    {
        internal const double PointTolerance = 1e-6;

        internal double StartParameter { get; set; }

        internal double EndParameter { get; set; }

        internal bool IsBoundCurve { get; set; } = true;

        /// <summary>The element whose geometry or location this curve is (references need it), and its key there.</summary>
        internal Element Owner { get; set; }

        internal string Key { get; set; } = "0";

        internal abstract XYZ PointAt(double parameter);

        internal abstract XYZ DerivativeAt(double parameter);

        internal abstract XYZ SecondDerivativeAt(double parameter);

        /// <summary>The raw parameter of the curve point nearest to the given point, unclamped.</summary>
        internal abstract double ClosestParameter(XYZ point);

        internal abstract Curve CopyTransformed(Transform transform);

        public virtual double Length { get { return IsBoundCurve ? Math.Abs(EndParameter - StartParameter) : double.PositiveInfinity; } }

        public XYZ GetEndPoint(int index)
        {
            if (!IsBoundCurve) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            return PointAt(index == 0 ? StartParameter : EndParameter);
        }

        public XYZ Evaluate(double parameter, bool normalized)
        {
            return PointAt(normalized ? Raw(parameter) : parameter);
        }

        public double ComputeNormalizedParameter(double rawParameter)
        {
            var span = EndParameter - StartParameter;
            return Math.Abs(span) < 1e-300 ? 0 : (rawParameter - StartParameter) / span;
        }

        /// <summary>Origin is the point, BasisX the first and BasisY the second derivative, BasisZ their cross product.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var raw = normalized ? Raw(parameter) : parameter;
            var scale = normalized ? EndParameter - StartParameter : 1;
            var first = DerivativeAt(raw) * scale;
            var second = SecondDerivativeAt(raw) * (scale * scale);
            return new Transform(PointAt(raw), first, second, first.CrossProduct(second));
        }

        public virtual IList<XYZ> Tessellate()
        {
            return new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        }

        /// <summary>The nearest point of the curve (within its ends when bound), its raw parameter and distance.</summary>
        public IntersectionResult Project(XYZ point)
        {
            var parameter = ClosestParameter(point);
            if (IsBoundCurve && (parameter < Math.Min(StartParameter, EndParameter) || parameter > Math.Max(StartParameter, EndParameter)))
            {
                var start = PointAt(StartParameter);
                var end = PointAt(EndParameter);
                parameter = point.DistanceTo(start) <= point.DistanceTo(end) ? StartParameter : EndParameter;
            }
            var nearest = PointAt(parameter);
            return new IntersectionResult(nearest, parameter, point.DistanceTo(nearest));
        }

        /// <summary>Overlap with the crossing points when the curves cross; Disjoint when they do not.</summary>
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            var points = new List<XYZ>();
            if (this is Line && curve is Line) points.AddRange(LineLine((Line)this, (Line)curve));
            else if (curve is Line) points.AddRange(LineCurve((Line)curve, this));
            else if (this is Line) points.AddRange(LineCurve((Line)this, curve));
            else
            {
                var chords = Tessellate();
                for (int i = 0; i + 1 < chords.Count; i++)
                    if (chords[i].DistanceTo(chords[i + 1]) > PointTolerance)
                        points.AddRange(LineCurve(Line.Bound(chords[i], chords[i + 1]), curve));
            }
            var distinct = new List<XYZ>();
            foreach (var p in points)
                if (!distinct.Any(d => d.IsAlmostEqualTo(p, PointTolerance)) && OnCurve(p) && curve.OnCurve(p)) distinct.Add(p);
            resultArray = new IntersectionResultArray(distinct.Select(p => new IntersectionResult(p, ClosestParameter(p), 0)));
            return distinct.Count > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }

        /// <summary>A reference to this curve when it belongs to an element.</summary>
        public Reference Reference
        {
            get { return Owner == null ? null : Reference.ToGeometry(Owner, this, Key + ":LINEAR"); }
        }

        public Reference GetEndPointReference(int index)
        {
            return Owner == null ? null : Reference.ToGeometry(Owner, this, Key + ":" + index + ":LINEAR/ENDPOINT");
        }

        internal override GeometryObject Transformed(Transform transform)
        {
            var copy = CopyTransformed(transform);
            copy.Owner = Owner;
            copy.Key = Key;
            return copy;
        }

        internal double Raw(double normalized) { return StartParameter + normalized * (EndParameter - StartParameter); }

        /// <summary>Whether the point lies on the curve (within its ends when bound).</summary>
        internal bool OnCurve(XYZ point)
        {
            var parameter = ClosestParameter(point);
            if (IsBoundCurve)
            {
                var low = Math.Min(StartParameter, EndParameter);
                var high = Math.Max(StartParameter, EndParameter);
                var slack = PointTolerance / Math.Max(DerivativeAt(parameter).GetLength(), 1e-12);
                if (parameter < low - slack || parameter > high + slack) return false;
                parameter = Math.Max(low, Math.Min(high, parameter));
            }
            return PointAt(parameter).DistanceTo(point) <= PointTolerance;
        }

        private static IEnumerable<XYZ> LineLine(Line a, Line b)
        {
            var d1 = a.Direction;
            var d2 = b.Direction;
            var r = a.Origin - b.Origin;
            var c = d1.DotProduct(d2);
            var denominator = 1 - c * c;
            // Parallel lines meet in no single point (a shared stretch is not a crossing).
            if (denominator < 1e-12) yield break;
            var e = d1.DotProduct(r);
            var f = d2.DotProduct(r);
            var s = (c * f - e) / denominator;
            var t = (f - c * e) / denominator;
            var p = a.Origin + d1 * s;
            var q = b.Origin + d2 * t;
            if (p.DistanceTo(q) <= PointTolerance) yield return p;
        }

        /// <summary>Points of the line (taken unbound) that lie on the arc's circle.</summary>
        private static IEnumerable<XYZ> LineCurve(Line line, Curve curve)
        {
            var arc = curve as Arc;
            if (arc == null) yield break;
            var n = arc.Normal;
            var d = line.Direction;
            var dn = d.DotProduct(n);
            if (Math.Abs(dn) > 1e-12)
            {
                var s = (arc.Center - line.Origin).DotProduct(n) / dn;
                var p = line.Origin + d * s;
                if (Math.Abs(p.DistanceTo(arc.Center) - arc.Radius) <= PointTolerance) yield return p;
                yield break;
            }
            if (Math.Abs((line.Origin - arc.Center).DotProduct(n)) > PointTolerance) yield break;
            // Line in the arc's plane: solve |o + d s - c| = r.
            var w = line.Origin - arc.Center;
            var b = w.DotProduct(d);
            var disc = b * b - (w.DotProduct(w) - arc.Radius * arc.Radius);
            if (disc < -PointTolerance) yield break;
            var root = Math.Sqrt(Math.Max(0, disc));
            yield return line.Origin + d * (-b - root);
            if (root > 1e-12) yield return line.Origin + d * (-b + root);
        }
    }
}
