// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A line; its raw parameter is the distance from Origin along Direction (0..Length when bound).</summary>
    public class Line : Curve
    {
        /// <summary>Lines shorter than this are refused, as the host refuses curves below its short curve tolerance.</summary>
        internal const double ShortCurveTolerance = 0.00256;

        private Line(XYZ origin, XYZ direction)
        {
            Origin = origin;
            Direction = direction.Normalize();
        }

        public XYZ Origin { get; }

        public XYZ Direction { get; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < ShortCurveTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Curve length is too small for Revit's tolerance.");
            return Bound(endpoint1, endpoint2);
        }

        /// <summary>A bound line without the length check; for the stand-in's own chords.</summary>
        internal static Line Bound(XYZ endpoint1, XYZ endpoint2)
        {
            return new Line(endpoint1, endpoint2 - endpoint1) { StartParameter = 0, EndParameter = endpoint1.DistanceTo(endpoint2) };
        }

        /// <summary>An unbound line through origin; for tests and the stand-in.</summary>
        internal static Line Unbound(XYZ origin, XYZ direction)
        {
            return new Line(origin, direction) { IsBoundCurve = false };
        }

        internal override XYZ PointAt(double parameter) { return Origin + Direction * parameter; }

        internal override XYZ DerivativeAt(double parameter) { return Direction; }

        internal override XYZ SecondDerivativeAt(double parameter) { return XYZ.Zero; }

        internal override double ClosestParameter(XYZ point) { return (point - Origin).DotProduct(Direction); }

        internal override Curve CopyTransformed(Transform transform)
        {
            if (!IsBoundCurve) return Unbound(transform.OfPoint(Origin), transform.OfVector(Direction));
            return Bound(transform.OfPoint(GetEndPoint(0)), transform.OfPoint(GetEndPoint(1)));
        }
    }
}
