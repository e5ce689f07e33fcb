/*
 * Compares two report versions of a chosen project source and shows how each test's count changed
 * between them. Project sources come from the settings and are refreshed whenever they change. The
 * versions are subfolders whose names parse as report dates, listed newest first. A compare click
 * builds per-test counts for both versions on a background task, merges them into rows sorted by
 * size of change, and shows the rows and totals. Starting a new comparison cancels the previous
 * one, and only the run that is still current resets the progress display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace Evdefen.Commands.Collisions.Views.Pages
{
    public partial class ComparisonPage : UserControl, System.IDisposable
    {
        private readonly EvdefenSettings _settings;
        /// <summary>
        /// Source of the comparison now running; each compare replaces it, the finishing run clears
        /// it only if it is still current, and Dispose cancels it.
        /// </summary>
        private CancellationTokenSource _comparisonCancellation;
        private readonly LoadingPhraseAnimator _loadingPhrases;
        private bool _disposed;

        public ComparisonPage(EvdefenSettings settings)
        {
            InitializeComponent();
            // The animator pushes each new phrase through this callback into the loading label.
            _loadingPhrases = new LoadingPhraseAnimator(text =>
            {
                ComparisonLoadingText.Text = text;
            });
            _settings = settings;
            // Removed again in Dispose, since the settings object would otherwise keep a reference
            // to this page through the handler.
            _settings.SourcesChanged += OnSourcesChanged;
            RefreshProjects();
        }

        private void OnSourcesChanged(object sender, System.EventArgs e)
        {
            RefreshProjects();
        }

        private void RefreshProjects()
        {
            // Keeps the current project after a refresh if that source still exists, otherwise
            // falls back to the first source, or null when the list is empty.
            var selected = ProjectCombo.SelectedItem as ProjectSourceSetting;
            ProjectCombo.ItemsSource = _settings.ProjectSources.ToList();
            ProjectCombo.SelectedItem = selected != null && _settings.ProjectSources.Contains(selected)
                ? selected
                : _settings.ProjectSources.FirstOrDefault();
        }

        private void OnProjectChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null project or a missing root folder yields an empty list; with zero versions
            // neither branch below sets an index.
            var versions = GetVersions(ProjectCombo.SelectedItem as ProjectSourceSetting);
            FirstVersionCombo.ItemsSource = versions;
            SecondVersionCombo.ItemsSource = versions;
            // Versions are sorted newest first, so index 1 (the older one) goes left and index 0
            // (the newest) goes right; a positive delta therefore means the count grew in the
            // newer report.
            if (versions.Count >= 2)
            {
                FirstVersionCombo.SelectedIndex = 1;
                SecondVersionCombo.SelectedIndex = 0;
            }
            else if (versions.Count == 1)
            {
                FirstVersionCombo.SelectedIndex = 0;
                SecondVersionCombo.SelectedIndex = 0;
            }
        }

        private async void OnCompareClick(object sender, RoutedEventArgs e)
        {
            var first = FirstVersionCombo.SelectedItem as VersionOption;
            var second = SecondVersionCombo.SelectedItem as VersionOption;
            if (first == null || second == null)
            {
                MessageBox.Show("Выберите две версии отчетов.");
                return;
            }
            // Picking the same folder twice would compare a version with itself, so it is rejected
            // before any work starts.
            if (first.DirectoryPath == second.DirectoryPath)
            {
                MessageBox.Show("Для сравнения выберите разные версии.");
                return;
            }

            // The older run keeps its own token; when it ends, its finally sees a different source
            // in the field and leaves the progress display to this run.
            _comparisonCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            _comparisonCancellation = cancellation;
            ComparisonProgress.Visibility = Visibility.Visible;
            ComparisonLoadingText.Visibility = Visibility.Visible;
            _loadingPhrases.Start("Сравниваем версии…");
            ComparisonCaption.Text = "Выполняется сравнение…";
            ComparisonGrid.ItemsSource = null;
            try
            {
                // Only values captured here are used inside the task, so no control is touched off
                // the UI thread.
                var result = await Task.Run(() =>
                {
                    var firstAggregate = AggregateVersion(first, cancellation.Token);
                    var secondAggregate = AggregateVersion(second, cancellation.Token);
                    cancellation.Token.ThrowIfCancellationRequested();
                    // Names from both versions are merged case-insensitively; a name missing from
                    // one version gets 0 from TryGetValue.
                    var names = new HashSet<string>(firstAggregate.Counts.Keys, StringComparer.OrdinalIgnoreCase);
                    names.UnionWith(secondAggregate.Counts.Keys);
                    var rows = names.Select(name =>
                    {
                        firstAggregate.Counts.TryGetValue(name, out var a);
                        secondAggregate.Counts.TryGetValue(name, out var b);
                        return new ComparisonRow(name, a, b);
                    }).OrderByDescending(row => Math.Abs(row.Delta)).ThenBy(row => row.TestName).ToList();
                    return new ComparisonResult { First = firstAggregate, Second = secondAggregate, Rows = rows };
                }, cancellation.Token);
                // Checked again after the await because cancellation can arrive after the task has
                // finished; a superseded run must not overwrite the newer run's grid.
                cancellation.Token.ThrowIfCancellationRequested();
                ApplyResult(first, second, result);
                EvdefenLogger.Info($"Сравнены версии {first.Name} и {second.Name}.");
            }
            catch (OperationCanceledException)
            {
                EvdefenLogger.Info("Сравнение отчетов отменено.");
            }
            catch (System.Exception ex)
            {
                ComparisonCaption.Text = "Ошибка сравнения";
                EvdefenLogger.Error("Ошибка сравнения отчетов.", ex);
                MessageBox.Show(ex.Message, "Ошибка сравнения", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Only the run that is still current hides the progress display and clears the
                // field; a cancelled older run just disposes its own source.
                if (ReferenceEquals(_comparisonCancellation, cancellation))
                {
                    ComparisonProgress.Visibility = Visibility.Collapsed;
                    ComparisonLoadingText.Visibility = Visibility.Collapsed;
                    _loadingPhrases.Stop();
                    _comparisonCancellation = null;
                }
                cancellation.Dispose();
            }
        }

        private void ApplyResult(VersionOption first, VersionOption second, ComparisonResult result)
        {
            // Totals are the sums of per-test counts, and the delta is second minus first; totals
            // 10 and 7 give "-3" in the Better brush, a rise gets a "+" and Worse, zero gets
            // Muted.
            int firstTotal = result.First.Counts.Values.Sum();
            int secondTotal = result.Second.Counts.Values.Sum();
            int totalDelta = secondTotal - firstTotal;
            FirstCountColumn.Header = first.Name;
            SecondCountColumn.Header = second.Name;
            FirstTotalValue.Text = firstTotal.ToString();
            SecondTotalValue.Text = secondTotal.ToString();
            TotalDeltaValue.Text = totalDelta > 0 ? "+" + totalDelta : totalDelta.ToString();
            TotalDeltaValue.Foreground = totalDelta > 0 ? ClashPalette.Worse : totalDelta < 0 ? ClashPalette.Better : ClashPalette.Muted;
            ComparisonCaption.Text = $"Отчеты: {first.Name} → {second.Name}";
            ComparisonDetails.Text = $"Файлов отчётов: {result.First.FileCount} → {result.Second.FileCount} · " +
                                     $"Ошибок чтения: {result.First.ErrorCount + result.Second.ErrorCount}";
            ComparisonGrid.ItemsSource = result.Rows;
        }

        private static VersionAggregate AggregateVersion(VersionOption version, CancellationToken token)
        {
            var result = new VersionAggregate();
            // The summary for each version folder comes from VersionSummaryStorage; if two entries
            // differ only in case, the later one overwrites the earlier under the case-insensitive
            // key.
            var summary = VersionSummaryStorage.LoadOrBuild(version.DirectoryPath, token, false);
            result.FileCount = summary.FileCount;
            result.ErrorCount = summary.ErrorCount;
            foreach (var entry in summary.Tests)
                result.Counts[entry.Name] = entry.Count;
            return result;
        }

        private static List<VersionOption> GetVersions(ProjectSourceSetting project)
        {
            // Without a usable root folder the combos get an empty list instead of an exception.
            if (project == null || !Directory.Exists(project.RootPath))
                return new List<VersionOption>();
            return Directory.GetDirectories(project.RootPath)
                .Select(path => new { Path = path, Name = Path.GetFileName(path) })
                .Where(item => ReportVersionName.TryParse(item.Name, out _))
                .Select(item =>
                {
                    // The name is parsed a second time to get the date that the Where clause threw
                    // away; sorting is newest date first, then by name.
                    ReportVersionName.TryParse(item.Name, out var date);
                    return new VersionOption
                    {
                        Name = item.Name,
                        DirectoryPath = item.Path,
                        Date = date
                    };
                })
                .OrderByDescending(item => item.Date)
                .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private sealed class VersionOption
        {
            public string Name { get; set; }
            public string DirectoryPath { get; set; }
            public System.DateTime Date { get; set; }
            /// <summary>
            /// The combos show the folder name through this override.
            /// </summary>
            public override string ToString() => Name;
        }

        private sealed class VersionAggregate
        {
            public int FileCount { get; set; }
            public int ErrorCount { get; set; }
            /// <summary>
            /// Case-insensitive keys match the name set built during the comparison.
            /// </summary>
            public Dictionary<string, int> Counts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class ComparisonResult
        {
            public VersionAggregate First { get; set; }
            public VersionAggregate Second { get; set; }
            public List<ComparisonRow> Rows { get; set; }
        }

        public sealed class ComparisonRow
        {
            public ComparisonRow(string testName, int firstCount, int secondCount)
            {
                TestName = testName;
                FirstCount = firstCount;
                SecondCount = secondCount;
            }
            public string TestName { get; }
            public int FirstCount { get; }
            public int SecondCount { get; }
            /// <summary>
            /// Second minus first; going from 4 to 9 gives +5, shown as "+5" in the Worse brush.
            /// </summary>
            public int Delta => SecondCount - FirstCount;
            public string DeltaText => Delta > 0 ? "+" + Delta : Delta.ToString();
            public Brush DeltaBrush => Delta > 0 ? ClashPalette.Worse : Delta < 0 ? ClashPalette.Better : ClashPalette.Muted;
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (_disposed)
                return;
            _disposed = true;
            _settings.SourcesChanged -= OnSourcesChanged;
            // Cancels any running comparison; its own finally still disposes its source.
            _comparisonCancellation?.Cancel();
            _loadingPhrases.Dispose();
        }
    }
}
