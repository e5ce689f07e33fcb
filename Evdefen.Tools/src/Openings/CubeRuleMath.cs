/*
 * Provides numeric helpers for comparing spans and shapes within a tolerance: a multiple-of-step
 * test, the gap and overlap between two intervals, and the shortest distance between two triangles
 * in the plane. The triangle distance is zero when a vertex of one triangle lies inside the other
 * or when any pair of edges touch or cross. Otherwise it is the least vertex-to-edge distance over
 * all nine edge pairs, built from the private cross-product and point-to-segment helpers.
 */
using System;

namespace Evdefen.Commands.Openings;

internal static class CubeRuleMath
{
    /// <summary>
    /// Rounds value/step to the nearest whole count and checks what is left over. For example,
    /// value 2.95 and step 1.0 round to 3, leaving 0.05, which passes a tolerance of 0.1. A step of
    /// zero or below always gives false.
    /// </summary>
    public static bool Multiple(double value, double step, double tolerance)
        => step > 0 && Math.Abs(value - Math.Round(value / step) * step) <= tolerance;

    /// <summary>
    /// Zero when the intervals touch or overlap. For example, [0,2] and [5,7] give max(5-2, 0-7) =
    /// 3.
    /// </summary>
    public static double Gap(double min1, double max1, double min2, double max2)
        => Math.Max(0, Math.Max(min2 - max1, min1 - max2));

    /// <summary>
    /// Strict test: intervals that only touch share a length of 0, which is not above a tolerance
    /// of 0.
    /// </summary>
    public static bool Overlap(double min1, double max1, double min2, double max2, double tolerance = 0)
        => Math.Min(max1, max2) - Math.Max(min1, min2) > tolerance;

    /// <summary>
    /// Each array holds six coordinates in the order x0,y0,x1,y1,x2,y2.
    /// </summary>
    public static double TriangleDistance2D(double[] a, double[] b)
    {
        // Catches a triangle lying wholly inside the other, where no edges cross.
        if (Inside(a[0], a[1], b) || Inside(b[0], b[1], a)) return 0;
        double best = double.PositiveInfinity;
        for (int e1 = 0; e1 < 3; e1++) for (int e2 = 0; e2 < 3; e2++)
        {
            int a1 = (e1 + 1) % 3, b1 = (e2 + 1) % 3;
            double ax = a[e1 * 2], ay = a[e1 * 2 + 1], bx = a[a1 * 2], by = a[a1 * 2 + 1];
            double cx = b[e2 * 2], cy = b[e2 * 2 + 1], dx = b[b1 * 2], dy = b[b1 * 2 + 1];
            // Overlapping bounding boxes (with slack) plus opposite or zero cross-product signs
            // mean the two edges touch or cross.
            if (Math.Max(Math.Min(ax, bx), Math.Min(cx, dx)) <= Math.Min(Math.Max(ax, bx), Math.Max(cx, dx)) + 1e-10 &&
                Math.Max(Math.Min(ay, by), Math.Min(cy, dy)) <= Math.Min(Math.Max(ay, by), Math.Max(cy, dy)) + 1e-10 &&
                Cross(ax, ay, bx, by, cx, cy) * Cross(ax, ay, bx, by, dx, dy) <= 0 &&
                Cross(cx, cy, dx, dy, ax, ay) * Cross(cx, cy, dx, dy, bx, by) <= 0) return 0;
            best = Math.Min(best, Math.Min(Math.Min(PointSegment(ax, ay, cx, cy, dx, dy), PointSegment(bx, by, cx, cy, dx, dy)),
                Math.Min(PointSegment(cx, cy, ax, ay, bx, by), PointSegment(dx, dy, ax, ay, bx, by))));
        }
        return best;
    }

    private static double Cross(double ax, double ay, double bx, double by, double cx, double cy)
        => (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);

    private static bool Inside(double x, double y, double[] t)
    {
        // A zero-area triangle contains no point, so collinear vertices never count as inside.
        if (Math.Abs(Cross(t[0], t[1], t[2], t[3], t[4], t[5])) < 1e-12) return false;
        double a = Cross(t[0], t[1], t[2], t[3], x, y);
        double b = Cross(t[2], t[3], t[4], t[5], x, y);
        double c = Cross(t[4], t[5], t[0], t[1], x, y);
        return (a >= 0 && b >= 0 && c >= 0) || (a <= 0 && b <= 0 && c <= 0);
    }

    private static double PointSegment(double x, double y, double ax, double ay, double bx, double by)
    {
        double den = (bx - ax) * (bx - ax) + (by - ay) * (by - ay);
        // Projection parameter clamped to [0,1]. A near-zero-length segment is measured from its
        // start point.
        double t = den < 1e-20 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * (bx - ax) + (y - ay) * (by - ay)) / den));
        double dx = x - ax - t * (bx - ax), dy = y - ay - t * (by - ay);
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
