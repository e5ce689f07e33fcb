/*
 * Fills a dashboard of clash statistics and two paged lists of recent activity, and raises events
 * for actions it leaves to its owner. Update flattens the given tests into their items and writes
 * status counts, assignment counts, a fixed-percentage bar and two summary tables.
 * UpdateRecentActivities stores the activity list, and ApplyRecentRanges re-pages that stored list
 * whenever a range box loses focus or gets Enter, so ranges change without new data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Evdefen.Commands.Collisions.Views.Pages
{
    public partial class DashboardPage : UserControl
    {
        /// <summary>
        /// Raised with the clash key of the row selected in either recent grid on double click.
        /// </summary>
        public event Action<string> ActivityRequested;
        public event Action RefreshRequested;
        public event Action OldClashesRequested;
        /// <summary>
        /// Kept so the range boxes can re-page the last list given to UpdateRecentActivities; it
        /// starts empty, so paging before any update shows nothing.
        /// </summary>
        private List<ClashActivity> _recentActivities = new List<ClashActivity>();

        public DashboardPage(UIElement importPanel)
        {
            InitializeComponent();
            // The caller supplies the import panel, and it is hosted in the ImportHost content
            // area.
            ImportHost.Content = importPanel;
        }

        private void OnOldClashesClick(object sender, MouseButtonEventArgs e)
        {
            OldClashesRequested?.Invoke();
        }

        public void Update(IEnumerable<ClashTest> tests)
        {
            // A null sequence counts as no tests; the list is built once because TestSummary reads
            // it again.
            var loadedTests = tests == null ? new List<ClashTest>() : tests.ToList();
            var items = loadedTests.SelectMany(c => c.Groups).SelectMany(g => g.Items).ToList();
            var total = items.Count;
            var active = items.Count(i => i.Status == ClashStatus.Active);
            var checkedCount = items.Count(i => i.Status == ClashStatus.Checked);
            var approved = items.Count(i => i.Status == ClashStatus.Approved);
            var fixedCount = items.Count(i => i.Status == ClashStatus.Fixed);
            // Blank departments and the unassigned label both count as unassigned, so Unassigned
            // is the total minus this.
            var assigned = items.Count(i => !string.IsNullOrWhiteSpace(i.AssignedDepartment) && i.AssignedDepartment != "Не назначено");
            // Percent of items that are fixed, or 0 when there are none, which avoids dividing by
            // zero; e.g. 3 fixed of 8 gives 37.5, and 1 of 3 shows as 33.3% through the 0.#
            // format.
            var progress = total == 0 ? 0 : fixedCount * 100.0 / total;

            TotalValue.Text = total.ToString();
            ActiveValue.Text = active.ToString();
            CheckedValue.Text = checkedCount.ToString();
            ApprovedValue.Text = approved.ToString();
            FixedValue.Text = fixedCount.ToString();
            AssignedValue.Text = assigned.ToString();
            UnassignedValue.Text = (total - assigned).ToString();
            OldValue.Text = items.Count(i => i.IsOld).ToString();
            OldCaption.Text = $"Старше {ClashItem.AgeAlertDays} дн.";
            ProgressBar.Value = progress;
            ProgressValue.Text = $"{progress:0.#}%";

            // One row per department, with blank departments under the unassigned label; rows are
            // ordered by the sum of their four status counts, largest first, then by name.
            AssignmentSummary.ItemsSource = items
                .GroupBy(i => string.IsNullOrWhiteSpace(i.AssignedDepartment) ? "Не назначено" : i.AssignedDepartment)
                .Select(group => new AssignmentSummaryItem(
                    group.Key,
                    group.Count(item => item.Status == ClashStatus.Active),
                    group.Count(item => item.Status == ClashStatus.Checked),
                    group.Count(item => item.Status == ClashStatus.Approved),
                    group.Count(item => item.Status == ClashStatus.Fixed)))
                .OrderByDescending(item => item.Count)
                .ThenBy(item => item.Name)
                .ToList();

            // Tests whose names differ only in case merge into one row keyed by the first spelling
            // seen, and the row shows their summed ClashCount rather than an item count.
            TestSummary.ItemsSource = loadedTests
                .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => new SummaryItem(group.Key, group.Sum(test => test.ClashCount)))
                .OrderByDescending(i => i.Count)
                .ThenBy(i => i.Name)
                .ToList();
        }

        public void UpdateRecentActivities(IEnumerable<ClashActivity> activities)
        {
            var sorted = (activities ?? Enumerable.Empty<ClashActivity>()).ToList();
            _recentActivities = sorted;
            ApplyRecentRanges();
        }

        private void ApplyRecentRanges()
        {
            // Each grid has its own From/To boxes, so changes and comments page independently.
            GetRange(ChangeFromBox, ChangeToBox, out var changeSkip, out var changeTake);
            GetRange(CommentFromBox, CommentToBox, out var commentSkip, out var commentTake);
            RecentActivitiesGrid.ItemsSource = _recentActivities
                .Where(activity => activity.Type != ClashActivityType.Comment)
                .OrderByDescending(activity => activity.CreatedAt)
                .Skip(changeSkip)
                .Take(changeTake)
                .Select(activity => new RecentActivityItem(
                    activity.ClashKey,
                    activity.CreatedAt.ToString("dd.MM.yyyy HH:mm"),
                    activity.Author,
                    GetClashName(activity.ClashKey),
                    activity.Text))
                .ToList();
            // Comments only, so every activity lands in exactly one of the two grids.
            RecentCommentsGrid.ItemsSource = _recentActivities
                .Where(activity => activity.Type == ClashActivityType.Comment)
                .OrderByDescending(activity => activity.CreatedAt)
                .Skip(commentSkip)
                .Take(commentTake)
                .Select(activity => new RecentActivityItem(
                    activity.ClashKey,
                    activity.CreatedAt.ToString("dd.MM.yyyy HH:mm"),
                    activity.Author,
                    GetClashName(activity.ClashKey),
                    activity.Text))
                .ToList();
        }

        /// <summary>
        /// Turns 1-based inclusive From/To text into Skip/Take. A missing or unparsable From means
        /// 1, and values below 1 become 1. A missing To gives ten rows, a To below From gives one
        /// row, and the window is capped at 500 rows. E.g. From 5 with To empty gives skip 4, take
        /// 10; From 1 with To 2000 gives take 500.
        /// </summary>
        private static void GetRange(TextBox fromBox, TextBox toBox, out int skip, out int take)
        {
            var from = int.TryParse(fromBox?.Text, out var parsedFrom) ? Math.Max(1, parsedFrom) : 1;
            var to = int.TryParse(toBox?.Text, out var parsedTo) ? Math.Max(from, parsedTo) : from + 9;
            to = Math.Min(to, from + 499);
            skip = from - 1;
            take = to - from + 1;
        }

        /// <summary>
        /// Leaving a range box re-applies both ranges.
        /// </summary>
        private void OnRecentRangeChanged(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e) { ApplyRecentRanges(); }

        private void OnRecentRangeKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Enter applies; focus is then cleared and the key is marked handled so it stops
            // routing.
            if (e.Key != System.Windows.Input.Key.Return) return;
            ApplyRecentRanges();
            System.Windows.Input.Keyboard.ClearFocus();
            e.Handled = true;
        }

        private void OnRecentActivityDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Uses the grid's selected row, which works for both recent grids because each holds
            // RecentActivityItem rows.
            if (sender is DataGrid grid && grid.SelectedItem is RecentActivityItem activity)
                ActivityRequested?.Invoke(activity.ClashKey);
        }

        private void OnRefreshRecentClick(object sender, System.Windows.RoutedEventArgs e) { RefreshRequested?.Invoke(); }

        /// <summary>
        /// The name part of the key is shown as the clash name: part 1 of a "v2" key, part 3 of a
        /// "v2f" key (ClashIdentity.Create); a key without that part, or with it empty, is shown
        /// whole, and a blank key shows a dash.
        /// </summary>
        private static string GetClashName(string clashKey)
        {
            if (string.IsNullOrWhiteSpace(clashKey)) return "—";
            var parts = clashKey.Split('|');
            // Example: "v2f|a|b|Pipe" gives "Pipe"; any other first part reads part 1, so
            // "v2|Wall|x" gives "Wall".
            var name = parts[0] == "v2f" ? 3 : 1;
            return parts.Length > name && !string.IsNullOrWhiteSpace(parts[name]) ? parts[name] : clashKey;
        }

        /// <summary>
        /// Read-only row for the recent grids; the time is already formatted as text and the key is
        /// kept for ActivityRequested.
        /// </summary>
        public sealed class RecentActivityItem
        {
            public RecentActivityItem(string clashKey, string time, string author, string clashName, string text)
            {
                ClashKey = clashKey;
                Time = time;
                Author = author;
                ClashName = clashName;
                Text = text;
            }

            public string ClashKey { get; }
            public string Time { get; }
            public string Author { get; }
            public string ClashName { get; }
            public string Text { get; }
        }

        public sealed class SummaryItem
        {
            public SummaryItem(string name, int count)
            {
                Name = name;
                Count = count;
            }

            public string Name { get; }
            public int Count { get; }
        }

        public sealed class AssignmentSummaryItem
        {
            public AssignmentSummaryItem(string name, int active, int checkedCount, int approved, int fixedCount)
            {
                Name = name;
                Active = active;
                Checked = checkedCount;
                Approved = approved;
                Fixed = fixedCount;
            }

            public string Name { get; }
            public int Active { get; }
            public int Checked { get; }
            public int Approved { get; }
            public int Fixed { get; }
            /// <summary>
            /// Sums only these four statuses and serves as the sort key for AssignmentSummary.
            /// </summary>
            public int Count => Active + Checked + Approved + Fixed;
        }
    }
}
