/*
 * Shows per-version trends of collision counts for a selected project folder as a bar chart, a
 * table and KPI cards. LoadProjectAsync finds subfolders whose names parse as version names, loads
 * or builds one summary per folder on a background task, and stores them in _summaries sorted by
 * date and name. PopulateMetrics and ApplyView then rebuild the metric list, rows, axis labels and
 * KPIs from that cache without rereading folders. Mode 0 shows totals, mode 1 one test and mode 2
 * one section chosen in MetricCombo. Loading starts only once Activate has been called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Evdefen.Commands.Collisions.Views;

namespace Evdefen.Commands.Collisions.Views.Pages;

/// <summary>
/// Страница трендов по версиям с KPI.
/// </summary>
public partial class ReportsPage : System.Windows.Controls.UserControl, IDisposable
{
    private readonly EvdefenSettings _settings;
    /// <summary>
    /// Shared by export, metric listing and ApplyView; kept sorted by date, then by version name.
    /// </summary>
    private readonly List<VersionSummary> _summaries = new();

    /// <summary>
    /// Source for the load in flight, or null when none runs; each new load cancels the previous
    /// one before replacing it.
    /// </summary>
    private CancellationTokenSource _cancellation;
    /// <summary>
    /// Set while code changes combo items or selection, so ProjectChanged and MetricChanged do not
    /// start a load or redraw.
    /// </summary>
    private bool _updating;
    private bool _activated;

    private readonly LoadingPhraseAnimator _loadingPhrases;

    /// <summary>
    /// Одна точка тренда и соответствующая строка таблицы.
    /// </summary>
    public sealed class TrendRow
    {
        /// <summary>
        /// previous is the Count of the prior version with the same part, or null for the first
        /// one, e.g. previous 10 and Count 7 give Delta -3.
        /// </summary>
        public TrendRow(VersionSummary summary, VersionSummaryEntry entry, int? previous)
        {
            Date = summary.Date;
            Part = ReportVersionName.PartOf(summary.VersionName);
            FileCount = summary.FileCount;
            Active = entry.Active;
            Checked = entry.Checked;
            Approved = entry.Approved;
            Fixed = entry.Fixed;
            Count = entry.Count;
            Delta = previous.HasValue ? Count - previous.Value : null;
        }

        public DateTime Date { get; }
        public string Part { get; }
        /// <summary>
        /// DateTime.MinValue is shown as a dash, and a non-empty part is appended after a middle
        /// dot.
        /// </summary>
        public string DateText => (Date == DateTime.MinValue ? "—" : Date.ToString("dd.MM.yyyy")) + (Part.Length > 0 ? " · " + Part : "");
        public int FileCount { get; }
        public int Active { get; }
        public int Checked { get; }
        public int Approved { get; }
        public int Fixed { get; }
        public int Count { get; }
        public int? Delta { get; }
        /// <summary>
        /// Positive deltas get an explicit plus: 3 becomes "+3", -2 stays "-2", and null becomes a
        /// dash.
        /// </summary>
        public string DeltaText => Delta is null ? "—" : (Delta > 0 ? "+" + Delta : Delta.ToString());
        /// <summary>
        /// Bar heights stay zero until SetChartScale is called.
        /// </summary>
        public double ActiveHeight { get; private set; }
        public double CheckedHeight { get; private set; }
        public double ApprovedHeight { get; private set; }
        public double FixedHeight { get; private set; }
        public string Tooltip => $"{DateText}\nВсего: {Count}\nАктивные: {Active}\nПроанализированные: {Checked}\nПодтверждённые: {Approved}\nИсправленные: {Fixed}";

        /// <summary>
        /// Устанавливает фактическую высоту столбиков по выбранному масштабу оси.
        /// </summary>
        public void SetChartScale(double scale)
        {
            // scale is height per unit; ApplyView passes 235 / axisMax, so a value equal to the
            // axis maximum gets height 235.
            ActiveHeight = Active * scale;
            CheckedHeight = Checked * scale;
            ApprovedHeight = Approved * scale;
            FixedHeight = Fixed * scale;
        }
    }

    public ReportsPage(EvdefenSettings settings)
    {
        InitializeComponent();
        _loadingPhrases = new LoadingPhraseAnimator(text => LoadingPhraseText.Text = text);
        _settings = settings;
        _settings.SourcesChanged += SourcesChanged;
        ModeCombo.SelectedIndex = 0;
        // Before Activate this only fills the project list without loading data.
        RefreshProjects();
    }

    private void SourcesChanged(object? sender, EventArgs e)
    {
        RefreshProjects();
    }

    private void RefreshProjects()
    {
        // Setting ItemsSource and SelectedItem raises ProjectChanged; the flag suppresses it so at
        // most one load starts, on the next line.
        _updating = true;
        ProjectCombo.ItemsSource = _settings.ProjectSources.ToList();
        ProjectCombo.SelectedItem = _settings.ProjectSources.FirstOrDefault();
        _updating = false;
        if (_activated) LoadProjectAsync();
    }

    /// <summary>
    /// Активирует вкладку и загружает данные при первом выборе.
    /// </summary>
    public void Activate()
    {
        // Each call starts a load, cancelling any load already running.
        _activated = true;
        LoadProjectAsync();
    }

    private void ProjectChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_updating) LoadProjectAsync();
    }
    private void RefreshClick(object? sender, RoutedEventArgs e)
    {
        // forceRebuild is passed on to VersionSummaryStorage.LoadOrBuild for every version folder.
        LoadProjectAsync(forceRebuild: true);
    }

    private void ExportExcelClick(object? sender, RoutedEventArgs e)
    {
        // Export uses all cached summaries; the chosen mode and metric do not affect it.
        if (_summaries.Count == 0)
        {
            MessageBox.Show("Нет данных для выгрузки.");
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Книга Excel (*.xlsx)|*.xlsx", FileName = "Evdefen_Динамика_коллизий.xlsx" };
        // ShowDialog returns a nullable bool; only an explicit true continues.
        if (dialog.ShowDialog() != true) return;
        try
        {
            ExcelXmlExportService.ExportReports(dialog.FileName, _summaries);
        }
        catch (Exception exception)
        {
            EvdefenLogger.Error("Не удалось выгрузить отчёт Excel.", exception);
            MessageBox.Show(exception.Message, "Ошибка отчётов", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        MessageBox.Show("Отчёт Excel сохранён:\n" + dialog.FileName);
    }
    /// <summary>
    /// Being async void, callers cannot await it, so every failure is handled inside; overlapping
    /// calls are resolved by cancelling the older load.
    /// </summary>
    private async void LoadProjectAsync(bool forceRebuild = false)
    {
        // With no selection or a missing folder, any running load is cancelled and the cached
        // summaries and table are cleared.
        if (ProjectCombo.SelectedItem is not ProjectSourceSetting source || !System.IO.Directory.Exists(source.RootPath))
        {
            _cancellation?.Cancel();
            _summaries.Clear();
            TrendGrid.ItemsSource = null;
            Caption.Text = "Выберите проект с доступной папкой";
            return;
        }

        _cancellation?.Cancel();
        // Kept in a local so the lambda and finally block refer to this load's source even after a
        // newer call replaces _cancellation.
        var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        LoadingProgress.Visibility = System.Windows.Visibility.Visible;
        LoadingPhraseText.Visibility = System.Windows.Visibility.Visible;
        _loadingPhrases.Start("Подготавливаем отчёты…");
        Caption.Text = "Подготовка индексов версий…";

        try
        {
            var directories = System.IO.Directory.GetDirectories(source.RootPath)
                .Where(path => ReportVersionName.TryParse(System.IO.Path.GetFileName(path), out _))
                .OrderBy(path => path)
                .ToList();
            // Folders are processed one after another on the thread pool; the check before each
            // folder stops a cancelled load between folders.
            var summaries = await Task.Run(() => directories.Select(path =>
            {
                cancellation.Token.ThrowIfCancellationRequested();
                return VersionSummaryStorage.LoadOrBuild(path, cancellation.Token, forceRebuild);
            }).ToList(), cancellation.Token);
            // Checked again after resuming so a superseded load does not overwrite the newer
            // load's results.
            cancellation.Token.ThrowIfCancellationRequested();
            _summaries.Clear();
            // ApplyView's deltas and KPIs rely on this oldest-first order.
            _summaries.AddRange(summaries.OrderBy(item => item.Date).ThenBy(item => item.VersionName, StringComparer.CurrentCultureIgnoreCase));
            PopulateMetrics();
            ApplyView();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            Caption.Text = "Ошибка чтения динамики";
            EvdefenLogger.Error("Не удалось построить динамику отчётов.", exception);
            MessageBox.Show(exception.Message, "Ошибка отчётов", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Only the newest load hides the progress UI; a load cancelled by a newer one must
            // leave the indicator showing for that newer load.
            if (ReferenceEquals(_cancellation, cancellation))
            {
                _cancellation = null;
                LoadingProgress.Visibility = System.Windows.Visibility.Collapsed;
                LoadingPhraseText.Visibility = System.Windows.Visibility.Collapsed;
                _loadingPhrases.Stop();
            }
            // The source belongs to this call and is disposed whatever the outcome.
            cancellation.Dispose();
        }
    }

    private void ModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early while MetricCombo is not yet available.
        if (MetricCombo is null) return;
        PopulateMetrics();
        ApplyView();
    }

    private void MetricChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made by PopulateMetrics itself.
        if (!_updating) ApplyView();
    }

    private void PopulateMetrics()
    {
        if (ModeCombo is null || MetricCombo is null) return;
        var mode = ModeCombo.SelectedIndex;
        MetricCombo.Visibility = mode == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        // Mode 2 lists section names, mode 1 test names, and totals mode lists nothing.
        var names = mode switch
        {
            2 => _summaries.SelectMany(item => item.Sections).Select(item => item.Name),
            1 => _summaries.SelectMany(item => item.Tests).Select(item => item.Name),
            _ => Enumerable.Empty<string>()
        };
        _updating = true;
        // Names are deduplicated and sorted ignoring case; the first becomes the selected metric,
        // or -1 when the list is empty.
        MetricCombo.ItemsSource = names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToList();
        MetricCombo.SelectedIndex = MetricCombo.Items.Count > 0 ? 0 : -1;
        _updating = false;
    }

    /// <summary>
    /// Пересчитывает строки, графики, KPI и дельты без повторного чтения XML версий.
    /// </summary>
    private void ApplyView()
    {
        if (TrendGrid is null || ModeCombo is null) return;
        var mode = ModeCombo.SelectedIndex;
        // Null in totals mode or when no metric exists.
        var metric = MetricCombo?.SelectedItem as string;
        var rows = new List<TrendRow>();
        // Holds the last count per part, so each delta compares with the previous version of the
        // same part: parts A, B, A with counts 10, 4, 7 give deltas null, null, -3.
        var previousCounts = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var summary in _summaries)
        {
            VersionSummaryEntry? selected = mode switch
            {
                1 => summary.Tests.FirstOrDefault(item => string.Equals(item.Name, metric, StringComparison.OrdinalIgnoreCase)),
                0 => summary.Total,
                _ => summary.Sections.FirstOrDefault(item => string.Equals(item.Name, metric, StringComparison.OrdinalIgnoreCase))
            };
            // A version lacking the chosen test or section still gets a row, built from an entry
            // with only Name set.
            selected ??= new VersionSummaryEntry { Name = metric };
            var part = ReportVersionName.PartOf(summary.VersionName);
            rows.Add(new TrendRow(summary, selected, previousCounts.TryGetValue(part, out var previous) ? previous : null));
            previousCounts[part] = selected.Count;
        }
        // The maximum count is at least 1 so the logarithm in GetAxisMaximum is defined; a maximum
        // of 37 gives an axis of 50.
        var axisMax = GetAxisMaximum(Math.Max(1, rows.Select(item => item.Count).DefaultIfEmpty(0).Max()));
        foreach (var item in rows) item.SetChartScale(235.0 / axisMax);
        AxisMax.Text = axisMax.ToString("0");
        // Gridline labels sit at fifths of the axis maximum.
        Axis4.Text = (axisMax * 0.8).ToString("0");
        Axis3.Text = (axisMax * 0.6).ToString("0");
        Axis2.Text = (axisMax * 0.4).ToString("0");
        Axis1.Text = (axisMax * 0.2).ToString("0");
        // The chart runs oldest to newest while the table lists newest first.
        TrendChart.ItemsSource = rows;
        TrendGrid.ItemsSource = rows.OrderByDescending(item => item.Date).ToList();
        Caption.Text = mode == 1 ? "Тренд проверки: " + metric : mode == 0 ? "Тренд коллизий" : "Тренд раздела: " + metric;
        ApplyKpis(rows);
    }


    /// <summary>
    /// Вычисляет красивый верх оси.
    /// </summary>
    private static double GetAxisMaximum(double value)
    {
        // Rounds a fifth of the value up to 1, 2 or 5 times a power of ten: 37 gives step 7.4,
        // rounded to 10, so 50; 120 gives step 24, rounded to 50, so 250; 1 gives step 1, so 5.
        var step = Math.Max(1, value / 5.0);
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(step)));
        var normalized = step / magnitude;
        var roundedStep = (normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10) * magnitude;
        return roundedStep * 5;
    }

    private void PagePreviewMouseWheel(object? sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // An open dropdown keeps the wheel for its own list.
        if (ProjectCombo.IsDropDownOpen || ModeCombo.IsDropDownOpen || MetricCombo.IsDropDownOpen) return;
        // A positive wheel delta lowers the offset, scrolling toward the top; marking it handled
        // stops inner controls from also scrolling.
        ReportsScroll.ScrollToVerticalOffset(ReportsScroll.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    private void ApplyKpis(IList<TrendRow> rows)
    {
        // Unlike row deltas, the KPIs compare the newest row with the row before it, whatever its
        // part.
        var latest = rows.LastOrDefault();
        var previous = rows.Count > 1 ? rows[rows.Count - 2] : null;
        LatestTotal.Text = (latest?.Count ?? 0).ToString();
        LatestActive.Text = (latest?.Active ?? 0).ToString();
        LatestChecked.Text = (latest?.Checked ?? 0).ToString();
        LatestApproved.Text = (latest?.Approved ?? 0).ToString();
        LatestFixed.Text = (latest?.Fixed ?? 0).ToString();
        LatestFiles.Text = (latest?.FileCount ?? 0).ToString();
        VersionCount.Text = rows.Count.ToString();
        HeaderDate.Text = latest is null ? "" : "· " + latest.DateText;
        // Progress is the share of fixed collisions, e.g. 15 of 60 gives 25%, and 0 when there is
        // no row or the count is zero.
        var latestProgress = latest is null || latest.Count == 0 ? 0 : latest.Fixed * 100.0 / latest.Count;
        var previousProgress = previous is null || previous.Count == 0 ? 0 : previous.Fixed * 100.0 / previous.Count;
        LatestProgress.Text = $"{latestProgress:0.#}%";
        SetDelta(TotalDelta, latest?.Count, previous?.Count, false);
        SetDelta(ActiveDelta, latest?.Active, previous?.Active, false);
        // Only fixed collisions and progress count a rise as better; for total and active counts a
        // fall is better.
        SetDelta(FixedDelta, latest?.Fixed, previous?.Fixed, true);
        SetDelta(ProgressDelta, latestProgress, previous is null ? null : previousProgress, true, "%");
    }

    private static void SetDelta(TextBlock target, double? current, double? previous, bool increaseIsGood, string suffix = "")
    {
        // Without both values the delta shows a muted dash.
        if (current is null || previous is null)
        {
            target.Text = "—";
            target.Foreground = ClashPalette.Muted;
            return;
        }

        var delta = current.Value - previous.Value;
        // The minus sign comes from formatting, e.g. 12 against 15 gives "↘ -3".
        target.Text = (delta > 0 ? "↗ +" : delta < 0 ? "↘ " : "→ ") + delta.ToString("0.#") + suffix;
        // Changes under 0.001 count as no change and are drawn muted.
        var isImprovement = Math.Abs(delta) < 0.001 || (delta > 0) == increaseIsGood;
        target.Foreground = Math.Abs(delta) < 0.001 ? ClashPalette.Muted : isImprovement ? ClashPalette.Better : ClashPalette.Worse;
    }

    public void Dispose()
    {
        // Unsubscribing stops the settings from calling back into a disposed page.
        _settings.SourcesChanged -= SourcesChanged;
        // The cancelled load's finally block still disposes its own source.
        _cancellation?.Cancel();
        _loadingPhrases.Dispose();
    }
}
