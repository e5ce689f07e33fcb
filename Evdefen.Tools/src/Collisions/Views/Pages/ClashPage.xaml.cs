/*
 * Loads Navisworks clash reports into the page and filters the clashes shown. A folder-wide load
 * parses every report on a worker thread and fills the shared per-file cache `_loadedReportTests`
 * and the `_activityCache`, and per-folder empty-report indexes let it skip known empty files. It
 * then rebuilds the report combo and opens either the merged view or the single remaining report.
 * A single-report load reuses a cached parse when one exists. Two cancellation sources keep
 * overlapping loads apart and decide when the shared progress bar and phrase timer stop.
 * `ApplySearch` reads `_tests` after any load and applies the text, status, lifecycle and activity
 * filters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.Collisions.Views.Pages
{
    public partial class ClashPage : UserControl, IDisposable
    {
        /// <summary>
        /// Builds the combo entries from file paths, selects the first entry whose `FullPath`
        /// equals `selectedPath` ignoring case, and returns that entry (or null).
        /// </summary>
        private HtmlReportOption PopulateReportCombo(IEnumerable<string> paths, string selectedPath)
        {
            var options = paths
                .SelectMany(path =>
                {
                    // A cached file with two or more tests yields one entry per test, keyed by
                    // `InstanceKey`. For example, A.html with tests T1 and T2 gives entries "T1"
                    // and "T2", both pointing at A.html. Any other file yields a single entry
                    // named after the file without its extension.
                    if (_loadedReportTests.TryGetValue(path, out var tests) && tests.Count > 1)
                    {
                        return tests.Select(test => new HtmlReportOption
                        {
                            FullPath = path,
                            TestKey = test.InstanceKey,
                            DisplayName = test.Name
                        });
                    }

                    return new[]
                    {
                        new HtmlReportOption
                        {
                            FullPath = path,
                            DisplayName = Path.GetFileNameWithoutExtension(path)
                        }
                    };
                })
                .OrderBy(option => option.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The merged entry is added only when two or more entries exist, and it always goes
            // first. It has no `FullPath`.
            if (options.Count > 1)
            {
                options.Insert(0, new HtmlReportOption
                {
                    DisplayName = "Все отчёты",
                    IsAllReports = true
                });
            }

            // When several per-test entries share one path, the first one in name order is
            // selected.
            var selected = options.FirstOrDefault(option =>
                string.Equals(option.FullPath, selectedPath, StringComparison.OrdinalIgnoreCase));
            // The flag is true only while the items and selection are replaced here.
            _isUpdatingReportSelection = true;
            ReportCombo.ItemsSource = options;
            ReportCombo.SelectedItem = selected;
            _isUpdatingReportSelection = false;
            return selected;
        }

        /// <summary>
        /// Shows every cached test at once, so no single file is current.
        /// </summary>
        private void LoadAllReports()
        {
            _tests = _loadedReportTests.Values.SelectMany(tests => tests).ToList();
            // Clearing the current path and the status and activity file paths leaves no file
            // bound to the merged view. The activity list becomes empty rather than null.
            _currentReportPath = null;
            _statusFilePath = null;
            _activityFilePath = null;
            _activities = new List<ClashActivity>();
            _selectedClashes.Clear();
            _selectedClash = null;
            SearchBox.Clear();
            SetVisibleClashes(_tests.SelectMany(test => test.Groups).SelectMany(group => group.Items));
            ClearInfo();
            UpdateClashCount(_tests);
            CurrentReportDataChanged?.Invoke(_tests);
            ImportSummaryText.Text = $"Все отчёты · Коллизий: {_tests.Sum(test => test.ClashCount)}";
        }

        /// <summary>
        /// Scans `reportPaths` in the background and stores every non-empty report in the cache. It
        /// then chooses what to show: the merged view when the combo has two or more entries, the
        /// one entry's report or test when there is exactly one, and an empty combo otherwise.
        /// </summary>
        private async Task LoadAnalyticsScopeAsync(IList<string> reportPaths)
        {
            // This source is stored in the field but never cancelled here. `Dispose` is what
            // cancels it.
            var cancellation = new CancellationTokenSource();
            _analyticsLoadCancellation = cancellation;
            EvdefenLogger.Info($"Начата сводная загрузка аналитики: файлов={reportPaths.Count}.");
            try
            {
                var result = await Task.Run(() =>
                {
                    var reports = new Dictionary<string, List<ClashTest>>(StringComparer.OrdinalIgnoreCase);
                    var activities = new Dictionary<string, List<ClashActivity>>(StringComparer.OrdinalIgnoreCase);
                    // Each distinct folder's index is loaded once and shared by all reports in
                    // that folder. Paths with no directory get no index.
                    var indexStorages = reportPaths
                        .Select(Path.GetDirectoryName)
                        .Where(path => !string.IsNullOrWhiteSpace(path))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(path => path, ReportIndexStorage.Load, StringComparer.OrdinalIgnoreCase);
                    var errorCount = 0;
                    foreach (var reportPath in reportPaths)
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        try
                        {
                            var folder = Path.GetDirectoryName(reportPath);
                            var indexStorage = folder != null && indexStorages.TryGetValue(folder, out var loadedIndex)
                                ? loadedIndex
                                : null;
                            // A report that its folder index lists as currently empty is skipped
                            // without being parsed.
                            if (indexStorage?.IsCurrentEmpty(reportPath) == true)
                            {
                                continue;
                            }

                            var tests = NavisworksReportParser.Parse(reportPath);
                            // The parse result is recorded in the index before the zero-clash
                            // check, so empty reports are remembered for the next scan.
                            indexStorage?.Record(reportPath, tests);
                            // Reports with zero clashes are left out of the cache. Their statuses
                            // and activities are not loaded.
                            if (tests.Sum(test => test.ClashCount) == 0)
                            {
                                continue;
                            }

                            var statusFilePath = ClashStatusStorage.GetStatusFilePath(reportPath);
                            ClashStatusStorage.Load(statusFilePath, tests);
                            reports[reportPath] = tests;
                            activities[reportPath] = ClashActivityStorage.Load(
                                ClashActivityStorage.GetDataFilePath(reportPath));
                        }
                        catch (Exception reportException)
                        {
                            // A failing report is counted and logged, and the scan continues with
                            // the next path.
                            errorCount++;
                            EvdefenLogger.Error($"Не удалось включить отчёт в общую аналитику: {reportPath}",
                                reportException);
                        }
                    }

                    // Each folder's index then drops entries not among this scan's paths in that
                    // folder, and is saved. A failed save is only logged.
                    foreach (var storage in indexStorages)
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        try
                        {
                            storage.Value.RemoveMissing(reportPaths.Where(path =>
                                string.Equals(Path.GetDirectoryName(path), storage.Key,
                                    StringComparison.OrdinalIgnoreCase)));
                            storage.Value.Save();
                        }
                        catch (Exception indexException)
                        {
                            EvdefenLogger.Error("Не удалось обновить индекс пустых отчётов: " + storage.Key,
                                indexException);
                        }
                    }

                    return new AnalyticsScopeResult
                    {
                        Reports = reports,
                        Activities = activities,
                        ErrorCount = errorCount
                    };
                }, cancellation.Token);
                // Cancellation after the worker finishes still aborts before any page state
                // changes.
                cancellation.Token.ThrowIfCancellationRequested();

                // The open report's full test list is captured before the cache is cleared. It
                // comes from the cache, or from `_tests` when the file is not cached, so that
                // report stays available even if the scan skipped it.
                var currentReportTests = !string.IsNullOrWhiteSpace(_currentReportPath)
                    && _loadedReportTests.TryGetValue(_currentReportPath, out var cachedReportTests)
                    ? cachedReportTests
                    : _tests;
                _loadedReportTests.Clear();
                foreach (var report in result.Reports)
                {
                    _loadedReportTests[report.Key] = report.Value;
                }

                foreach (var activity in result.Activities)
                {
                    // Reports listed in `_pendingActivityReports` keep their in-memory activity
                    // list instead of the one just read from disk.
                    if (!_pendingActivityReports.Contains(activity.Key))
                    {
                        _activityCache[activity.Key] = activity.Value;
                    }
                }
                // The captured list is restored only when a report is open and `_tests` is
                // non-empty.
                if (!string.IsNullOrWhiteSpace(_currentReportPath) && _tests != null && _tests.Count > 0)
                {
                    _loadedReportTests[_currentReportPath] = currentReportTests;
                }

                RebuildClashIndexes();
                RefreshDepartmentSuggestions();
                // Only reports with at least one clash are offered. This list includes the open
                // report restored above.
                var availableReportPaths = _loadedReportTests
                    .Where(report => report.Value.Sum(test => test.ClashCount) > 0)
                    .Select(report => report.Key)
                    .ToList();
                PopulateReportCombo(availableReportPaths, null);
                var reportOptions = ReportCombo.Items.OfType<HtmlReportOption>().ToList();
                // Two or more entries always include the merged entry, which is selected under the
                // flag and loaded.
                if (reportOptions.Any(option => option.IsAllReports))
                {
                    var allOption = reportOptions.First(option => option.IsAllReports);
                    _isUpdatingReportSelection = true;
                    ReportCombo.SelectedItem = allOption;
                    _isUpdatingReportSelection = false;
                    LoadAllReports();
                }
                else if (reportOptions.Count == 1)
                {
                    var option = reportOptions[0];
                    _isUpdatingReportSelection = true;
                    ReportCombo.SelectedItem = option;
                    _isUpdatingReportSelection = false;
                    // With exactly one entry, its report or test is opened through the normal
                    // single-report path. The call is awaited, so its own errors are handled
                    // there.
                    await LoadReportAsync(option.FullPath, option.TestKey);
                }
                else
                {
                    // With no entries, the combo is reset to an empty list.
                    PopulateReportCombo(Array.Empty<string>(), null);
                }
                NotifyDashboardChanged();
                var totalTests = _loadedReportTests.Values.Sum(tests => tests.Count);
                var totalClashes = _loadedReportTests.Values.SelectMany(tests => tests).Sum(test => test.ClashCount);
                EvdefenLogger.Info($"Сводная аналитика загружена: файлов={_loadedReportTests.Count}; " +
                                 $"тестов={totalTests}; коллизий={totalClashes}; ошибок={result.ErrorCount}.");
            }
            catch (OperationCanceledException)
            {
                EvdefenLogger.Info("Сводная загрузка аналитики отменена.");
            }
            catch (Exception ex)
            {
                ImportSummaryText.Text = "Ошибка загрузки папки отчётов";
                EvdefenLogger.Error("Ошибка сводной загрузки аналитики.", ex);
            }
            finally
            {
                // The field is cleared only if a newer scan has not replaced it.
                if (ReferenceEquals(_analyticsLoadCancellation, cancellation))
                {
                    _analyticsLoadCancellation = null;
                }
                // The progress bar is shared with `LoadReportAsync`, so it stays visible while a
                // report load is running.
                if (_reportLoadCancellation == null)
                {
                    LoadingProgress.Visibility = Visibility.Collapsed;
                }
                StopLoadingPhrasesIfIdle();
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Loads one report file, or only the test whose `InstanceKey` equals `testKey`, into the
        /// page. The previous report load is cancelled and its token checked at several points, so
        /// only the newest load applies its result.
        /// </summary>
        private async Task LoadReportAsync(string filePath, string testKey = null)
        {
            _reportLoadCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            _reportLoadCancellation = cancellation;
            LoadingProgress.Visibility = Visibility.Visible;
            StartLoadingPhrases("Загрузка отчёта…");
            EvdefenLogger.Info("Начата загрузка отчёта: " + filePath);
            // The cache is read on the UI thread before the worker starts.
            _loadedReportTests.TryGetValue(filePath, out var cachedTests);

            try
            {
                var result = await Task.Run(() =>
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    // A cached list already had its statuses applied when it was cached, so
                    // parsing and status loading run only on a cache miss. Activities are always
                    // re-read from disk.
                    var parsedTests = cachedTests ?? NavisworksReportParser.Parse(filePath);
                    var statusFilePath = ClashStatusStorage.GetStatusFilePath(filePath);
                    var activityFilePath = ClashActivityStorage.GetDataFilePath(filePath);
                    if (cachedTests == null)
                    {
                        ClashStatusStorage.Load(statusFilePath, parsedTests);
                    }
                    // For example, `testKey` "T2" keeps only the test whose `InstanceKey` is "T2"
                    // in any case. `AllTests` still holds every test of the file.
                    var visibleTests = string.IsNullOrWhiteSpace(testKey)
                        ? parsedTests
                        : parsedTests.Where(test =>
                            string.Equals(test.InstanceKey, testKey, StringComparison.OrdinalIgnoreCase)).ToList();
                    var activities = ClashActivityStorage.Load(activityFilePath);
                    // A second check after the file reads stops a superseded load before it builds
                    // the result.
                    cancellation.Token.ThrowIfCancellationRequested();
                    var items = visibleTests.SelectMany(test => test.Groups).SelectMany(group => group.Items).ToList();
                    return new HtmlLoadResult
                    {
                        Tests = visibleTests,
                        AllTests = parsedTests,
                        Activities = activities,
                        StatusFilePath = statusFilePath,
                        ActivityFilePath = activityFilePath,
                        MissingImages = items.Count(item =>
                            string.IsNullOrWhiteSpace(item.ImagePath) || !File.Exists(item.ImagePath))
                    };
                }, cancellation.Token);
                // This check catches a cancel that arrives after the worker returns but before
                // state is replaced.
                cancellation.Token.ThrowIfCancellationRequested();

                _tests = result.Tests;
                _currentReportPath = filePath;
                _loadedReportTests[filePath] = result.AllTests;
                // The disk list is used unless the report is pending and already has a cached
                // list.
                if (!_pendingActivityReports.Contains(filePath) || !_activityCache.ContainsKey(filePath))
                {
                    _activityCache[filePath] = result.Activities;
                }
                RebuildClashIndexes();
                _selectedClashes.Clear();
                _selectedClash = null;
                _statusChangeTargets = null;
                _statusFilePath = result.StatusFilePath;
                _activityFilePath = result.ActivityFilePath;
                _isLoadingStatuses = true;
                _activities = _activityCache[filePath];
                _isLoadingStatuses = false;
                RefreshDepartmentSuggestions();
                SetVisibleClashes(_tests.SelectMany(test => test.Groups).SelectMany(group => group.Items));
                ClearInfo();
                SearchBox.Clear();
                UpdateClashCount(_tests);
                NotifyDashboardChanged();

                var clashCount = _tests.Sum(test => test.ClashCount);
                ImportSummaryText.Text = $"Тестов: {_tests.Count} · Коллизий: {clashCount} · " +
                                         $"Без изображений: {result.MissingImages}";
                EvdefenLogger.Info($"Отчёт загружен{(cachedTests != null ? " из кэша" : "")}: {filePath}; " +
                                 $"тестов={_tests.Count}; коллизий={clashCount}; " +
                                 $"без изображений={result.MissingImages}");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged. The newer load owns the UI.
                EvdefenLogger.Info("Загрузка отчёта отменена: " + filePath);
            }
            catch (Exception ex)
            {
                _isLoadingStatuses = false;
                ImportSummaryText.Text = "Ошибка загрузки отчёта";
                EvdefenLogger.Error("Ошибка чтения отчёта: " + filePath, ex);
                MessageBox.Show(ex.Message, "Ошибка чтения отчёта", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Only the load that still owns the field hides the progress bar and clears it. A
                // superseded load leaves both to its successor.
                if (ReferenceEquals(_reportLoadCancellation, cancellation))
                {
                    LoadingProgress.Visibility = Visibility.Collapsed;
                    _reportLoadCancellation = null;
                }
                StopLoadingPhrasesIfIdle();
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Restarting the timer begins a full interval before the first random phrase replaces
        /// `initialText`.
        /// </summary>
        private void StartLoadingPhrases(string initialText)
        {
            ImportSummaryText.Text = initialText;
            _loadingPhraseTimer.Stop();
            _loadingPhraseTimer.Start();
        }

        /// <summary>
        /// Shows a random phrase on each tick. With no phrases, the current text stays.
        /// </summary>
        private void OnLoadingPhraseTick(object sender, EventArgs e)
        {
            if (_loadingPhrases.Length == 0)
            {
                return;
            }
            ImportSummaryText.Text = _loadingPhrases[_loadingPhraseRandom.Next(_loadingPhrases.Length)];
        }

        /// <summary>
        /// Each `finally` block clears its own field before calling this, so the timer stops only
        /// after the last running load ends.
        /// </summary>
        private void StopLoadingPhrasesIfIdle()
        {
            if (_analyticsLoadCancellation == null && _reportLoadCancellation == null)
            {
                _loadingPhraseTimer.Stop();
            }
        }

        /// <summary>
        /// Runs only once, guarded by `_disposed`. It cancels all three loads and stops both
        /// timers. The debounce timer is stopped before pending saves are captured and waited on,
        /// so its tick cannot run during that flush. Summary rebuilds are cancelled and awaited
        /// before the zoom popup is closed and `_externalEvent` is released.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _settings.SourcesChanged -= OnSourcesChanged;
            _reportLoadCancellation?.Cancel();
            _analyticsLoadCancellation?.Cancel();
            _activityLoadCancellation?.Cancel();
            _loadingPhraseTimer.Stop();
            _loadingPhraseTimer.Tick -= OnLoadingPhraseTick;
            _saveDebounceTimer.Stop();
            CaptureAndQueuePendingSaves();
            WaitForPendingSaves();
            _summaryCancellation.Cancel();
            WaitForSummaryRebuilds();
            _saveDebounceTimer.Tick -= OnSaveDebounceTick;
            ImageZoomPopup.IsOpen = false;
            ZoomedClashImage.Source = null;
            _externalEvent.Dispose();
        }

        // ========================================
        // СОБЫТИЯ
        // ========================================

        private void OnSearchClick(object sender, RoutedEventArgs e)
        {
            ApplySearch();
        }

        /// <summary>
        /// Clears the text filter but keeps the checkbox and status filters. It then scrolls the
        /// list back to its first item.
        /// </summary>
        private void OnResetSearchClick(object sender, RoutedEventArgs e)
        {
            SearchBox.Clear();
            ApplySearch();

            if (CollisionsList.Items.Count > 0)
            {
                CollisionsList.ScrollIntoView(CollisionsList.Items[0]);
            }
        }

        /// <summary>
        /// Only Return triggers a search, and the key is marked handled.
        /// </summary>
        private void OnSearchBoxKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;

            ApplySearch();
            e.Handled = true;
        }

        /// <summary>
        /// Rebuilds the visible clash list from `_tests` using the search box and filter controls.
        /// All active filters must match together.
        /// </summary>
        private void ApplySearch()
        {
            // The text before the first '|' holds include terms joined by '&'. The text after it
            // holds exclude terms split on ',' or ';'. For example, "duct & pipe | wall; floor"
            // gives includes [duct, pipe] and excludes [wall, floor]. A second '|' stays inside
            // the exclude part.
            var filterParts = (SearchBox.Text?.Trim() ?? string.Empty).Split(new[] { '|' }, 2);
            var includeText = filterParts[0].Trim();
            var includeTerms = includeText.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(term => term.Trim()).Where(term => !string.IsNullOrWhiteSpace(term)).ToArray();
            var excludedTerms = filterParts.Length < 2 ? Array.Empty<string>()
                : filterParts[1].Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(term => term.Trim()).Where(term => !string.IsNullOrWhiteSpace(term)).ToArray();
            var mine = ChangedByMeFilter?.IsChecked == true;
            var oldOnly = OldFilter?.IsChecked == true;
            var newOnly = NewFilter?.IsChecked == true;
            // Index 0 means any status, and 1 to 4 map to Active, Checked, Approved and Fixed. Any
            // other index matches no item.
            var statusFilter = StatusFilterCombo?.SelectedIndex ?? 0;
            var activityKeys = GetActivityFilterKeys();
            // The clash-key map is consulted only while the activity filter is on. An item missing
            // from it is then filtered out.
            var clashKeys = activityKeys == null ? null : _clashKeyByItem;
            // Two equal terms such as "pipe & pipe" mean a clash between two matching elements. In
            // that case `Element1` and `Element2` must each match.
            var sameTermPair = includeTerms.Length == 2
                && string.Equals(includeTerms[0], includeTerms[1], StringComparison.OrdinalIgnoreCase);

            // ✅ Без фильтров — показываем всё
            if (string.IsNullOrWhiteSpace(includeText)
                && excludedTerms.Length == 0
                && !mine
                && !oldOnly
                && !newOnly
                && statusFilter == 0
                && activityKeys == null)
            {
                // With no filter active, every item is shown and the count comes from
                // `UpdateClashCount`. A box holding only "&" still takes the filtering path, with
                // every item passing the text check.
                SetVisibleClashes(_tests.SelectMany(test => test.Groups).SelectMany(group => group.Items));
                UpdateClashCount(_tests);
                return;
            }

            var results = new List<ClashItem>();

            // ✅ Ищем по всем коллизиям
            foreach (var test in _tests)
            {
                foreach (var group in test.Groups)
                {
                    results.AddRange(group.Items.Where(item =>
                    {
                        // A single term may match the test name, the group name or the item. With
                        // several terms, each one must match `MatchesCollisionData`.
                        var includeMatches = includeTerms.Length == 0
                            || (sameTermPair
                                ? Matches(item.Element1, includeTerms[0]) && Matches(item.Element2, includeTerms[1])
                                : includeTerms.All(term => includeTerms.Length > 1
                                    ? MatchesCollisionData(item, term)
                                    : Contains(test.Name, term) || Contains(group.Name, term) || Matches(item, term)));
                        // An exclude term hits if it is found in the test name, the group name or
                        // the item. One hit removes the item.
                        var excluded = excludedTerms.Any(term =>
                            Contains(test.Name, term) || Contains(group.Name, term) || Matches(item, term));
                        var activityMatches = activityKeys == null
                            || (clashKeys.TryGetValue(item, out var clashKey) && activityKeys.Contains(clashKey));
                        // The assigned department is compared with the Revit user name after
                        // trimming, ignoring case. Two null values count as equal.
                        var assignedMine = !mine || string.Equals(item.AssignedDepartment?.Trim(),
                            _revitUserName?.Trim(), StringComparison.OrdinalIgnoreCase);
                        var statusMatches = statusFilter switch
                        {
                            0 => true,
                            1 => item.Status == ClashStatus.Active,
                            2 => item.Status == ClashStatus.Checked,
                            3 => item.Status == ClashStatus.Approved,
                            4 => item.Status == ClashStatus.Fixed,
                            _ => false
                        };
                        // Checking both Old and New keeps only items flagged as both.
                        var lifecycleMatches = (!oldOnly || item.IsOld) && (!newOnly || item.IsNew);
                        return includeMatches && !excluded && activityMatches && assignedMine && statusMatches && lifecycleMatches;
                    }));
                }
            }

            SetVisibleClashes(results);
            // The count here is the filtered total, unlike the unfiltered branch.
            txtCount.Text = $"{results.Count} коллизий";
        }

        /// <summary>
        /// The null check skips events raised before `CollisionsList` is assigned, such as during
        /// XAML loading.
        /// </summary>
        private void OnActivityFilterChanged(object sender, RoutedEventArgs e)
        {
            if (CollisionsList != null)
            {
                ApplySearch();
            }
        }

        private void OnStatusFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CollisionsList != null)
            {
                ApplySearch();
            }
        }

        /// <summary>
        /// Returns null when the today filter is off, which means no restriction. Otherwise it
        /// returns the clash keys of activities created since local midnight, ignoring case. An
        /// empty set then hides every clash.
        /// </summary>
        private HashSet<string> GetActivityFilterKeys()
        {
            if (ChangedTodayFilter?.IsChecked != true)
            {
                return null;
            }
            var start = DateTime.Today;
            return GetAvailableActivities()
                .Where(activity => activity.CreatedAt >= start)
                .Select(activity => activity.ClashKey)
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets the box text, with null treated as empty, applies the search and scrolls to the
        /// first result.
        /// </summary>
        public void ApplySearchFilter(string value)
        {
            SearchBox.Text = value ?? string.Empty;
            ApplySearch();
            if (CollisionsList.Items.Count > 0)
            {
                CollisionsList.ScrollIntoView(CollisionsList.Items[0]);
            }
        }
    }
}
