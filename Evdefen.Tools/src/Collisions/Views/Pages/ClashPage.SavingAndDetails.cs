/*
 * Queues background saves of clash status and activity changes, rebuilds version summary indexes,
 * fills the clash details pane, applies department assignments and collects Revit project users as
 * assignment suggestions. Edits are recorded in pending report sets; CaptureAndQueuePendingSaves
 * turns them into write batches chained onto _saveQueue. After each batch, the affected version
 * directories go to a single summary worker that drains _pendingSummaryDirectories.
 * WaitForPendingSaves and WaitForSummaryRebuilds block on those queues with time limits.
 * Department edits change the selected items, log an activity, queue a save and raise the
 * dashboard events. The user search runs through QueueRevitAction and posts its results back with
 * Dispatcher.BeginInvoke.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using IDataObject = System.Windows.IDataObject;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;
using TreeView = System.Windows.Controls.TreeView;
using UserControl = System.Windows.Controls.UserControl;

namespace Evdefen.Commands.Collisions.Views.Pages
{
    public partial class ClashPage : UserControl, IDisposable
    {
        /// <summary>
        /// Builds the write list on the calling thread from the current pending sets and clears
        /// them, then appends one continuation to _saveQueue so batches run one after another on
        /// the thread pool. Documents are created here, so the background step only merges and
        /// writes the finished documents.
        /// </summary>
        private void CaptureAndQueuePendingSaves()
        {
            if (_pendingStatusReports.Count == 0 && _pendingActivityReports.Count == 0) return;
            var writes = new List<PersistenceWrite>();
            var summaries = new List<VersionSummaryWrite>();
            // Groups pending status report paths by their folder (case-insensitive) and drops
            // paths without one; each folder is a version directory. For example, "C:\V1\a.html"
            // and "c:\v1\b.html" form one group keyed by the first path's folder.
            foreach (var version in _pendingStatusReports
                .Where(path => !string.IsNullOrWhiteSpace(Path.GetDirectoryName(path)))
                .GroupBy(path => Path.GetDirectoryName(path), StringComparer.OrdinalIgnoreCase))
            {
                // A summary rebuild is queued only for a version folder that still has at least
                // one report in _loadedReportTests.
                var hasLoadedTests = _loadedReportTests
                    .Where(report => string.Equals(Path.GetDirectoryName(report.Key), version.Key, StringComparison.OrdinalIgnoreCase))
                    .ToList()
                    .Count > 0;
                if (hasLoadedTests)
                    summaries.Add(new VersionSummaryWrite { VersionDirectory = version.Key });
            }

            // Reports without loaded tests are skipped. Each status write carries an Ordinal copy
            // of the clash keys changed in that report; a report with no recorded keys gets an
            // empty set, not null.
            foreach (var report in _pendingStatusReports.ToList())
            {
                if (!_loadedReportTests.TryGetValue(report, out var tests)) continue;
                writes.Add(new PersistenceWrite
                {
                    Path = ClashStatusStorage.GetStatusFilePath(report),
                    Document = ClashStatusStorage.CreateDocument(tests),
                    Keys = _pendingStatusKeys.TryGetValue(report, out var keys)
                        ? new HashSet<string>(keys, StringComparer.Ordinal)
                        : new HashSet<string>(StringComparer.Ordinal),
                    Kind = PersistenceWriteKind.Status
                });
            }
            // Activity writes take a snapshot of the cached activities of each pending report;
            // reports with no cache entry produce no write.
            foreach (var report in _pendingActivityReports.ToList())
            {
                if (!_activityCache.TryGetValue(report, out var activities)) continue;
                writes.Add(new PersistenceWrite
                {
                    Path = ClashActivityStorage.GetDataFilePath(report),
                    Document = ClashActivityStorage.CreateDocument(activities.ToList()),
                    Kind = PersistenceWriteKind.Activity
                });
            }
            // The pending state is cleared whether or not a write was produced, so the next
            // capture starts from empty sets.
            _pendingStatusReports.Clear();
            _pendingStatusKeys.Clear();
            _pendingActivityReports.Clear();
            if (writes.Count == 0) return;
            // The lock makes reading and replacing _saveQueue one step, so two concurrent captures
            // chain their batches instead of one replacing the other's continuation.
            lock (_saveQueueLock)
            {
                _saveQueue = _saveQueue.ContinueWith(previous =>
                {
                    foreach (var write in writes)
                    {
                        // A failing write is logged and reported, and the loop moves on to the
                        // next write in the batch.
                        try
                        {
                            if (write.Kind == PersistenceWriteKind.Status)
                                ClashStatusStorage.MergeAndSaveDocument(write.Path, write.Document, write.Keys);
                            else ClashActivityStorage.MergeAndSaveDocument(write.Path, write.Document);
                        }
                        catch (Exception ex)
                        {
                            EvdefenLogger.Error(
                                "Ошибка фонового сохранения " +
                                (write.Kind == PersistenceWriteKind.Status ? "статусов." : "истории."),
                                ex);
                            NotifyPersistenceFailure();
                        }
                    }
                    // Summary rebuilds are queued only after every write in this batch has been
                    // attempted.
                    QueueVersionSummaryRebuilds(summaries.Select(summary => summary.VersionDirectory));
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Runs on the save thread, so the warning is posted to the dispatcher.
        /// _lastPersistenceWarningAt is read and set only inside that callback, which limits
        /// warnings to one per 30 seconds. Failures at 0 s and 10 s give one box; a failure at 35 s
        /// gives another. An exception from BeginInvoke itself is swallowed so the save loop keeps
        /// going.
        /// </summary>
        private void NotifyPersistenceFailure()
        {
            try
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // No warning is shown once the page has been disposed.
                    if (_disposed || DateTime.Now - _lastPersistenceWarningAt < TimeSpan.FromSeconds(30)) return;
                    _lastPersistenceWarningAt = DateTime.Now;
                    MessageBox.Show(
                        "Не удалось сохранить изменения коллизий. Проверьте доступ к папке отчёта. Подробности записаны в журнале настроек.",
                        "Сохранение изменений",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }));
            }
            catch { }
        }

        /// <summary>
        /// Waits for the last save batch known at call time, for up to 15 seconds. A timeout is
        /// only logged and does not stop the write. Batches chained after the snapshot is taken are
        /// not waited for.
        /// </summary>
        private void WaitForPendingSaves()
        {
            Task pendingSaves;
            lock (_saveQueueLock) pendingSaves = _saveQueue;
            try
            {
                if (!pendingSaves.Wait(TimeSpan.FromSeconds(15)))
                    EvdefenLogger.Error("Сохранение данных коллизий не завершилось за 15 секунд.",
                        new TimeoutException());
            }
            catch (Exception ex) { EvdefenLogger.Error("Ошибка ожидания сохранения данных коллизий.", ex); }
        }

        /// <summary>
        /// Adds non-blank directories to the pending set. The worker flag is checked and set inside
        /// the same lock, so at most one ProcessVersionSummaryQueue task runs at a time.
        /// </summary>
        private void QueueVersionSummaryRebuilds(IEnumerable<string> versionDirectories)
        {
            lock (_summaryQueueLock)
            {
                foreach (var directory in versionDirectories ?? Enumerable.Empty<string>())
                    if (!string.IsNullOrWhiteSpace(directory)) _pendingSummaryDirectories.Add(directory);
                if (_summaryWorkerRunning || _pendingSummaryDirectories.Count == 0) return;
                _summaryWorkerRunning = true;
                _summaryQueue = Task.Run(ProcessVersionSummaryQueue);
            }
        }

        /// <summary>
        /// Takes all pending directories in batches until the set is empty. The empty check and the
        /// flag reset happen under the same lock. A directory added during a batch is therefore
        /// picked up either by the next loop pass or by a newly started worker.
        /// </summary>
        private void ProcessVersionSummaryQueue()
        {
            while (true)
            {
                List<string> directories;
                lock (_summaryQueueLock)
                {
                    if (_pendingSummaryDirectories.Count == 0)
                    {
                        _summaryWorkerRunning = false;
                        break;
                    }
                    directories = _pendingSummaryDirectories.ToList();
                    _pendingSummaryDirectories.Clear();
                }
                foreach (var directory in directories)
                {
                    try
                    {
                        // Cancellation clears all pending directories, resets the worker flag and
                        // ends the worker. Any other error is logged for that directory, and the
                        // remaining directories are still processed.
                        _summaryCancellation.Token.ThrowIfCancellationRequested();
                        VersionSummaryStorage.LoadOrBuild(
                            directory,
                            _summaryCancellation.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        lock (_summaryQueueLock)
                        {
                            _pendingSummaryDirectories.Clear();
                            _summaryWorkerRunning = false;
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        EvdefenLogger.Error("Не удалось обновить индекс версии.", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Waits up to 5 seconds for the summary worker task recorded at call time; a timeout or
        /// error is only logged.
        /// </summary>
        private void WaitForSummaryRebuilds()
        {
            Task currentQueue;
            lock (_summaryQueueLock) currentQueue = _summaryQueue;
            try
            {
                if (!currentQueue.Wait(TimeSpan.FromSeconds(5)))
                    EvdefenLogger.Error("Индекс версии не остановился за 5 секунд.", new TimeoutException());
            }
            catch (Exception ex) { EvdefenLogger.Error("Ошибка ожидания обновления индекса версии.", ex); }
        }

        /// <summary>
        /// A null clash hides the status badge. Otherwise the badge shows the status text with the
        /// palette colours for that status, and both border and text background stay transparent.
        /// </summary>
        private void UpdateStatus(ClashItem clash)
        {
            if (clash == null)
            {
                txtStatus.Text = "";
                StatusBorder.Visibility = Visibility.Collapsed;
                StatusBorder.Background = Brushes.Transparent;
                StatusBorder.BorderBrush = Brushes.Transparent;
                return;
            }

            StatusBorder.Visibility = Visibility.Visible;
            txtStatus.Text = clash.StatusText;
            StatusBorder.Background = ClashPalette.BackgroundOf(clash.Status);
            StatusBorder.BorderBrush = Brushes.Transparent;
            txtStatus.Background = Brushes.Transparent;
            txtStatus.Foreground = ClashPalette.ForegroundOf(clash.Status);
        }

        private void ShowGroup(ClashGroup group)
        {
            ClearInfo();
            ShowImage(group.ImagePath);
        }

        /// <summary>
        /// When no report path is current, activity storage is chosen from the clash itself before
        /// the history is shown. _isUpdatingDepartment brackets the combo text change so the
        /// department handlers do not treat this programmatic change as a user edit.
        /// </summary>
        private void ShowClash(ClashItem clash)
        {
            if (_currentReportPath == null) ActivateActivityStorage(clash);
            FillInfo(clash);
            ShowImage(clash.ImagePath);
            ShowActivities(clash);

            _isUpdatingDepartment = true;
            DepartmentCombo.Text = clash.AssignedDepartment;
            _isUpdatingDepartment = false;
        }

        private void FillInfo(ClashItem clash)
        {
            if (clash == null)
            {
                ClearInfo();
                return;
            }

            txtClashName.Text = clash.Name;
            // Joins the parts that are not null with a middle-dot separator. The test part is left
            // out when it is blank or equals the report name ignoring case: ReportName "A" with
            // TestName "a" gives only "Отчёт «A»".
            txtClashReport.Text = string.Join("  ·  ", new[]
            {
                string.IsNullOrWhiteSpace(clash.ReportName) ? null : "Отчёт «" + clash.ReportName + "»",
                string.IsNullOrWhiteSpace(clash.TestName) ||
                    string.Equals(clash.TestName, clash.ReportName, StringComparison.CurrentCultureIgnoreCase)
                        ? null
                        : "тест «" + clash.TestName + "»"
            }.Where(value => value != null));

            // A new clash shows the "new since last version" text instead of its age, and age
            // shows only when ShowAge is set. Blank parts are dropped: with only DetectedAt set,
            // the line is just "Найдена dd.MM.yyyy HH:mm".
            txtClashMeta.Text = string.Join("  ·  ", new[]
            {
                clash.DetectedAt.HasValue
                    ? "Найдена " + clash.DetectedAt.Value.ToString("dd.MM.yyyy HH:mm")
                    : null,
                clash.IsNew
                    ? "новая с прошлой версии"
                    : (clash.ShowAge ? "висит " + clash.AgeText : null),
                clash.ClashPointText
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

            UpdateStatus(clash);
            FillElement(clash.Element1, e1Id, e1Model, e1Category, e1Family, e1Type);
            FillElement(clash.Element2, e2Id, e2Model, e2Category, e2Family, e2Type);
        }

        /// <summary>
        /// Writes one element's fields into the given controls, and blanks all five when the
        /// element is null.
        /// </summary>
        private void FillElement(
            ClashElement element,
            TextBox id,
            TextBlock model,
            TextBlock category,
            TextBlock family,
            TextBlock type)
        {
            if (element == null)
            {
                id.Text = "";
                model.Text = "";
                category.Text = "";
                family.Text = "";
                type.Text = "";
                return;
            }

            id.Text = element.ElementId.ToString();
            model.Text = element.ModelName;
            category.Text = element.Category;
            family.Text = element.Family;
            type.Text = element.Type;
        }

        /// <summary>
        /// Copies the trimmed element ID to the clipboard and selects the box text. Handled is set
        /// only after the copy succeeds, so on a clipboard error the default right-click handling
        /// still runs.
        /// </summary>
        private void OnElementIdRightClick(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is TextBox textBox) || string.IsNullOrWhiteSpace(textBox.Text)) return;
            try
            {
                Clipboard.SetText(textBox.Text.Trim());
                textBox.Focus();
                textBox.SelectAll();
                e.Handled = true;
            }
            catch (Exception ex) { EvdefenLogger.Error("Не удалось скопировать ID элемента.", ex); }
        }

        /// <summary>
        /// Resets every detail field, image, activity list and comment box. The department combo is
        /// cleared under _isUpdatingDepartment so the reset does not assign an empty department.
        /// </summary>
        private void ClearInfo()
        {
            txtClashName.Text = "";
            txtClashReport.Text = "";
            txtClashMeta.Text = "";
            UpdateStatus(null);
            FillElement(null, e1Id, e1Model, e1Category, e1Family, e1Type);
            FillElement(null, e2Id, e2Model, e2Category, e2Family, e2Type);
            ClashImage.Source = null;
            ActivityList.ItemsSource = null;
            CommentBox.Clear();
            _isUpdatingDepartment = true;
            DepartmentCombo.SelectedIndex = -1;
            DepartmentCombo.Text = "";
            _isUpdatingDepartment = false;
        }

        /// <summary>
        /// Only string items from the list are applied; programmatic changes and the no-selection
        /// case are ignored.
        /// </summary>
        private void OnDepartmentChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingDepartment || _selectedClash == null) return;
            if (DepartmentCombo.SelectedItem is string department) ApplyDepartment(department);
        }

        /// <summary>
        /// Applies typed text when focus leaves the combo. ApplyDepartment itself returns when no
        /// clash is selected.
        /// </summary>
        private void OnDepartmentLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!_isUpdatingDepartment) ApplyDepartment(DepartmentCombo.Text);
        }

        private void OnDepartmentKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            ApplyDepartment(DepartmentCombo.Text);
            DepartmentCombo.IsDropDownOpen = false;
            e.Handled = true;
        }

        /// <summary>
        /// A blank value becomes "Не назначено". The change applies to the whole multi-selection
        /// only when the current clash is part of it and more than one item is selected. Items that
        /// already have the value (ordinal ==) are skipped: with three selected and one already
        /// "ОВ", two activities are logged. Copies are synchronised, the save is queued and the
        /// views are refreshed only if some item changed.
        /// </summary>
        private void ApplyDepartment(string department)
        {
            if (_selectedClash == null) return;
            department = string.IsNullOrWhiteSpace(department) ? "Не назначено" : department.Trim();
            var targets = _selectedClashes.Contains(_selectedClash) && _selectedClashes.Count > 1
                ? _selectedClashes.ToList() : new List<ClashItem> { _selectedClash };
            var changed = false;
            foreach (var item in targets)
            {
                var previous = item.AssignedDepartment;
                if (previous == department) continue;
                item.AssignedDepartment = department;
                AddActivity(item, ClashActivityType.AssignmentChanged, "Назначение изменено: " + previous + " → " + department);
                changed = true;
            }
            if (!changed) return;
            SynchronizeLoadedCopies(targets, null, department);
            AddDepartmentSuggestion(department);
            QueueStatusAndActivitySave(targets);
            ShowActivities(_selectedClash);
            NotifyDashboardOnly();
        }

        /// <summary>
        /// Dashboard and analytics receive the tests of all loaded reports when any are loaded,
        /// otherwise _tests. The current-report event always receives _tests. Clearing
        /// _availableActivityCache makes the recent list rebuild.
        /// </summary>
        private void NotifyDashboardChanged()
        {
            _availableActivityCache = null;
            var tests = _loadedReportTests.Count > 0
                ? _loadedReportTests.Values.SelectMany(reportTests => reportTests) : _tests;
            DashboardDataChanged?.Invoke(tests);
            AnalyticsDataChanged?.Invoke(tests);
            CurrentReportDataChanged?.Invoke(_tests);
            NotifyRecentActivities();
        }

        private void NotifyDashboardOnly()
        {
            // Status, assignment and comment changes redraw only the dashboard; the analytics and
            // the current report keep their data.
            _availableActivityCache = null;
            DashboardDataChanged?.Invoke(_loadedReportTests.Count > 0
                ? _loadedReportTests.Values.SelectMany(reportTests => reportTests) : _tests);
            NotifyRecentActivities();
        }

        private void NotifyRecentActivities()
        {
            var recentActivities = GetAvailableActivities().ToList();
            RecentActivitiesChanged?.Invoke(recentActivities);
        }

        public void RefreshRecentActivities()
        {
            _ = RefreshRecentActivitiesAsync();
        }

        /// <summary>
        /// Cancels any earlier load and then reads each report's activity file on the thread pool.
        /// An unreadable file is logged and counts as an empty list. The loaded lists are merged
        /// into _activityCache without duplicates, and the recent activities are published.
        /// </summary>
        private async Task RefreshRecentActivitiesAsync()
        {
            _activityLoadCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            _activityLoadCancellation = cancellation;
            // The report paths are copied before the background work starts, so it does not
            // enumerate the dictionary while other code changes it.
            var reportPaths = _loadedReportTests.Keys.ToList();
            try
            {
                var loaded = await Task.Run(() =>
                {
                    var result = new Dictionary<string, List<ClashActivity>>(StringComparer.OrdinalIgnoreCase);
                    foreach (var report in reportPaths)
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        try
                        {
                            result[report] = ClashActivityStorage.Load(
                                ClashActivityStorage.GetDataFilePath(report));
                        }
                        catch (Exception ex)
                        {
                            EvdefenLogger.Error("Не удалось прочитать историю отчёта: " + report, ex);
                            result[report] = new List<ClashActivity>();
                        }
                    }
                    return result;
                }, cancellation.Token);
                // Checked again after the await, so a load replaced by a newer call does not merge
                // its data.
                cancellation.Token.ThrowIfCancellationRequested();
                foreach (var pair in loaded)
                {
                    if (_activityCache.TryGetValue(pair.Key, out var current))
                        MergeActivities(current, pair.Value);
                    else _activityCache[pair.Key] = pair.Value;
                }
                _availableActivityCache = null;
                NotifyRecentActivities();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                EvdefenLogger.Error("Не удалось обновить последние действия.", ex);
            }
            finally
            {
                // The field is cleared only if no newer call has replaced it, so the newer load
                // can still be cancelled.
                if (ReferenceEquals(_activityLoadCancellation, cancellation))
                    _activityLoadCancellation = null;
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Returns the cached list when there is one; null means the cache is invalid. With reports
        /// loaded, it joins the cached activities of those reports in key order. Otherwise it
        /// copies _activities, or returns an empty list when _activities is null.
        /// </summary>
        private IEnumerable<ClashActivity> GetAvailableActivities()
        {
            if (_availableActivityCache != null) return _availableActivityCache;
            _availableActivityCache = _loadedReportTests.Count > 0
                ? _loadedReportTests.Keys
                    .Where(path => _activityCache.ContainsKey(path))
                    .SelectMany(path => _activityCache[path])
                    .ToList()
                : (_activities ?? new List<ClashActivity>()).ToList();
            return _availableActivityCache;
        }

        /// <summary>
        /// Adds source activities whose identity is not yet in the target. Identities are also
        /// added to the set as they go, so duplicates inside the source are kept only once.
        /// </summary>
        private static void MergeActivities(
            ICollection<ClashActivity> target,
            IEnumerable<ClashActivity> source)
        {
            var existing = new HashSet<string>(
                target.Select(GetActivityIdentity), StringComparer.Ordinal);
            foreach (var activity in source ?? Enumerable.Empty<ClashActivity>())
            {
                if (!existing.Add(GetActivityIdentity(activity))) continue;
                target.Add(activity);
            }
        }

        /// <summary>
        /// Builds an ordinal identity from key, type, round-trip timestamp, author and text, joined
        /// by U+001F so field boundaries stay apart ("ab"+"c" differs from "a"+"bc"). A null
        /// activity gives all-empty fields.
        /// </summary>
        private static string GetActivityIdentity(ClashActivity activity)
        {
            return string.Join("\u001F",
                activity?.ClashKey ?? "", activity?.Type.ToString() ?? "",
                activity?.CreatedAt.ToString("o") ?? "",
                activity?.Author ?? "", activity?.Text ?? "");
        }

        /// <summary>
        /// Tries the current tests first. Otherwise it finds the first loaded report that holds the
        /// key; the default pair has a null Key when none does. It then stores the key in
        /// _pendingClashKey before switching ReportCombo to that report's option. Nothing happens
        /// if the report has no option in the combo.
        /// </summary>
        public void OpenClashByKey(string clashKey)
        {
            if (string.IsNullOrWhiteSpace(clashKey)) return;
            if (SelectClashByKey(clashKey)) return;
            var report = _loadedReportTests.FirstOrDefault(pair =>
                FindClashByKey(pair.Value, clashKey) != null);
            if (string.IsNullOrWhiteSpace(report.Key)) return;
            var option = ReportCombo.Items.OfType<HtmlReportOption>()
                .FirstOrDefault(item => string.Equals(item.FullPath, report.Key, StringComparison.OrdinalIgnoreCase));
            if (option == null) return;
            _pendingClashKey = clashKey;
            ReportCombo.SelectedItem = option;
        }

        public IEnumerable<ClashTest> GetLoadedTests()
        {
            return _tests.ToList();
        }

        /// <summary>
        /// Saves pending changes and waits for them before reloading, so the reload from disk
        /// includes this page's own edits. It then drops cached activities and reloads statuses
        /// into every loaded report. File paths and activities are re-resolved for the current
        /// report, or for the selected clash when no report is current.
        /// </summary>
        public void RefreshImportedCorrections()
        {
            CaptureAndQueuePendingSaves();
            WaitForPendingSaves();

            _activityCache.Clear();
            foreach (var report in _loadedReportTests)
                ClashStatusStorage.Load(
                    ClashStatusStorage.GetStatusFilePath(report.Key),
                    report.Value);

            if (!string.IsNullOrWhiteSpace(_currentReportPath))
            {
                _statusFilePath = ClashStatusStorage.GetStatusFilePath(_currentReportPath);
                _activityFilePath = ClashActivityStorage.GetDataFilePath(_currentReportPath);
                _activities = GetActivitiesForReport(_currentReportPath, loadIfMissing: true);
            }
            else if (_selectedClash != null)
                ActivateActivityStorage(_selectedClash);

            _availableActivityCache = null;
            RefreshDepartmentSuggestions();
            ApplySearch();
            if (_selectedClash != null) ShowClash(_selectedClash);
            NotifyDashboardChanged();
        }

        /// <summary>
        /// If the clash is already selected, setting SelectedItem again raises no change, so
        /// ShowClash is called directly.
        /// </summary>
        private bool SelectClashByKey(string clashKey)
        {
            var item = FindClashByKey(_tests, clashKey);
            if (item == null) return false;
            if (CollisionsList.SelectedItem == item) ShowClash(item);
            else CollisionsList.SelectedItem = item;
            CollisionsList.ScrollIntoView(item);
            return true;
        }

        /// <summary>
        /// Returns the first item whose storage key matches ignoring case, or null.
        /// </summary>
        private static ClashItem FindClashByKey(IEnumerable<ClashTest> tests, string clashKey)
        {
            foreach (var test in tests ?? Enumerable.Empty<ClashTest>())
            foreach (var group in test.Groups)
            foreach (var item in group.Items)
            {
                if (string.Equals(ClashStatusStorage.GetKey(test, group, item), clashKey, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Adds a department only if no existing suggestion matches ignoring case.
        /// </summary>
        private void AddDepartmentSuggestion(string department)
        {
            if (_departmentSuggestions.Any(item => string.Equals(item, department, StringComparison.OrdinalIgnoreCase))) return;
            _departmentSuggestions.Add(department);
        }

        /// <summary>
        /// Combines the assigned departments, leaving out blanks and the "Не назначено"
        /// placeholder, with the project users and the Revit user name. The result is de-duplicated
        /// and sorted ignoring case, then the existing collection is refilled in place.
        /// </summary>
        private void RefreshDepartmentSuggestions()
        {
            var sourceTests = _loadedReportTests.Count > 0
                ? _loadedReportTests.Values.SelectMany(reportTests => reportTests)
                : (_tests ?? Enumerable.Empty<ClashTest>());
            var suggestions = sourceTests
                .SelectMany(test => test.Groups)
                .SelectMany(group => group.Items)
                .Select(item => item.AssignedDepartment)
                .Where(value => !string.IsNullOrWhiteSpace(value) &&
                                !string.Equals(value, "Не назначено", StringComparison.OrdinalIgnoreCase))
                .Concat(_projectUsers)
                .Concat(new[] { _revitUserName })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            _departmentSuggestions.Clear();
            foreach (var suggestion in suggestions) _departmentSuggestions.Add(suggestion);
        }

        /// <summary>
        /// The button stays disabled while the request is accepted or pending and is re-enabled in
        /// the callback. Here it is restored only when Revit refuses the request.
        /// </summary>
        private void OnLoadProjectUsersClick(object sender, RoutedEventArgs e)
        {
            LoadProjectUsersButton.IsEnabled = false;
            LoadProjectUsersButton.Content = "Поиск...";
            var queued = QueueRevitAction(CollectProjectUsers);
            if (queued != ExternalEventRequest.Accepted && queued != ExternalEventRequest.Pending)
            {
                LoadProjectUsersButton.IsEnabled = true;
                LoadProjectUsersButton.Content = "Пользователи";
                MessageBox.Show(
                    "Revit сейчас не может запустить поиск пользователей. Попробуйте ещё раз.",
                    "Пользователи проекта",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Runs with the Revit UIApplication. It always adds the current user name when it is not
        /// blank. For a workshared document it reads creator, last editor and owner from the
        /// worksharing tooltip of every non-type element, so the run time grows with element count.
        /// Per-element failures are skipped.
        /// </summary>
        private void CollectProjectUsers(UIApplication application)
        {
            var users = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(application.Application.Username))
                users.Add(application.Application.Username.Trim());

            var document = application.ActiveUIDocument?.Document;
            string error = null;
            if (document == null) error = "Активный проект Revit не найден.";
            else if (document.IsWorkshared)
            {
                foreach (var elementId in new FilteredElementCollector(document).WhereElementIsNotElementType().ToElementIds())
                {
                    try
                    {
                        using (var info = WorksharingUtils.GetWorksharingTooltipInfo(document, elementId))
                        {
                            AddProjectUser(users, info.Creator);
                            AddProjectUser(users, info.LastChangedBy);
                            AddProjectUser(users, info.Owner);
                        }
                    }
                    catch { }
                }
            }
            else error = "Проект не является совместным. Добавлен только текущий пользователь Revit.";

            // The results, the suggestion refresh and the button reset are posted through the
            // dispatcher, and the message reports the user count plus any note.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                _projectUsers.Clear();
                foreach (var user in users) _projectUsers.Add(user);
                RefreshDepartmentSuggestions();
                LoadProjectUsersButton.IsEnabled = true;
                LoadProjectUsersButton.Content = "Пользователи";
                var message = $"Найдено пользователей: {users.Count}.";
                if (!string.IsNullOrWhiteSpace(error)) message += Environment.NewLine + error;
                MessageBox.Show(message, "Пользователи проекта", MessageBoxButton.OK, MessageBoxImage.Information);
            }));
        }
    }
}
