/*
 * Builds a list of candidate tag-head positions for one host element in a view. Generate forms the
 * cartesian product of offsets, allowed positions, one leader angle and the applicable tag types
 * from a TagProfile. Each head is placed at the matching edge of the host's box as projected onto
 * the view axes, then pushed outward by the offset converted from millimetres to feet. Offsets
 * vary slowest, so cutting the list to OptionsCount keeps the smallest offsets for all positions
 * and types first.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Evdefen.TagManager.Core.Models;

namespace Evdefen.TagManager.Core.Placement {
    /// <summary>
    /// DirRight and DirUp are −1, 0 or 1, the horizontal and vertical side named by Position;
    /// HeadPoint is in model coordinates.
    /// </summary>
    internal sealed class PlacementCandidate { public ElementId TagTypeId { get; set; } public string Position { get; set; } public double OffsetMm { get; set; }
        public double LeaderAngleDegrees { get; set; } public XYZ HeadPoint { get; set; } public int DirRight { get; set; } public int DirUp { get; set; } }

    internal static class PlacementCandidateGenerator {
        public static IList<PlacementCandidate> Generate(View view, XYZ center, BoundingBoxXYZ hostBox, TagProfile profile, TagEngineCommonSettings common) {
            var count = System.Math.Max(1, common.OptionsCount);
            var positions = (profile.AllowedPositions ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList(); if (positions.Count == 0) positions.Add("Right");
            var types = ApplicableTypes(profile).ToList(); if (types.Count == 0) types.Add(ElementId.InvalidElementId);
            var minOffset = System.Math.Max(0, profile.MinOffsetMm);
            var maxOffset = System.Math.Max(profile.MinOffsetMm, profile.MaxOffsetMm);
            // Makes enough offsets for the product to reach count, but never fewer than two: e.g.
            // count 8 with 2 positions and 1 type gives ceil(8/2) = 4 offsets, and a range of 0 to
            // 10 mm gives 0, 3.33, 6.67, 10.
            var offsets = BuildValues(minOffset, maxOffset, System.Math.Max(2, (int)System.Math.Ceiling(count / (double)System.Math.Max(1, positions.Count * types.Count))));
            // Only one angle is produced: the midpoint of the range after clamping min to at least
            // 0 and max to between min and 90, so 30 and 60 give 45; without leaders the angle is
            // 0.
            var angles = profile.UseLeaders ? new List<double> { (System.Math.Max(0, profile.MinLeaderAngle) + System.Math.Min(90, System.Math.Max(profile.MinLeaderAngle, profile.MaxLeaderAngle))) * 0.5 } : new List<double> { 0 };
            var result = new List<PlacementCandidate>();
            foreach (var offset in offsets) foreach (var position in positions) foreach (var angle in angles) foreach (var type in types)
                result.Add(new PlacementCandidate { TagTypeId = type, Position = position, OffsetMm = offset, LeaderAngleDegrees = angle,
                    HeadPoint = Anchor(view, center, hostBox, position) + Offset(view, position, offset),
                    DirRight = position.Contains("Left") ? -1 : position.Contains("Right") ? 1 : 0, DirUp = position.Contains("Bottom") ? -1 : position.Contains("Top") ? 1 : 0 });
            return result.Take(count).ToList();
        }
        /// <summary>
        /// When there is no valid type id, the invalid id is returned rather than null.
        /// </summary>
        public static ElementId PrimaryType(TagProfile profile) => ApplicableTypes(profile).FirstOrDefault() ?? ElementId.InvalidElementId;
        private static IEnumerable<ElementId> ApplicableTypes(TagProfile profile) {
            // Rules whose mode fits the profile's grouping setting are preferred; if none fits,
            // all rules are used.
            IEnumerable<TagTypeRule> rules = profile.TagTypes ?? new List<TagTypeRule>(); var matched = rules.Where(x => IsApplicableMode(x?.TargetMode, profile.GroupNearbyHosts)).ToList();
            if (matched.Count > 0) rules = matched;
            // Null and invalid ids are dropped and duplicates removed, keeping rule order.
            return rules.Where(x => x?.TagTypeId != null && x.TagTypeId != ElementId.InvalidElementId).Select(x => x.TagTypeId).Distinct();
        }

        private static bool IsApplicableMode(string mode, bool grouped) {
            // A blank mode applies in both grouped and ungrouped mode; otherwise any of the three
            // substrings, compared case-insensitively, marks a rule as grouped.
            if (string.IsNullOrWhiteSpace(mode)) return true;
            var isGrouped = mode.IndexOf("Группа", System.StringComparison.CurrentCultureIgnoreCase) >= 0 || mode.IndexOf("Вертик", System.StringComparison.CurrentCultureIgnoreCase) >= 0
                || mode.IndexOf("Типов", System.StringComparison.CurrentCultureIgnoreCase) >= 0;
            return grouped == isGrouped;
        }
        private static List<double> BuildValues(double min, double max, int count) { if (count <= 1 || max <= min + 1e-6) return new List<double> { min };
            // Produces evenly spaced values from min to max, both ends included; it gives a single
            // value when count is 1 or the range is empty.
            var result = new List<double>(count); for (var i = 0; i < count; i++) result.Add(min + (max - min) * i / (count - 1)); return result; }
        private static XYZ Anchor(View view, XYZ center, BoundingBoxXYZ box, string position) {
            // The host box is projected through its eight transformed corners onto the view's
            // right/up axes, and the centre is moved to the named edge, keeping its own coordinate
            // on any axis the position does not name.
            if (box == null || position == "Center") return center; var right = view.RightDirection.Normalize(); var up = view.UpDirection.Normalize(); var minX = double.MaxValue; var maxX = double.MinValue; var minY = double.MaxValue; var maxY = double.MinValue;
            foreach (var point in Corners(box)) { var px = point.DotProduct(right); var py = point.DotProduct(up); minX = System.Math.Min(minX, px); maxX = System.Math.Max(maxX, px); minY = System.Math.Min(minY, py); maxY = System.Math.Max(maxY, py); }
            var px2 = center.DotProduct(right); var py2 = center.DotProduct(up); var tx = position.Contains("Left") ? minX : position.Contains("Right") ? maxX : px2; var ty = position.Contains("Bottom") ? minY : position.Contains("Top") ? maxY : py2;
            return center + right * (tx - px2) + up * (ty - py2); }
        private static XYZ Offset(View view, string position, double mm) {
            double x = position.Contains("Left") ? -1 : position.Contains("Right") ? 1 : 0; double y = position.Contains("Bottom") ? -1 : position.Contains("Top") ? 1 : 0;
            // Diagonal positions are normalized, so the full offset lies along the diagonal; a
            // position that names no side, such as "Center", adds no offset.
            var v = view.RightDirection * x + view.UpDirection * y; return v.GetLength() < 1e-9 ? XYZ.Zero : v.Normalize() * (mm / 304.8); }
        /// <summary>
        /// box.Transform maps the box-local corners into model coordinates.
        /// </summary>
        private static IEnumerable<XYZ> Corners(BoundingBoxXYZ box) { for (var x = 0; x < 2; x++) for (var y = 0; y < 2; y++) for (var z = 0; z < 2; z++)
            yield return box.Transform.OfPoint(new XYZ(x == 0 ? box.Min.X : box.Max.X, y == 0 ? box.Min.Y : box.Max.Y, z == 0 ? box.Min.Z : box.Max.Z)); }
    }
}
