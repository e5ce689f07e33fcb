using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Evdefen.TagManager.Core.Models;

namespace Evdefen.TagManager.Core.Placement
{
    /// <summary>
    /// Итог «Раздвинуть марки (перебор)»: сколько марок было с наложениями,
    /// сколько перенесено, сколько осталось и сколько позиций проверено.
    /// </summary>
    public sealed class TagRepairResult
    {
        public override string ToString() =>
            $"перебор вариантов: марок с наложениями {Conflicted}, перенесено {Moved}, осталось {Remaining} (проверено позиций {Variants})";

        /// <summary>Сколько марок было с наложениями.</summary>
        public int Conflicted { get; internal set; }

        /// <summary>Сколько марок перенесено на чистую позицию.</summary>
        public int Moved { get; internal set; }

        /// <summary>Сколько вариантов было проверено всего.</summary>
        public int Variants { get; internal set; }

        /// <summary>Сколько марок с наложениями не удалось раздвинуть — остаются на месте.</summary>
        public int Remaining { get; internal set; }
    }

    /// <summary>
    /// «Раздвинуть марки (перебор)» — для каждой выбранной марки вида берутся её
    /// чертёжный габарит, центр хоста и ось хоста, после чего <see cref="TagLayout"/>
    /// перебирает варианты положения против контекста столкновений вида.
    /// </summary>
    public static class TagRepair
    {
        /// <param name="document">Документ, в котором идёт пересчёт вариантов.</param>
        /// <param name="view">Вид, в котором лежат марки.</param>
        /// <param name="tagIds">Марки — собственные марки вида среди этих элементов; чужие пропускаются.</param>
        /// <param name="common">
        /// Общие настройки движка. <c>null</c> → значения по умолчанию.
        /// </param>
        /// <param name="leaderAngle">Угол выноски, градусы, для профиля каждой марки.</param>
        public static TagRepairResult Run(Document document, View view,
            IEnumerable<ElementId> tagIds, TagEngineCommonSettings common = null,
            double leaderAngle = 45)
        {
            // A null id list counts as empty. Only independent tags owned by this view are kept;
            // other elements and tags from other views are dropped silently.
            var tags = (tagIds ?? Enumerable.Empty<ElementId>())
                .Select(document.GetElement).OfType<IndependentTag>()
                .Where(x => x.OwnerViewId == view.Id).ToList();
            // Returns before any transaction is opened, so an empty selection leaves the document
            // untouched and every count at zero.
            if (tags.Count == 0)
                return new TagRepairResult();

            // своя транзакция — только если документ ещё не открыт на изменение
            var ownTransaction = !document.IsModifiable
                ? new Transaction(document, "Evdefen — раздвинуть марки") : null;
            try
            {
                // Failure handling must be set before Start. Warnings raised while tags move are
                // swallowed so they do not interrupt the run. When the caller already holds an
                // open transaction, its own failure handling applies instead.
                if (ownTransaction != null)
                {
                    var options = ownTransaction.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(new TagPlacementEngine.WarningSwallower());
                    ownTransaction.SetFailureHandlingOptions(options);
                    ownTransaction.Start();
                }

                // контекст столкновений вида и габариты голов марок
                var context = new CollisionContext(document, view, common);
                // Sizes are keyed by tag id. A tag with no measured or no valid size is skipped
                // below.
                var sizes = CollisionContext.MeasureHeads(document, view, tags);

                // направления вида
                var right = view.RightDirection.Normalize();
                var up = view.UpDirection.Normalize();

                var pending = new List<PendingTag>();
                foreach (var tag in tags)
                {
                    var host = Evdefen.TagManager.Core.Revit.TagApi.TaggedHost(tag);
                    // Tags skipped here never reach the layout, so they appear in none of the
                    // result counts.
                    if (host == null || !sizes.TryGetValue(tag.Id, out var size) || !size.IsValid)
                        continue;

                    // чертёжный габарит марки
                    size = CollisionContext.Drawn(tag, size, view, common);

                    var center = tag.TagHeadPosition;
                    // координаты головы марки в осях вида
                    var dx = center.DotProduct(right);
                    // Projecting the head onto the view axes gives its in-plane coordinates.
                    // Subtracting them below makes Extents relative to the head. For example, MinX
                    // 10 with dx 12 gives -2.
                    var dy = center.DotProduct(up);

                    var hostBox = CollisionContext.ModelRect(host, view);
                    // Fallback order for the host centre: point location, then the curve point at
                    // normalized parameter 0.5 (the midpoint), then the centre of the host box in
                    // the view plane, then the tag head itself. The box centre is built from the
                    // right and up axes only, so it has no component along the view direction.
                    var hostCenter = (host.Location as LocationPoint)?.Point
                        ?? (host.Location as Autodesk.Revit.DB.LocationCurve)
                            ?.Curve.Evaluate(0.5, true)
                        ?? (hostBox.IsValid
                            ? right * hostBox.CenterX + up * hostBox.CenterY
                            : center);

                    // Setting the minimum and maximum leader angle to the same value pins the
                    // leader to one angle. A tag without a leader keeps none.
                    pending.Add(new PendingTag
                    {
                        Tag = tag,
                        // профиль только для выноски: наличие выноски — как у марки,
                        // угол — заданный
                        Profile = new TagProfile
                        {
                            Name = string.Empty,
                            UseLeaders = tag.HasLeader,
                            MinLeaderAngle = leaderAngle,
                            MaxLeaderAngle = leaderAngle
                        },
                        Center = hostCenter,
                        OwnHostId = host.Id,
                        HostAxis = WallAxis.Of(host, view),
                        Extents = new TagRect
                        {
                            MinX = size.MinX - dx, MaxX = size.MaxX - dx,
                            MinY = size.MinY - dy, MaxY = size.MaxY - dy,
                            IsValid = true
                        }
                    });
                }

                // The collision context is given the settings exactly as passed, possibly null.
                // The layout always receives a non-null settings object.
                var layout = new TagLayout(document, view, common ?? new TagEngineCommonSettings(), context);
                var result = layout.Repair(pending, 3);
                // Commits only a transaction opened here. Inside a caller's transaction,
                // committing is left to the caller.
                ownTransaction?.Commit();
                return result;
            }
            finally
            {
                // If an exception skips the commit, disposing the started transaction discards its
                // changes.
                ownTransaction?.Dispose();
            }
        }
    }
}
