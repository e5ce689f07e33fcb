/*
 * Computes plan rectangles for a linear dimension, in the view's right/up axes, stored as
 * [minRight, minUp, maxRight, maxUp] for collision checks. PlanRects returns several rectangles:
 * one per value label, estimated from text size and character count, and then one for the
 * dimension line itself. PlanRect returns one padded rectangle around segment ends and label
 * points, and falls back to the element's bounding box in the view. Both project model points onto
 * the normalized view directions and return null when nothing can be measured.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Evdefen.TagManager.Core.Placement {
    // Полный плановый след размера: прямоугольник самой размерной линии плюс надпись каждого значения.
    public static class DimensionFootprint {
        public static List<double[]> PlanRects(Autodesk.Revit.DB.Dimension dimension, View view) {
            // Spot dimensions and dimensions without a straight curve yield null, so callers must
            // handle null rather than an empty list.
            if (dimension == null || view == null || dimension is SpotDimension
                || !(dimension.Curve is Line line)) return null;
            // Any Revit API exception while reading the dimension makes the whole result null.
            try {
                var right = view.RightDirection.Normalize();
                var up = view.UpDirection.Normalize();
                var along = line.Direction.Normalize();
                // across is perpendicular to the line within the view plane, and both the label
                // offsets and the line's thickness are measured along it.
                var across = view.ViewDirection.CrossProduct(along).Normalize();
                // One paper millimetre expressed in model feet: at scale 100 this is 100 / 304.8 ≈
                // 0.33 ft.
                var paper = view.Scale / 304.8;
                var rects = new List<double[]>();
                // lineFrom and lineTo start inverted so that the first segment sets the span;
                // lineAt is the line's offset across from line.Origin.
                double lineFrom = double.MaxValue, lineTo = double.MinValue, lineAt = 0;
                // TEXT_SIZE is a paper height, so multiplying by the scale gives the model height;
                // without the parameter, 2.5 paper mm is assumed.
                var height = (dimension.DimensionType?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 2.5 / 304.8) * view.Scale;

                // Projects the four corners of a rectangle aligned to along/across onto the view
                // axes and adds their extremes, so a sloped dimension gets an enclosing
                // axis-aligned box.
                void Box(XYZ centre, double halfAlong, double halfAcross) {
                    double minRight = double.MaxValue, minUp = double.MaxValue, maxRight = double.MinValue, maxUp = double.MinValue;
                    foreach (var a in new[] { -halfAlong, halfAlong }) foreach (var s in new[] { -halfAcross, halfAcross }) {
                        var pt = centre + along * a + across * s;
                        var px = pt.DotProduct(right); var py = pt.DotProduct(up);
                        minRight = System.Math.Min(minRight, px); maxRight = System.Math.Max(maxRight, px);
                        minUp    = System.Math.Min(minUp,    py); maxUp    = System.Math.Max(maxUp,    py);
                    }
                    rects.Add(new[] { minRight, minUp, maxRight, maxUp });
                }
                void TextBox(XYZ origin, XYZ text, string shown) {
                    // Finds which side of the line the label sits on: a negative across component
                    // puts the box below the line, otherwise it goes above.
                    var above = (text - origin).DotProduct(across) < -1e-9 ? -1 : 1;
                    // Width is estimated at 1.9 paper mm per character, with at least one
                    // character; e.g. "2400" at scale 100 gives 4 × 1.9 × 0.33 × 0.5 ≈ 1.25 ft
                    // half-width.
                    var halfAlong = System.Math.Max(1, (shown ?? "").Length) * 1.9 * paper * 0.5;
                    // The box centre is pushed half a text height off the text point toward its
                    // side, with 0.2 paper mm of extra padding across.
                    Box(text + across * (above * height * 0.5), halfAlong, height * 0.5 + 0.2 * paper);
                }
                void Segment(XYZ origin, double value, XYZ text, string shown) {
                    // Position of the segment centre along the line, measured from line.Origin;
                    // the segment covers value/2 on each side of it.
                    var fromOrigin = (origin - line.Origin).DotProduct(along);
                    lineFrom = System.Math.Min(lineFrom, fromOrigin - value * 0.5);
                    lineTo   = System.Math.Max(lineTo,   fromOrigin + value * 0.5);
                    // Every segment overwrites this, so the last segment's across offset positions
                    // the line box.
                    lineAt   = (origin - line.Origin).DotProduct(across);
                    if (text != null) TextBox(origin, text, shown);
                }

                // A single-value dimension has no Segments and is measured from its own Origin and
                // Value; a missing value counts as zero length.
                if (dimension.Segments.Size == 0) Segment(dimension.Origin, dimension.Value ?? 0, dimension.TextPosition, dimension.ValueString);
                else foreach (DimensionSegment segment in dimension.Segments)
                    Segment(segment.Origin, segment.Value ?? 0, segment.TextPosition, segment.ValueString);
                if (lineFrom > lineTo) return null;
                // The line box is added after all label boxes, centred on the span's midpoint, and
                // is 1.2 paper mm thick in total.
                Box(line.Origin + along * ((lineFrom + lineTo) * 0.5) + across * lineAt,
                    (lineTo - lineFrom) * 0.5, 0.6 * paper);
                return rects;
            } catch { return null; }
        }

        // BoundingBox размера может включать лишнее, поэтому берём только саму линию и
        // точки надписей сегментов, с запасом полтора миллиметра бумаги.
        public static double[] PlanRect(Autodesk.Revit.DB.Dimension dimension, View view) {
            if (dimension == null || view == null) return null;
            var right = view.RightDirection.Normalize();
            var up = view.UpDirection.Normalize();
            var points = new List<XYZ>();
            try {
                // Only non-spot dimensions with a straight curve contribute segment ends and text
                // points; other kinds go to the bounding-box fallback.
                if (dimension.Curve is Line line && !(dimension is SpotDimension)) {
                    var along = line.Direction.Normalize();
                    if (dimension.Segments.Size == 0) {
                        var half = (dimension.Value ?? 0) * 0.5;
                        points.Add(dimension.Origin - along * half); points.Add(dimension.Origin + along * half); points.Add(dimension.TextPosition);
                    } else foreach (DimensionSegment segment in dimension.Segments) {
                        var half = (segment.Value ?? 0) * 0.5;
                        points.Add(segment.Origin - along * half); points.Add(segment.Origin + along * half); points.Add(segment.TextPosition);
                    }
                }
            } catch { points.Clear(); }
            // Points are empty for other dimension kinds or after an exception cleared them, and
            // then the view bounding box corners are used instead.
            if (points.Count == 0) {
                var box = dimension.get_BoundingBox(view);
                if (box == null) return null;
                points.Add(box.Min); points.Add(box.Max);
            }
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var pt in points) {
                // TextPosition can be null, so null points are skipped; if all of them are null,
                // minX stays above maxX and null is returned.
                if (pt == null) continue;
                var px = pt.DotProduct(right); var py = pt.DotProduct(up);
                minX = System.Math.Min(minX, px); maxX = System.Math.Max(maxX, px);
                minY = System.Math.Min(minY, py); maxY = System.Math.Max(maxY, py);
            }
            if (minX > maxX) return null;
            // At scale 100 the margin is 1.5 × 100 / 304.8 ≈ 0.49 ft on every side.
            var grace = 1.5 * view.Scale / 304.8;
            return new[] { minX - grace, minY - grace, maxX + grace, maxY + grace };
        }
    }
}
