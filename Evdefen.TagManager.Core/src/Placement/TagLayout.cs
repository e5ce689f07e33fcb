/*
 * Lays out a batch of freshly created Revit tags in one view. Place drops tags that Revit cannot
 * draw or that are empty, measures the rest in one batch, and merges identical multi-leader tags
 * that stand close together. It then picks a head position for each group by scoring candidates
 * against a shared CollisionContext. Every accepted head and its leader legs are registered in
 * that context, so groups placed later steer around earlier ones and the order of groups matters.
 * Repair later rescores the tags and moves those still in conflict. Positions are 2D view-plane
 * coordinates (dot products with the view's right and up directions) in feet, and are turned back
 * into model points only when a tag is moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Evdefen.TagManager.Core.Models;
using Evdefen.TagManager.Core.Revit;

namespace Evdefen.TagManager.Core.Placement
{
    /// <summary>Solves layout at the end of one host's transaction.</summary>
    sealed class TagLayout
    {
        readonly Document _document;
        readonly View _view;
        readonly TagEngineCommonSettings _common;
        readonly CollisionContext _collisions;
        readonly XYZ _right, _up;
        /// <summary>
        /// Feet of model per millimetre of paper at this view's scale: at 1:100 one paper
        /// millimetre is 100 mm of model, 100 / 304.8 ≈ 0.328 ft. Every paper-mm constant below is
        /// multiplied by it.
        /// </summary>
        readonly double _paper;
        const double MaxLeaderMm = 12, MaxGapWithoutLeaderMm = 3;
        /// <summary>
        /// Counts of groups that found no clean place, by the first kind of overlap in their best
        /// score: index 0 model element, 1 another tag, 2 leader crossing a tag.
        /// </summary>
        readonly int[] _notFree = new int[3];
        /// <summary>
        /// Holds only single tags; members of a merged group are never added here.
        /// </summary>
        public IReadOnlyList<PendingTag> Placed { get { return _placed; } }
        readonly List<PendingTag> _placed = new List<PendingTag>();

        public TagLayout(Document document, View view, TagEngineCommonSettings common, CollisionContext collisions)
        {
            _document = document;
            _view = view;
            _common = common;
            _collisions = collisions;
            // Normalised so that dot products with them give true view-plane distances.
            _right = view.RightDirection.Normalize();
            _up = view.UpDirection.Normalize();
            _paper = view.Scale / 304.8;
        }

        /// <summary>
        /// Whether the group style of the settings puts several leaders on one tag.
        /// </summary>
        public static bool IsMultiLeaderStyle(TagEngineCommonSettings common)
        {
            return (common?.GroupStyle ?? "").IndexOf("Несколько", StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        public void Place(IList<PendingTag> pending, TagPlacementResult result,
            TagPlacementEngine.StageTimer timer = null)
        {
            // Nothing is regenerated or reported for an empty batch.
            if (pending.Count == 0) return;
            // Regeneration must come first, or the new tags have no bounding box or measurable
            // head yet.
            _document.Regenerate();
            var frames = new List<PendingTag>();
            foreach (var item in pending)
            {
                if (item.Tag.get_BoundingBox(_view) == null)
                {
                    // Revit did not build this tag on the view: the tag is
                    // removed and the element is reported.
                    _document.Delete(item.Tag.Id);
                    result.Skipped++;
                    result.Details.Add(item.OwnHostId.IntegerValue +
                                       ": Revit не показывает марку этого элемента на виде, элемент пропущен");
                    continue;
                }
                frames.Add(item);
            }

            // One batched measurement of this host; every mark that turns out
            // to be empty or unmeasurable is removed.
            timer?.Lap("перестройка вида");
            // Measurement is done once for all surviving tags rather than per tag; tags missing
            // from the returned map are treated as unmeasurable below.
            var rects = CollisionContext.MeasureHeads(_document, _view, frames.Select(x => x.Tag));
            var measured = new List<PendingTag>();
            foreach (var item in frames)
            {
                string text = null;
                // Reading the text can throw for some tags; the text then stays null, and with
                // SkipEmptyTags the tag is treated as empty.
                try { text = item.Tag.TagText; } catch { }
                if (!rects.TryGetValue(item.Tag.Id, out var extents) || !extents.IsValid
                    || (_common.SkipEmptyTags && TagText.IsEmpty(text)))
                {
                    _document.Delete(item.Tag.Id);
                    result.Skipped++;
                    result.Details.Add(item.OwnHostId.IntegerValue +
                                       ": марка пустая (у элемента не заполнены параметры марки)");
                    continue;
                }
                var head = item.Tag.TagHeadPosition;
                var hx = head.DotProduct(_right);
                var hy = head.DotProduct(_up);
                var drawn = CollisionContext.Drawn(item.Tag, extents, _view, _common);
                // The drawn rectangle is stored relative to the head point, so TagRect.Around can
                // rebuild it at any candidate head. For example, a head at x = 10 with a drawn
                // span of 9.5..11 gives extents -0.5..1.
                item.Extents = new TagRect { MinX = drawn.MinX - hx, MaxX = drawn.MaxX - hx, MinY = drawn.MinY - hy, MaxY = drawn.MaxY - hy, IsValid = true };
                item.Text = text ?? "";
                measured.Add(item);
            }
            timer?.Lap("измерение марок");

            // Larger groups are placed first, and ties are broken by tag id so the result does not
            // depend on input order. Since each placement is added to the collisions, earlier
            // groups get the better spots.
            foreach (var group in Groups(measured).OrderByDescending(g => g.Count).ThenBy(g => g[0].Tag.Id.IntegerValue))
            {
                try { PlaceGroup(group, result); }
                catch (Exception ex)
                {
                    // This transaction holds every other tag of the host, so one
                    // failure must not take them down with it: the tag is removed
                    // and the host carries on.
                    foreach (var item in group)
                    {
                        result.Failed++;
                        result.Details.Add(item.OwnHostId.IntegerValue + ": " + ex.Message);
                        if (_document.GetElement(item.Tag.Id) != null) _document.Delete(item.Tag.Id);
                    }
                }
            }
            timer?.Lap("поиск мест");
            // The no-free-place summary goes to the top of the details, ahead of the per-element
            // messages.
            if (_notFree.Sum() > 0)
                result.Details.Insert(0,
                    "Свободного места не нашлось: над элементом модели — " + _notFree[0] +
                    ", над другой маркой — " + _notFree[1] + ", выноска через марку — " + _notFree[2] + ".");
        }

        IEnumerable<List<PendingTag>> Groups(IList<PendingTag> items)
        {
            bool multi = IsMultiLeaderStyle(_common);
            // Only a multi-leader style with grouping enabled and a positive distance lets tags
            // share a key: same profile, tag type and text. Every other tag gets a key of its own,
            // so it forms a one-item cluster.
            foreach (var g in items.GroupBy(x =>
                multi && x.Profile.GroupNearbyHosts && x.Profile.GroupingDistanceMm > 0
                    ? x.Profile.Name + "|" + x.Tag.GetTypeId().IntegerValue + "|" + x.Text
                    : "single|" + x.Tag.Id.IntegerValue))
            {
                var left = g.ToList();
                // Unlike the paper-based sizes, the grouping distance is model millimetres
                // converted to feet, with no view scale.
                double distance = left[0].Profile.GroupingDistanceMm / 304.8;
                // Single-linkage clustering: the cluster grows while it is scanned, so members are
                // chained. With centres at 0, 400 and 800 mm and a 500 mm limit, all three join,
                // although the ends are 800 mm apart.
                while (left.Count > 0)
                {
                    var cluster = new List<PendingTag> { left[0] };
                    left.RemoveAt(0);
                    for (int i = 0; i < cluster.Count; i++)
                        for (int j = left.Count - 1; j >= 0; j--)
                            if (Distance2D(cluster[i].Center, left[j].Center) <= distance)
                            {
                                cluster.Add(left[j]);
                                left.RemoveAt(j);
                            }
                    yield return cluster;
                }
            }
        }

        void PlaceGroup(List<PendingTag> group, TagPlacementResult result)
        {
            var first = group[0];
            var profile = first.Profile;
            var extents = first.Extents;
            // The anchor is the tag's own centre for a single tag and the
            // average of the centres for a group.
            var common = group.Count == 1 ? first.Center : group.Select(x => x.Center).Aggregate(XYZ.Zero, (a, b) => a + b) / group.Count;
            // The anchor in view-plane coordinates; every candidate head is measured against it
            // and later turned back into a model point from it.
            double ax = common.DotProduct(_right), ay = common.DotProduct(_up);
            // Leader checks ignore the group's own tags and hosts, while the head body ignores the
            // tags plus the wider ignore set the collision context gives for each host.
            var leaderIgnore = group.Select(x => x.Tag.Id).Concat(group.Select(x => x.OwnHostId)).ToArray();
            var bodyIgnore = group.Select(x => x.Tag.Id).Concat(group.SelectMany(x => _collisions.HostIgnore(_document, x.OwnHostId))).ToArray();

            CollisionScore best = null;
            double bestX = ax, bestY = ay;

            // 1. The candidates the spreadsheet named are tried in order until
            //    one is clean. With leaders, and none of them clean, the nearest
            //    place around the first candidate is looked for.
            if (group.Count == 1 && first.Candidates != null && first.Candidates.Count > 0)
            {
                // Subtracting the extents' centre makes a candidate point the centre of the tag
                // rather than its head point.
                double cx = (extents.MinX + extents.MaxX) * 0.5;
                double cy = (extents.MinY + extents.MaxY) * 0.5;
                int i = 0;
                foreach (var candidate in first.Candidates)
                {
                    double px = candidate.DotProduct(_right) - cx;
                    double py = candidate.DotProduct(_up) - cy;
                    // The candidate's index in paper millimetres is charged as travel, so an
                    // earlier candidate wins a tie.
                    var score = Score(group, extents, px, py, i++ * _paper, bodyIgnore, leaderIgnore);
                    if (best == null || score.CompareTo(best) < 0) { best = score; bestX = px; bestY = py; }
                    if (best.IsClean) break;
                }
                // Best cannot be null here, because at least one candidate was scored.
                if (!best.IsClean && profile.UseLeaders)
                {
                    double cx0 = first.Candidates[0].DotProduct(_right) - cx;
                    double cy0 = first.Candidates[0].DotProduct(_up) - cy;
                    // The ring step is at least one paper millimetre, or half the tag's smaller
                    // side if larger. Rings reach out to 15 paper mm, and ring r holds 8r evenly
                    // spaced points.
                    double step = Math.Max(_paper, Math.Min(extents.Width, extents.Height) * 0.5);
                    for (int ring = 1; ring * step <= 15 * _paper; ring++)
                    {
                        for (int k = 8 * ring, j = 0; j < k; j++)
                        {
                            double angle = 2 * Math.PI * j / k;
                            double px = cx0 + Math.Cos(angle) * step * ring;
                            double py = cy0 + Math.Sin(angle) * step * ring;
                            // Heads whose leader would be invalid or longer than the profile
                            // allows are never scored.
                            if (!LooksRight(first, px, py)) continue;
                            // The travel charge carries on after the last named candidate and adds
                            // the ring radius, so any named candidate of equal score beats a ring
                            // point.
                            var score = Score(group, extents, px, py, i * _paper + step * ring, bodyIgnore, leaderIgnore);
                            if (score.CompareTo(best) < 0) { best = score; bestX = px; bestY = py; }
                        }
                        if (best.IsClean) break;
                    }
                }
            }
            else
            {
                // 2. The family's own free place next to this host, and then the
                //    nearest free one around the element.
                var owner = first.Tag.GetTypeId();
                // Only generator candidates that name no tag type, or this tag's own type, are
                // used. The host box is passed only for a single tag, because a group has no
                // single host.
                foreach (var c in PlacementCandidateGenerator.Generate(_view, common, group.Count == 1 ? first.HostBox : null, profile, _common).Where(x => x.TagTypeId == ElementId.InvalidElementId || x.TagTypeId == owner))
                {
                    double px = c.HeadPoint.DotProduct(_right), py = c.HeadPoint.DotProduct(_up);
                    // The candidate's direction decides which edge touches its point: rightward
                    // puts the tag's left edge there, leftward its right edge, and zero centres
                    // it. The same holds for up and down.
                    double cx = c.DirRight > 0 ? px - extents.MinX : c.DirRight < 0 ? px - extents.MaxX : px - (extents.MinX + extents.MaxX) * 0.5;
                    double cy = c.DirUp > 0 ? py - extents.MinY : c.DirUp < 0 ? py - extents.MaxY : py - (extents.MinY + extents.MaxY) * 0.5;
                    TryPlace(cx, cy);
                }
                if (best == null || !best.IsClean)
                {
                    double step = Math.Max(_paper, Math.Min(extents.Width, extents.Height) * 0.5);
                    // The sweep reaches three times the profile's maximum offset (model mm to
                    // feet) or 60 paper mm, whichever is farther.
                    double maxTravel = Math.Max(profile.MaxOffsetMm / 304.8 * 3, 60 * _paper);
                    for (int ring = 1; ring * step <= maxTravel; ring++)
                    {
                        for (int k = 8 * ring, j = 0; j < k; j++)
                        {
                            double angle = 2 * Math.PI * j / k;
                            TryPlace(ax + Math.Cos(angle) * step * ring, ay + Math.Sin(angle) * step * ring);
                        }
                        if (best.IsClean) break;
                    }
                }
            }

            // At most one counter is raised per group; a clean best raises none.
            if (best.ElementOverlaps > 0) _notFree[0]++;
            else if (best.TagOverlaps > 0) _notFree[1]++;
            else if (best.LeaderTagOverlaps > 0) _notFree[2]++;

            // Throwing here goes to the catch in Place, which deletes the group's tags and counts
            // them as failed.
            if (_common.SkipExcessiveOverlap && best.TotalCount > _common.MaxTagOverlaps)
                throw new System.InvalidOperationException("все варианты размещения превышают допустимое число наложений");

            // The chosen offset from the anchor is applied along the view's right and up, so the
            // head keeps the anchor's depth in the view.
            var head = common + _right * (bestX - ax) + _up * (bestY - ay);
            var rect = TagRect.Around(bestX, bestY, extents);
            foreach (var item in group)
            {
                item.Tag.TagHeadPosition = head;
                if (profile.UseLeaders)
                {
                    // Errors from these setters are swallowed, so the tag is kept with whatever
                    // leader state it has.
                    try { if (!item.Tag.HasLeader) item.Tag.HasLeader = true; if (item.Tag.LeaderEndCondition != LeaderEndCondition.Attached) item.Tag.LeaderEndCondition = LeaderEndCondition.Attached; }
                    catch { }
                    var path = Leader(item, extents, bestX, bestY);
                    // If the strict rules reject every elbow, the relaxed form still gives the tag
                    // a usable leader.
                    if (path.Invalid) path = Leader(item, extents, bestX, bestY, strict: false);
                    if (path.HasElbow)
                        try { TagApi.SetElbow(item.Tag, common + _right * (path.ElbowX - ax) + _up * (path.ElbowY - ay)); }
                        catch { }
                    // The leader stays registered for the other heads of the host:
                    // its line is drawn and has to keep clear of what comes next.
                    _collisions.AddLeader(item.Tag.Id, path.First);
                    _collisions.AddLeader(item.Tag.Id, path.Second);
                }
                result.Created++;
                result.CreatedTagIds.Add(item.Tag.Id);
            }
            // One rectangle is registered per group, since all its tags share the same head.
            _collisions.Add(first.Tag.Id, true, rect);
            if (group.Count > 1)
                result.Details.Add("Сгруппировано марок «" + first.Text + "»: " + group.Count + ".");
            else
                _placed.Add(first);
            // Returns before the local function below, which only TryPlace calls reach.
            return;

            // Scores a head position against the group's placement context and
            // keeps it when it beats the best one so far.
            void TryPlace(double hx, double hy)
            {
                // Travel is the straight distance from the anchor, so nearer places win ties on
                // overlaps.
                double dist = Math.Sqrt((hx - ax) * (hx - ax) + (hy - ay) * (hy - ay));
                var score = Score(group, extents, hx, hy, dist, bodyIgnore, leaderIgnore);
                // A candidate must be strictly better to replace the best, so the first of equal
                // ones is kept.
                if (best != null && score.CompareTo(best) >= 0) return;
                best = score; bestX = hx; bestY = hy;
            }
        }

        /// <summary>
        /// Once the layout is finished the tags are checked again; those in
        /// conflict are moved, worst first, to the best variant found, for up to
        /// the given number of rounds or until a round moves nothing.
        /// </summary>
        public TagRepairResult Repair(IEnumerable<PendingTag> items, int rounds = 3)
        {
            var result = new TagRepairResult();
            // Tags without valid extents, or already deleted, take no part in any round.
            var list = items.Where(x => x.Extents.IsValid && _document.GetElement(x.Tag.Id) != null).ToList();
            var cleaned = new HashSet<int>();
            // A reversed comparison, so the worst scores come first.
            var order = Comparer<CollisionScore>.Create((a, b) => b.CompareTo(a));
            for (int round = 0; round < rounds; round++)
            {
                var conflicts = list
                    .Select(x => new { Item = x, Score = Current(x) })
                    .Where(x => IsConflict(x.Score))
                    .OrderBy(x => x.Score, order)
                    .ToList();
                // Only the first round's count is reported as the number of conflicts found.
                if (round == 0) result.Conflicted = conflicts.Count;
                int moved = 0;
                foreach (var target in conflicts)
                {
                    var item = target.Item;
                    var head = item.Tag.TagHeadPosition;
                    double hx = head.DotProduct(_right), hy = head.DotProduct(_up);
                    var current = new[] { item.Tag.Id, item.OwnHostId };
                    var body = BodyIgnore(item);
                    var group = new List<PendingTag> { item };
                    // The current place is rescored with its real travel, because moves earlier in
                    // this round may already have cleared it.
                    var best = Score(group, item.Extents, hx, hy, Distance(item, hx, hy), body, current);
                    if (!IsConflict(best)) continue;
                    double bestX = hx, bestY = hy;
                    foreach (var candidate in Variants(item, hx, hy))
                    {
                        if (!LooksRight(item, candidate[0], candidate[1])) continue;
                        result.Variants++;
                        var score = Score(group, item.Extents, candidate[0], candidate[1], Distance(item, candidate[0], candidate[1]), body, current);
                        if (score.CompareTo(best) >= 0) continue;
                        best = score; bestX = candidate[0]; bestY = candidate[1];
                    }
                    // The tag is moved only when some variant scored strictly better than where it
                    // stands.
                    if (bestX == hx && bestY == hy) continue;
                    MoveTo(item, head, hx, hy, bestX, bestY);
                    // A set, so a tag moved in several rounds counts once in Moved.
                    cleaned.Add(item.Tag.Id.IntegerValue);
                    moved++;
                }
                if (moved == 0) break;
            }
            result.Moved = cleaned.Count;
            // Scored with zero travel, like the first pass, so only overlaps and the crop decide.
            result.Remaining = list.Count(x => IsConflict(Current(x)));
            return result;
        }

        static bool IsConflict(CollisionScore score)
        {
            // Travel and elbow count never make a conflict; only the crop and the three kinds of
            // overlap do.
            return score.OutsideCrop || score.ElementOverlaps > 0 || score.TagOverlaps > 0 || score.LeaderTagOverlaps > 0;
        }

        CollisionScore Current(PendingTag item)
        {
            var head = item.Tag.TagHeadPosition;
            // Travel is zero, so only overlaps and the crop are compared.
            return Score(new List<PendingTag> { item }, item.Extents, head.DotProduct(_right), head.DotProduct(_up), 0,
                BodyIgnore(item), new[] { item.Tag.Id, item.OwnHostId });
        }

        ElementId[] BodyIgnore(PendingTag item)
        {
            var ignore = new List<ElementId> { item.Tag.Id };
            ignore.AddRange(_collisions.HostIgnore(_document, item.OwnHostId));
            return ignore.ToArray();
        }

        TagRect HostRect(PendingTag item)
        {
            var element = _document.GetElement(item.OwnHostId);
            // A model element's own rect is used. For a link instance, or when the element is
            // gone, the stored host box is used.
            if (element != null && !(element is RevitLinkInstance)) return CollisionContext.ModelRect(element, _view);
            // With no host box the rect is returned empty, and Distance then counts the gap as
            // zero.
            if (item.HostBox == null) return new TagRect();
            return TagRect.From(item.HostBox, _view, Transform.Identity);
        }

        IEnumerable<double[]> Variants(PendingTag item, double hx, double hy)
        {
            var extents = item.Extents;
            double cx = (extents.MinX + extents.MaxX) * 0.5;
            double cy = (extents.MinY + extents.MaxY) * 0.5;
            // Candidate points are shifted by the extents' centre so that each one becomes the
            // tag's centre.
            if (item.Candidates != null)
                foreach (var point in item.Candidates)
                    yield return new[] { point.DotProduct(_right) - cx, point.DotProduct(_up) - cy };
            // For a tag without a leader the named candidates are the only
            // variants; otherwise the sweep below follows them.
            if (item.Candidates != null && item.Candidates.Count > 0 && !item.Profile.UseLeaders) yield break;
            if (item.HostAxis != null && item.Profile.UseLeaders)
            {
                // The two sides of the host axis, at several points along it,
                // just outside its faces.
                double nx = -item.HostAxis.DirY, ny = item.HostAxis.DirX;
                double half = Math.Max(extents.Width, extents.Height) * 0.5;
                // Midpoint first, then out towards both ends. With both sides and six gaps this
                // yields 84 variants.
                foreach (double along in new[] { 0.5, 0.35, 0.65, 0.2, 0.8, 0.1, 0.9 })
                {
                    item.HostAxis.PointAt(item.HostAxis.Length * along, out double px, out double py);
                    foreach (double side in new[] { 1, -1 })
                        foreach (double gap in new[] { 1.0, 2, 3, 4, 6, 8 })
                        {
                            // Clears half the host's width, half the tag's larger side and a gap
                            // of 1 to 8 paper mm.
                            double offset = item.HostAxis.Width * 0.5 + half + gap * _paper;
                            yield return new[] { px + nx * side * offset - cx, py + ny * side * offset - cy };
                        }
                }
            }
            else if (item.Profile.UseLeaders)
            {
                // A host with no axis: rings around its centre.
                double hx0 = item.Center.DotProduct(_right), hy0 = item.Center.DotProduct(_up);
                // Seven radii from 3 to 10 paper mm at 16 directions, giving 112 variants.
                foreach (double ring in new[] { 3.0, 4, 5, 6, 7, 8, 10 })
                    for (int i = 0; i < 16; i++)
                    {
                        double angle = 2 * Math.PI * i / 16;
                        yield return new[] { hx0 + Math.Cos(angle) * ring * _paper - cx,
                                            hy0 + Math.Sin(angle) * ring * _paper - cy };
                    }
            }
            else
            {
                // Without a leader: close rings around the element's centre.
                double hx0 = item.Center.DotProduct(_right), hy0 = item.Center.DotProduct(_up);
                // Smaller radii from 2 to 7 paper mm, since a tag without a leader must stay near
                // its element.
                foreach (double step in new[] { 2.0, 3, 4, 5, 6, 7 })
                    for (int i = 0; i < 16; i++)
                    {
                        double angle = 2 * Math.PI * i / 16;
                        yield return new[] { hx0 + Math.Cos(angle) * step * _paper - cx,
                                            hy0 + Math.Sin(angle) * step * _paper - cy };
                    }
            }
            // Every item ends with small steps around its current head (already head coordinates,
            // so no centre shift): 1.5 to 6 paper mm in twelve directions 30° apart.
            foreach (double offset in new[] { 1.5, 3, 4.5, 6 })
                for (int i = 0; i < 12; i++)
                {
                    double angle = 2 * Math.PI * i / MaxLeaderMm;
                    yield return new[] { hx + Math.Cos(angle) * offset * _paper, hy + Math.Sin(angle) * offset * _paper };
                }
        }

        bool LooksRight(PendingTag item, double hx, double hy)
        {
            double distance = Distance(item, hx, hy);
            // Without a leader the tag's gap to the host rectangle may be at most 3 paper mm. With
            // a leader, the leader may be at most 12 paper mm, and an invalid leader's maximal
            // length always fails.
            if (!item.Profile.UseLeaders) return distance <= 3 * _paper;
            return distance <= MaxLeaderMm * _paper;
        }

        double Distance(PendingTag item, double hx, double hy)
        {
            if (item.Profile.UseLeaders)
            {
                var path = Leader(item, item.Extents, hx, hy);
                // The length of the whole leader, both legs when it has an elbow. An invalid path
                // is given the largest double, so LooksRight rejects it.
                return path.Invalid ? double.MaxValue : path.First.Length + (path.HasElbow ? path.Second.Length : 0);
            }
            var host = HostRect(item);
            if (!host.IsValid) return 0;
            var rect = TagRect.Around(hx, hy, item.Extents);
            // Zero on an axis where the rectangles overlap, so a tag touching or over its host
            // gets distance 0.
            double dx = Math.Max(0, Math.Max(host.MinX - rect.MaxX, rect.MinX - host.MaxX));
            double dy = Math.Max(0, Math.Max(host.MinY - rect.MaxY, rect.MinY - host.MaxY));
            return Math.Sqrt(dx * dx + dy * dy);
        }

        void MoveTo(PendingTag item, XYZ head, double hx, double hy, double x, double y)
        {
            // Rebuilds a model point from the old head, keeping its depth in the view.
            XYZ At(double px, double py) { return head + _right * (px - hx) + _up * (py - hy); }
            item.Tag.TagHeadPosition = At(x, y);
            _collisions.Move(item.Tag.Id, TagRect.Around(x, y, item.Extents));
            if (!item.Profile.UseLeaders) return;
            var path = Leader(item, item.Extents, x, y);
            if (path.Invalid) path = Leader(item, item.Extents, x, y, strict: false);
            try
            {
                // With no elbow in the new path, an elbow left on the tag is put at the middle of
                // the first leg, so the leader draws straight.
                if (path.HasElbow) TagApi.SetElbow(item.Tag, At(path.ElbowX, path.ElbowY));
                else if (TagApi.HasElbowPoint(item.Tag)) TagApi.SetElbow(item.Tag, At((path.First.X0 + path.First.X1) * 0.5, (path.First.Y0 + path.First.Y1) * 0.5));
            }
            catch { }
            // The old legs are dropped first, or the tag would collide with its own former leader.
            _collisions.RemoveLeaders(item.Tag.Id);
            _collisions.AddLeader(item.Tag.Id, path.First);
            _collisions.AddLeader(item.Tag.Id, path.Second);
        }

        struct LeaderPath { public Segment2 First, Second; public bool HasElbow, Invalid; public double ElbowX, ElbowY; }

        CollisionScore Score(List<PendingTag> group, TagRect extents, double hx, double hy, double travel, ElementId[] bodyIgnore, ElementId[] ignore)
        {
            // The head against everything but the ignored bodies, then each
            // leader of the group.
            var score = _collisions.Evaluate(TagRect.Around(hx, hy, extents), travel, bodyIgnore);
            // The profile of the first tag decides for the whole group; groups share profile by
            // their key.
            if (!group[0].Profile.UseLeaders) return score;
            foreach (var item in group)
            {
                var path = Leader(item, extents, hx, hy);
                // An invalid leader makes this the worst possible score, so any valid place beats
                // it.
                if (path.Invalid) return new CollisionScore { TagOverlaps = int.MaxValue };
                if (path.HasElbow) score.Elbows++;
                // With an elbow the first leg is checked whole; the last leg is
                // checked without its final 1.5 mm at the host.
                var last = path.HasElbow ? path.Second : path.First;
                // The first leg is checked whole, and the last leg is trimmed by 1.5 paper mm at
                // the host before its check.
                if (path.HasElbow) _collisions.EvaluateLeader(score, path.First, item.HostAxis, ignore);
                _collisions.EvaluateLeader(score, last.Trim(0, 1.5 * _paper), item.HostAxis, ignore);
            }
            return score;
        }

        LeaderPath Leader(PendingTag item, TagRect extents, double hx, double hy, bool strict = true)
        {
            // The leader starts half the tag's smaller side away from the head, so the leader does
            // not start at the head's centre.
            double gap = Math.Min(extents.Width, extents.Height) * 0.5;
            var axis = item.HostAxis;
            if (axis == null) return new LeaderPath { First = new Segment2(hx, hy, item.Center.DotProduct(_right), item.Center.DotProduct(_up)).Trim(gap, 0) };
            // A head lying over the axis gets a straight leader to its foot.
            double margin = Math.Min(_paper, axis.Length * 0.5);
            // The margin keeps the foot off the axis ends by up to one paper mm, and by less on a
            // short axis.
            if (axis.Covers(hx, hy, margin))
            {
                axis.Foot(hx, hy, out double fx, out double fy);
                return new LeaderPath { First = new Segment2(hx, hy, fx, fy).Trim(gap, 0) };
            }
            // A leader may leave only perpendicular to the curve, to either of its sides.
            double along = axis.Along(hx, hy);
            // The attach point is clamped to the axis span, so past an end the leader is attached
            // near that end.
            double at = Math.Max(margin, Math.Min(axis.Length - margin, along));
            axis.PointAt(at, out double cx, out double cy);
            double nx = -axis.DirY, ny = axis.DirX;
            double dot = nx * (hx - cx) + ny * (hy - cy);
            // The normal is flipped towards the head, so dot becomes its perpendicular distance
            // from the axis.
            if (dot < 0) { nx = -nx; ny = -ny; dot = -dot; }
            // The elbow is set by the profile's mean leader angle, kept within
            // 0..80 degrees. Strict placement rejects an elbow too close to the
            // axis or a leg that is too short.
            double angle = Math.Max(0, Math.Min(80, (item.Profile.MinLeaderAngle +
                Math.Max(item.Profile.MinLeaderAngle, item.Profile.MaxLeaderAngle)) * 0.5));
            double horizontal = Math.Abs(along - at);
            // Example: MinLeaderAngle 30 and MaxLeaderAngle 60 give 45°. A head 4 units past the
            // clamped point and 6 off the axis gives an elbow 6 - 4·tan45° = 2 out. The slanted
            // leg is then 4 / cos45° ≈ 5.66 long.
            double vertical = dot - horizontal * Math.Tan(angle * Math.PI / 180);
            double length = horizontal / Math.Max(1e-9, Math.Cos(angle * Math.PI / 180));
            double floor = axis.Width * 0.5 + 2 * _paper;
            // A head straight over the span gives horizontal 0, so strict mode rejects it for a
            // too-short leg.
            if (strict && (vertical < floor || length < 3 * _paper)) return new LeaderPath { Invalid = true };
            // Relaxed mode lifts the elbow to the floor, but never beyond the head's own distance
            // from the axis.
            vertical = Math.Max(vertical, Math.Min(floor, dot));
            double ex = cx + nx * vertical, ey = cy + ny * vertical;
            // The second leg runs from the elbow straight back along the normal, so it meets the
            // axis at a right angle.
            return new LeaderPath { First = new Segment2(hx, hy, ex, ey).Trim(gap, 0), Second = new Segment2(ex, ey, cx, cy), HasElbow = true, ElbowX = ex, ElbowY = ey };
        }

        double Distance2D(XYZ a, XYZ b)
        {
            // Any depth along the view direction is ignored.
            double x = (a - b).DotProduct(_right), y = (a - b).DotProduct(_up);
            return Math.Sqrt(x * x + y * y);
        }
    }
}
