using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace Evdefen.TagManager.Core.Placement
{
    /// <summary>
    /// A rectangle in view coordinates, with X along the view's right direction and Y along its up
    /// direction. The default value has IsValid false and zero area.
    /// </summary>
    internal struct TagRect
    {
        public double MinX;
        public double MaxX;
        public double MinY;
        public double MaxY;
        public bool IsValid;

        public double Width { get { return MaxX - MinX; } }
        public double Height { get { return MaxY - MinY; } }
        public double Area { get { return IsValid ? Width * Height : 0; } }
        public double CenterX { get { return (MinX + MaxX) * 0.5; } }
        public double CenterY { get { return (MinY + MaxY) * 0.5; } }

        public static TagRect Of(Element element, View view)
        {
            // A dimension's crossing points land in a varying local frame; footprint it directly in
            // the view plane
            if (element is Dimension dimension)
            {
                var rect = DimensionFootprint.PlanRect(dimension, view);
                return rect == null
                    ? new TagRect()
                    : new TagRect { MinX = rect[0], MinY = rect[1], MaxX = rect[2], MaxY = rect[3], IsValid = true };
            }
            return From(element?.get_BoundingBox(view), view, Transform.Identity);
        }

        public static TagRect From(BoundingBoxXYZ box, View view, Transform outer)
        {
            if (box == null) return new TagRect();
            var right = view.RightDirection.Normalize();
            var up = view.UpDirection.Normalize();
            var transform = box.Transform ?? Transform.Identity;
            // Starts inverted so the first projected corner sets every bound.
            var result = new TagRect { MinX = double.MaxValue, MaxX = double.MinValue, MinY = double.MaxValue, MaxY = double.MinValue, IsValid = true };
            // All eight box corners are projected because a rotated box's extremes in the view
            // plane can come from any corner.
            for (var ix = 0; ix < 2; ix++)
            for (var iy = 0; iy < 2; iy++)
            for (var iz = 0; iz < 2; iz++)
            {
                var local = new XYZ(ix == 0 ? box.Min.X : box.Max.X, iy == 0 ? box.Min.Y : box.Max.Y, iz == 0 ? box.Min.Z : box.Max.Z);
                var world = outer.OfPoint(transform.OfPoint(local));
                var px = world.DotProduct(right);
                var py = world.DotProduct(up);
                result.MinX = Math.Min(result.MinX, px);
                result.MaxX = Math.Max(result.MaxX, px);
                result.MinY = Math.Min(result.MinY, py);
                result.MaxY = Math.Max(result.MaxY, py);
            }
            return result;
        }

        /// <summary>
        /// The offsets are relative extents, so x and y give the anchor and the result is always
        /// marked valid.
        /// </summary>
        public static TagRect Around(double x, double y, TagRect extents)
        {
            return new TagRect
            {
                MinX = x + extents.MinX,
                MaxX = x + extents.MaxX,
                MinY = y + extents.MinY,
                MaxY = y + extents.MaxY,
                IsValid = true
            };
        }

        public TagRect Inflate(double margin)
        {
            return new TagRect
            {
                MinX = MinX - margin,
                MaxX = MaxX + margin,
                MinY = MinY - margin,
                MaxY = MaxY + margin,
                IsValid = IsValid
            };
        }

        public double IntersectionArea(TagRect other)
        {
            if (!IsValid || !other.IsValid) return 0;
            var width = Math.Min(MaxX, other.MaxX) - Math.Max(MinX, other.MinX);
            var height = Math.Min(MaxY, other.MaxY) - Math.Max(MinY, other.MinY);
            return width > 0 && height > 0 ? width * height : 0;
        }

        /// <summary>
        /// Liang-Barsky clipping of the segment parameter against the four sides. Only a crossing
        /// longer than 1e-9 of the segment's parameter length counts, so a segment that just
        /// touches an edge is not reported.
        /// </summary>
        public bool Crosses(Segment2 s)
        {
            if (!IsValid) return false;
            // Bounding-box clipping avoids the false positives of testing only four corners: a long
            // diagonal may cross the middle of the rectangle while both endpoints remain outside.
            var entry = 0.0;
            var exit = 1.0;
            bool Clip(double p, double q)
            {
                // A segment parallel to this edge is kept only if it lies on the inner side.
                if (Math.Abs(p) < 1e-12) return q >= 0;
                var r = q / p;
                if (p < 0)
                {
                    if (r > exit) return false;
                    if (r > entry) entry = r;
                }
                else
                {
                    if (r < entry) return false;
                    if (r < exit) exit = r;
                }
                return true;
            }
            var dx = s.X1 - s.X0;
            var dy = s.Y1 - s.Y0;
            return Clip(-dx, s.X0 - MinX) && Clip(dx, MaxX - s.X0)
                && Clip(-dy, s.Y0 - MinY) && Clip(dy, MaxY - s.Y0) && exit - entry > 1e-9;
        }
    }

    internal sealed class CollisionScore : IComparable<CollisionScore>
    {
        public bool OutsideCrop { get; set; }
        public int TagOverlaps { get; set; }
        public int ElementOverlaps { get; set; }
        public int LeaderTagOverlaps { get; set; }
        public int LeaderOverlaps { get; set; }
        public int LeaderCrossings { get; set; }
        public int Elbows { get; set; }
        public double OverlapArea { get; set; }
        public double Travel { get; set; }

        public int TotalCount { get { return TagOverlaps + ElementOverlaps; } }
        public bool IsClean
        {
            get
            {
                return !OutsideCrop && TagOverlaps == 0 && LeaderTagOverlaps == 0
                    && ElementOverlaps == 0 && LeaderOverlaps == 0 && Elbows == 0;
            }
        }

        /// <summary>
        /// Lower is better: criteria are compared in priority order, with crop placement first and
        /// travel distance last. False sorts before true, so a score inside the crop always wins.
        /// </summary>
        public int CompareTo(CollisionScore other)
        {
            if (other == null) return -1;
            var c = OutsideCrop.CompareTo(other.OutsideCrop);
            if (c != 0) return c;
            c = ElementOverlaps.CompareTo(other.ElementOverlaps);
            if (c != 0) return c;
            c = TagOverlaps.CompareTo(other.TagOverlaps);
            if (c != 0) return c;
            c = LeaderTagOverlaps.CompareTo(other.LeaderTagOverlaps);
            if (c != 0) return c;
            c = LeaderOverlaps.CompareTo(other.LeaderOverlaps);
            if (c != 0) return c;
            c = LeaderCrossings.CompareTo(other.LeaderCrossings);
            if (c != 0) return c;
            c = Elbows.CompareTo(other.Elbows);
            if (c != 0) return c;
            c = OverlapArea.CompareTo(other.OverlapArea);
            return c != 0 ? c : Travel.CompareTo(other.Travel);
        }
    }
}
