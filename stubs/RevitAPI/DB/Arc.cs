// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A circular arc; its raw parameter is the angle from XDirection towards YDirection.</summary>
    public class Arc : Curve
    {
        /// <summary>An arc from startAngle to endAngle (radians); for tests and the stand-in.</summary>
        internal Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            Center = center;
            Radius = radius;
            XDirection = xAxis.Normalize();
            YDirection = yAxis.Normalize();
            StartParameter = startAngle;
            EndParameter = endAngle;
        }

        /// <summary>The arc from end0 to end1 through pointOnArc; for tests and the stand-in.</summary>
        internal static Arc ByThreePoints(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            var a = end0 - pointOnArc;
            var b = end1 - pointOnArc;
            var axb = a.CrossProduct(b);
            if (axb.GetLength() < 1e-12) throw new Autodesk.Revit.Exceptions.ArgumentException("The points are collinear.");
            var center = pointOnArc + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(axb) / (2 * axb.DotProduct(axb));
            // The triangle end0, pointOnArc, end1 turns the way the arc runs.
            var normal = (pointOnArc - end0).CrossProduct(end1 - pointOnArc).Normalize();
            var x = (end0 - center).Normalize();
            var y = normal.CrossProduct(x);
            Func<XYZ, double> angle = p =>
            {
                var v = p - center;
                var t = Math.Atan2(v.DotProduct(y), v.DotProduct(x));
                return t < 0 ? t + 2 * Math.PI : t;
            };
            var through = angle(pointOnArc);
            var end = angle(end1);
            if (end < through) end += 2 * Math.PI;
            return new Arc(center, end0.DistanceTo(center), 0, end, x, y);
        }

        public XYZ Center { get; }

        public double Radius { get; }

        internal XYZ XDirection { get; }

        internal XYZ YDirection { get; }

        public XYZ Normal { get { return XDirection.CrossProduct(YDirection).Normalize(); } }

        public override double Length { get { return Radius * Math.Abs(EndParameter - StartParameter); } }

        internal override XYZ PointAt(double parameter)
        {
            return Center + XDirection * (Radius * Math.Cos(parameter)) + YDirection * (Radius * Math.Sin(parameter));
        }

        internal override XYZ DerivativeAt(double parameter)
        {
            return XDirection * (-Radius * Math.Sin(parameter)) + YDirection * (Radius * Math.Cos(parameter));
        }

        internal override XYZ SecondDerivativeAt(double parameter)
        {
            return XDirection * (-Radius * Math.Cos(parameter)) + YDirection * (-Radius * Math.Sin(parameter));
        }

        /// <summary>The angle of the point in [start, start + 2π), or the nearer end's angle when outside the sweep.</summary>
        internal override double ClosestParameter(XYZ point)
        {
            var v = point - Center;
            var angle = Math.Atan2(v.DotProduct(YDirection), v.DotProduct(XDirection));
            while (angle < StartParameter) angle += 2 * Math.PI;
            while (angle >= StartParameter + 2 * Math.PI) angle -= 2 * Math.PI;
            if (angle <= EndParameter) return angle;
            // Past the end of the sweep: the nearer end, measured around the circle.
            var beyondEnd = angle - EndParameter;
            var beforeStart = StartParameter + 2 * Math.PI - angle;
            return beyondEnd <= beforeStart ? angle : angle - 2 * Math.PI;
        }

        /// <summary>Points at most about 0.5 mm off the arc.</summary>
        public override IList<XYZ> Tessellate()
        {
            var sweep = Math.Abs(EndParameter - StartParameter);
            var step = Radius > 0.0016 ? 2 * Math.Acos(1 - 0.0016 / Radius) : sweep;
            var count = Math.Max(1, Math.Min(720, (int)Math.Ceiling(sweep / Math.Max(step, 1e-6))));
            var points = new List<XYZ>();
            for (int i = 0; i <= count; i++) points.Add(PointAt(StartParameter + (EndParameter - StartParameter) * i / count));
            return points;
        }

        internal override Curve CopyTransformed(Transform transform)
        {
            var x = transform.OfVector(XDirection);
            var scale = x.GetLength();
            return new Arc(transform.OfPoint(Center), Radius * scale, StartParameter, EndParameter, x, transform.OfVector(YDirection));
        }
    }
}
