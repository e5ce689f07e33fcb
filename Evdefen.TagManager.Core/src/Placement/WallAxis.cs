using System;
using Autodesk.Revit.DB;

namespace Evdefen.TagManager.Core.Placement
{
    /// <summary>A plan-view line segment, in feet (view coordinates).</summary>
    internal struct Segment2
    {
        public double X0, Y0, X1, Y1;

        public Segment2(double x0, double y0, double x1, double y1)
        {
            X0 = x0; Y0 = y0; X1 = x1; Y1 = y1;
        }

        public double Length => Math.Sqrt((X1 - X0) * (X1 - X0) + (Y1 - Y0) * (Y1 - Y0));

        public TagRect Bounds => new TagRect
        {
            MinX = Math.Min(X0, X1), MaxX = Math.Max(X0, X1),
            MinY = Math.Min(Y0, Y1), MaxY = Math.Max(Y0, Y1),
            IsValid = true,
        };

        /// <summary>
        /// The segment shortened from both ends: <paramref name="fromStart"/> off the
        /// first endpoint and <paramref name="fromEnd"/> off the second, measured along
        /// the segment. Empty when the trims leave nothing.
        /// </summary>
        public Segment2 Trim(double fromStart, double fromEnd)
        {
            double length = Length;
            // A zero-length segment or trims that meet or pass each other give default(Segment2),
            // all zeros, which IsEmpty reports as empty.
            if (length < 1e-9 || fromStart + fromEnd >= length) return default(Segment2);
            double ux = (X1 - X0) / length, uy = (Y1 - Y0) / length;
            return new Segment2(
                X0 + ux * fromStart, Y0 + uy * fromStart,
                X1 - ux * fromEnd, Y1 - uy * fromEnd);
        }

        /// <summary>True when <see cref="Trim"/> left nothing of the segment.</summary>
        public bool IsEmpty => Math.Abs(X1 - X0) < 1e-12 && Math.Abs(Y1 - Y0) < 1e-12;

        /// <summary>
        /// True when the two segments genuinely cross — each one has an endpoint strictly
        /// on either side of the other. A segment that merely touches at an end does not
        /// count.
        /// </summary>
        public bool Crosses(Segment2 o)
        {
            double a = Orient(o.X0, o.Y0, o.X1, o.Y1, X0, Y0);
            double b = Orient(o.X0, o.Y0, o.X1, o.Y1, X1, Y1);
            double c = Orient(X0, Y0, X1, Y1, o.X0, o.Y0);
            double d = Orient(X0, Y0, X1, Y1, o.X1, o.Y1);
            // Both pairs need strictly opposite signs, so a zero from a touching endpoint or
            // collinear overlap gives false.
            return ((a > 0 && b < 0) || (a < 0 && b > 0)) && ((c > 0 && d < 0) || (c < 0 && d > 0));
        }

        static double Orient(double ax, double ay, double bx, double by, double cx, double cy)
        {
            // Twice the signed area of triangle a-b-c: positive when c lies left of a→b, negative
            // when right, zero when collinear.
            return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        }
    }

    /// <summary>
    /// A wall's location line, in the plan view, reduced to a segment.
    ///
    /// Only walls whose location is a straight line take part; any other wall
    /// yields no axis.
    /// </summary>
    internal sealed class WallAxis
    {
        public double X0, Y0, X1, Y1;
        public double Width;

        public double DirX => (X1 - X0) / Math.Max(1e-9, Length);
        public double DirY => (Y1 - Y0) / Math.Max(1e-9, Length);
        public double Length => Math.Sqrt((X1 - X0) * (X1 - X0) + (Y1 - Y0) * (Y1 - Y0));

        /// <summary>Null for a wall that is not a straight line in this view.</summary>
        public static WallAxis Of(Element element, View view)
        {
            var wall = element as Wall;
            var curve = (wall?.Location as LocationCurve)?.Curve as Line;
            if (curve == null) return null;

            // Dotting model points with the view's right and up directions gives plan coordinates
            // in feet, measured from the model origin.
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            XYZ a = curve.GetEndPoint(0);
            XYZ b = curve.GetEndPoint(1);

            var axis = new WallAxis
            {
                X0 = a.DotProduct(right), Y0 = a.DotProduct(up),
                X1 = b.DotProduct(right), Y1 = b.DotProduct(up),
                Width = wall.Width,
            };
            // Walls shorter than 1e-6 ft yield no axis, so DirX and DirY never divide by a
            // near-zero length for a returned axis.
            return axis.Length < 1e-6 ? null : axis;
        }

        /// <summary>
        /// Along-axis position of a point (feet, measured from the start node).
        /// </summary>
        public double Along(double x, double y) => (x - X0) * DirX + (y - Y0) * DirY;

        /// <summary>True when the point is alongside the wall between its ends.</summary>
        public bool Covers(double x, double y, double margin)
        {
            double along = Along(x, y);
            // The margin is capped at half the length so a short wall still covers its midpoint;
            // for a 2 ft wall and a 3 ft margin, only along = 1 passes.
            double m = Math.Min(margin, Length * 0.5);
            return along >= m - 1e-9 && along <= Length - m + 1e-9;
        }

        /// <summary>Closest point on the centreline.</summary>
        public void Foot(double x, double y, out double fx, out double fy)
        {
            // Clamped to the ends, so a point beyond either end maps to that endpoint.
            double t = Math.Max(0, Math.Min(Length, Along(x, y)));
            fx = X0 + DirX * t;
            fy = Y0 + DirY * t;
        }

        public void PointAt(double along, out double x, out double y)
        {
            double t = Math.Max(0, Math.Min(Length, along));
            x = X0 + DirX * t;
            y = Y0 + DirY * t;
        }

        /// <summary>
        /// True when a wall is a layer of a host wall — parallel to it, within the
        /// combined half-widths plus <paramref name="gap"/>, and overlapping it along
        /// its length.
        /// </summary>
        public bool IsLayerOf(WallAxis host, double gap)
        {
            // The cross product of unit directions is the sine of the angle between them; 0.02
            // allows about 1.15 degrees, and anti-parallel walls still pass.
            if (host == null || Math.Abs(DirX * host.DirY - DirY * host.DirX) > 0.02) return false;
            // Perpendicular distance of this wall's start node from the host's line; only the
            // start node is measured, so the end node is never checked.
            double across = Math.Abs(host.DirX * (Y0 - host.Y0) - host.DirY * (X0 - host.X0));
            if (across > (Width + host.Width) * 0.5 + gap) return false;
            // a and b project both ends onto the host axis; the walls overlap when the span [min,
            // max] meets [0, host.Length], touching at an end included.
            double a = (X0 - host.X0) * host.DirX + (Y0 - host.Y0) * host.DirY;
            double b = (X1 - host.X0) * host.DirX + (Y1 - host.Y0) * host.DirY;
            return Math.Max(a, b) >= 0 && Math.Min(a, b) <= host.Length;
        }
    }
}
