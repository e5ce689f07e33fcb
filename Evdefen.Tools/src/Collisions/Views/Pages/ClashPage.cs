/*
 * Runs the clash review page inside Revit. The user picks a project source and one of its dated
 * version subfolders, or a single report file, or a folder, and the page loads Navisworks HTML/XML
 * reports into a list where groups can be stepped through and statuses set by keyboard. Control
 * flows from the source combo to RefreshVersions, then the version combo, then LoadSelectedVersion
 * and SetAvailableReports, which flushes pending saves, clears the report caches and starts
 * LoadAnalyticsScopeAsync. The _isUpdatingSourceSelection and _isUpdatingReportSelection flags
 * mark combo changes made by code so the selection handlers ignore them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using WpfMessageBox = System.Windows.MessageBox;

namespace Evdefen.Commands.Collisions.Views.Pages
{
    public partial class ClashPage : UserControl, IDisposable
    {
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Keys are compared case-insensitively; filled by BuildDocumentDictionary during
        /// construction, before any report source is shown.
        /// </summary>
        private readonly Dictionary<string, Document> _documents = new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Document, List<RevitLinkInstance>> _linkInstances = new Dictionary<Document, List<RevitLinkInstance>>();
        /// <summary>
        /// Paired with _externalEvent: the Revit API only accepts model changes from a modeless
        /// window through an ExternalEvent that Revit later runs in API context.
        /// </summary>
        private readonly RevitExternalEventHandler _externalEventHandler;
        private readonly ExternalEvent _externalEvent;
        private readonly EvdefenSettings _settings;
        private List<ClashTest> _tests = new List<ClashTest>();
        /// <summary>
        /// Multi-selection set; ApplyShortcutStatus applies a status to the whole set only when
        /// _selectedClash is one of its members.
        /// </summary>
        private readonly HashSet<ClashItem> _selectedClashes = new HashSet<ClashItem>();
        private ClashItem _selectedClash;
        private string _statusFilePath;
        private bool _isLoadingStatuses;
        private List<ClashItem> _statusChangeTargets;
        private Dictionary<ClashItem, ClashStatus> _statusBeforeChange;
        private string _activityFilePath;
        private List<ClashActivity> _activities = new List<ClashActivity>();
        private readonly ObservableCollection<string> _departmentSuggestions = new ObservableCollection<string>();
        private readonly HashSet<string> _projectUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _isUpdatingDepartment;
        private readonly string _revitUserName;
        private bool _isUpdatingReportSelection;
        /// <summary>
        /// True while code rewrites ProjectSourceCombo or VersionCombo, so OnProjectSourceChanged
        /// and OnVersionChanged skip those changes and no version loads on its own.
        /// </summary>
        private bool _isUpdatingSourceSelection;
        /// <summary>
        /// Makes InitializeReportSources run the notifying new-version check only once per page
        /// instance.
        /// </summary>
        private bool _updatesChecked;
        private CancellationTokenSource _reportLoadCancellation;
        private CancellationTokenSource _analyticsLoadCancellation;
        /// <summary>
        /// Parsed tests per report path, case-insensitive; cleared by SetAvailableReports whenever
        /// a new set of reports is chosen.
        /// </summary>
        private readonly Dictionary<string, List<ClashTest>> _loadedReportTests = new Dictionary<string, List<ClashTest>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<ClashActivity>> _activityCache = new Dictionary<string, List<ClashActivity>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<ClashItem, string> _reportPathByClash = new Dictionary<ClashItem, string>();
        private readonly Dictionary<ClashItem, string> _clashKeyByItem = new Dictionary<ClashItem, string>();
        /// <summary>
        /// Fast group lookup for NavigateGroup; when a clash is missing here it falls back to
        /// scanning every group.
        /// </summary>
        private readonly Dictionary<ClashItem, ClashGroup> _groupByClash = new Dictionary<ClashItem, ClashGroup>();
        private string _currentReportPath;
        private bool _disposed;
        /// <summary>
        /// Direction (+1 or -1) saved when NavigateGroup steps into the adjacent report;
        /// OnReportSelectionChanged reads and zeroes it after that report loads.
        /// </summary>
        private int _pendingGroupNavigation;
        private string _pendingClashKey;
        private List<ClashActivity> _availableActivityCache;
        /// <summary>
        /// Null when reports came from a manually chosen file or folder instead of a version
        /// folder.
        /// </summary>
        private string _loadedVersionName;
        private CancellationTokenSource _activityLoadCancellation;
        private readonly DispatcherTimer _loadingPhraseTimer;
        private readonly Random _loadingPhraseRandom = new Random();
        /// <summary>
        /// Runs 450 ms after it is started; SetAvailableReports stops it and captures pending saves
        /// itself before the caches are cleared.
        /// </summary>
        private readonly DispatcherTimer _saveDebounceTimer;
        private readonly object _saveQueueLock = new object();
        /// <summary>
        /// Starts as Task.CompletedTask, so it is never null; every access goes through
        /// _saveQueueLock, as _summaryQueue does with _summaryQueueLock.
        /// </summary>
        private Task _saveQueue = Task.CompletedTask;
        private readonly object _summaryQueueLock = new object();
        private Task _summaryQueue = Task.CompletedTask;
        private readonly CancellationTokenSource _summaryCancellation = new CancellationTokenSource();
        private readonly HashSet<string> _pendingSummaryDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _pendingStatusReports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<string>> _pendingStatusKeys = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _pendingActivityReports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private DateTime _lastPersistenceWarningAt = DateTime.MinValue;
        private bool _summaryWorkerRunning;
        private readonly string[] _loadingPhrases =
        {
            "Загрузка отчёта…",
            "Надеваем каски и считаем коллизии…",
            "Уговариваем трубы не проходить сквозь стены…",
            "Раскладываем конфликты по строительным полочкам…",
            "Проверяем, кто опять задел воздуховод…",
            "Поднимаем отчёт виртуальным краном…",
            "Navisworks передаёт коллизии, принимаем…",
            "Сводим элементы. Мирить их пока не обещаем…"
        };
        private int _exportFilterIndex = 1;

        public event Action<IEnumerable<ClashTest>> DashboardDataChanged;
        public event Action<IEnumerable<ClashTest>> AnalyticsDataChanged;
        public event Action<IEnumerable<ClashTest>> CurrentReportDataChanged;
        public event Action<IEnumerable<ClashActivity>> RecentActivitiesChanged;

        public ClashPage(UIApplication uiApp, EvdefenSettings settings)
        {
            InitializeComponent();
            // Bound to an ObservableCollection, so suggestions added later show up without
            // resetting ItemsSource.
            DepartmentCombo.ItemsSource = _departmentSuggestions;
            _uiApp = uiApp;
            _settings = settings;
            _settings.SourcesChanged += OnSourcesChanged;
            _settings.PropertyChanged += (sender, args) =>
            {
                // Only AgeAlertDays triggers a refilter, and only after CollisionsList exists.
                if (args.PropertyName == nameof(_settings.AgeAlertDays) && CollisionsList != null)
                {
                    ApplySearch();
                }
            };
            _revitUserName = uiApp.Application.Username;
            _externalEventHandler = new RevitExternalEventHandler();
            // Created once here; later actions on the page can queue work through _externalEvent
            // instead of calling the Revit API from the UI thread directly.
            _externalEvent = ExternalEvent.Create(_externalEventHandler);
            _loadingPhraseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1600) };
            _loadingPhraseTimer.Tick += OnLoadingPhraseTick;
            _saveDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
            _saveDebounceTimer.Tick += OnSaveDebounceTick;
            // Documents are indexed before the report sources are filled in.
            BuildDocumentDictionary();
            InitializeReportSources();
        }

        private void InitializeReportSources()
        {
            RefreshProjectSources();

            // CheckForNewVersions with notification runs at most once, even if
            // InitializeReportSources is called again.
            if (!_updatesChecked)
            {
                _updatesChecked = true;
                CheckForNewVersions(showNotification: true);
            }
        }

        private void OnSourcesChanged(object sender, EventArgs e)
        {
            RefreshProjectSources();
        }

        private void RefreshProjectSources()
        {
            // Remember the current project so a refresh keeps it when it is still in the settings
            // list; otherwise the first source is chosen, or null if there are none.
            var selected = ProjectSourceCombo.SelectedItem as ProjectSourceSetting;
            _isUpdatingSourceSelection = true;
            // ItemsSource gets a ToList snapshot, not the settings collection itself.
            ProjectSourceCombo.ItemsSource = _settings.ProjectSources.ToList();
            ProjectSourceCombo.SelectedItem = selected != null && _settings.ProjectSources.Contains(selected)
                ? selected
                : _settings.ProjectSources.FirstOrDefault();
            _isUpdatingSourceSelection = false;
            // Called directly because the guard flag suppressed OnProjectSourceChanged; since
            // RefreshVersions also suppresses OnVersionChanged, refreshing sources never loads a
            // version by itself.
            RefreshVersions(ProjectSourceCombo.SelectedItem as ProjectSourceSetting);
        }

        private void OnProjectSourceChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingSourceSelection) return;
            RefreshVersions(ProjectSourceCombo.SelectedItem as ProjectSourceSetting);
        }

        private void RefreshVersions(ProjectSourceSetting project)
        {
            var versions = GetVersions(project);
            _isUpdatingSourceSelection = true;
            VersionCombo.ItemsSource = versions;
            // GetVersions sorts newest first, so the newest version is preselected without being
            // loaded; the user must pick another version or press load.
            VersionCombo.SelectedItem = versions.FirstOrDefault();
            _isUpdatingSourceSelection = false;
        }

        private void OnVersionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isUpdatingSourceSelection)
                LoadSelectedVersion();
        }

        private void OnLoadVersionClick(object sender, RoutedEventArgs e)
        {
            LoadSelectedVersion();
        }

        private void LoadSelectedVersion()
        {
            if (!(ProjectSourceCombo.SelectedItem is ProjectSourceSetting project) ||
                !(VersionCombo.SelectedItem is ReportVersionOption version))
            {
                return;
            }

            // An empty result shows a message and returns before any state is changed, so the
            // previously loaded reports stay in place.
            string[] files = NavisworksReportParser.GetReportFiles(version.DirectoryPath);
            if (files.Length == 0)
            {
                WpfMessageBox.Show("В выбранной версии не найдены отчёты HTML или XML.");
                return;
            }

            project.LastSelectedVersion = version.Name;
            var versions = GetVersions(project);
            // The versions are sorted newest first, so FirstOrDefault yields the nearest earlier
            // version. A candidate counts if it has no part or the same part as the loaded
            // version, ignoring case. When loading part "A", an earlier "B" is skipped, but an
            // earlier unparted or "a" version qualifies. The cast to DateTime? makes the result
            // null rather than DateTime.MinValue when no earlier version exists.
            var previousVersion = versions
                .Where(item => item.Date < version.Date &&
                               (item.Part.Length == 0 ||
                                string.Equals(item.Part, version.Part, StringComparison.CurrentCultureIgnoreCase)))
                .Select(item => (DateTime?)item.Date)
                .FirstOrDefault();
            // Static, so the cutoff is shared by every ClashItem, not just those of this load.
            ClashItem.NewSince = previousVersion;
            _loadedVersionName = version.Name;
            SetAvailableReports(files);
            // Persists LastSelectedVersion set above.
            _settings.Save();
        }

        private void OnRefreshVersionsClick(object sender, RoutedEventArgs e)
        {
            RefreshVersions(ProjectSourceCombo.SelectedItem as ProjectSourceSetting);
            CheckForNewVersions(showNotification: true);
        }

        private void CheckForNewVersions(bool showNotification)
        {
            var updatedProjects = new List<string>();
            bool settingsChanged = false;

            foreach (var project in _settings.ProjectSources)
            {
                var versions = GetVersions(project);
                var newest = versions.FirstOrDefault();
                if (newest == null) continue;

                // The first sight of a project only records its newest version as the baseline,
                // without reporting it as new.
                if (string.IsNullOrWhiteSpace(project.LastKnownVersion))
                {
                    project.LastKnownVersion = newest.Name;
                    settingsChanged = true;
                    continue;
                }

                // If the stored name does not parse, or nothing is newer than it, the project is
                // skipped and its stored value is left unchanged.
                if (!TryParseVersion(project.LastKnownVersion, out var knownDate) || newest.Date <= knownDate)
                    continue;

                // Lists every newer version oldest first, producing a line such as "Project: v2,
                // v3" for the message.
                var newVersions = versions
                    .Where(item => item.Date > knownDate)
                    .OrderBy(item => item.Date);
                updatedProjects.Add(project.Name + ": " + string.Join(", ", newVersions.Select(item => item.Name)));
                project.LastKnownVersion = newest.Name;
                settingsChanged = true;
            }

            if (settingsChanged)
                _settings.Save();

            if (showNotification && updatedProjects.Count > 0)
            {
                WpfMessageBox.Show(
                    "Обнаружены новые версии отчётов:\n\n" + string.Join("\n", updatedProjects) + "\n\n" +
                    "Выберите проект и версию для загрузки.",
                    "Новые версии коллизий",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private static List<ReportVersionOption> GetVersions(ProjectSourceSetting project)
        {
            // A null project, a blank root or a missing folder yields an empty list, so the combos
            // and LoadSelectedVersion get no items instead of an error.
            if (project == null || string.IsNullOrWhiteSpace(project.RootPath) || !Directory.Exists(project.RootPath))
                return new List<ReportVersionOption>();

            try
            {
                // Only subfolders whose names parse as ReportVersionName become versions; index 0
                // is the newest date, and versions with the same date are ordered by part,
                // ignoring case.
                return Directory.GetDirectories(project.RootPath)
                    .Select(path => new { Path = path, Name = System.IO.Path.GetFileName(path) })
                    .Where(item => ReportVersionName.TryParse(item.Name, out _))
                    .Select(item =>
                    {
                        // Second parse with the date-and-part overload; the Where above has
                        // already ensured the name parses.
                        ReportVersionName.TryParse(item.Name, out var date, out var part);
                        return new ReportVersionOption
                        {
                            Name = item.Name,
                            DirectoryPath = item.Path,
                            Date = date,
                            Part = part
                        };
                    })
                    .OrderByDescending(version => version.Date)
                    .ThenBy(version => version.Part, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
            catch
            {
                // Any exception from enumerating the folder, such as denied access, is treated as
                // having no versions.
                return new List<ReportVersionOption>();
            }
        }

        private static bool TryParseVersion(string value, out DateTime date)
        {
            // Uses the date-only overload, so the part of a stored version name plays no role in
            // comparing it with newer versions.
            return ReportVersionName.TryParse(value, out date);
        }

        private void OnLoadHtmlClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Отчёты Navisworks (*.html;*.xml)|*.html;*.xml|HTML (*.html)|*.html|XML (*.xml)|*.xml"
            };

            if (dialog.ShowDialog() != true)
                return;

            // A hand-picked file belongs to no version, so the "new since" cutoff and the version
            // name are cleared.
            ClashItem.NewSince = null;
            _loadedVersionName = null;
            SetAvailableReports(new[] { dialog.FileName });
        }

        private void OnChooseReportsFolderClick(object sender, RoutedEventArgs e)
        {
            // The using block disposes the WinForms dialog once the folder has been handled.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Выберите папку с отчётами Navisworks HTML или XML",
                ShowNewFolderButton = false
            })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                // Errors from listing the folder are shown in a message box instead of leaving the
                // event handler.
                try
                {
                    var files = NavisworksReportParser.GetReportFiles(dialog.SelectedPath);
                    if (files.Length == 0)
                    {
                        WpfMessageBox.Show("В выбранной папке не найдены отчёты HTML или XML.");
                        return;
                    }

                    ClashItem.NewSince = null;
                    _loadedVersionName = null;
                    SetAvailableReports(files);
                }
                catch (Exception ex)
                {
                    WpfMessageBox.Show(ex.Message, "Ошибка чтения папки", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// An async void event handler: the "all reports" entry loads synchronously, and a single
        /// report is awaited before any pending navigation is applied.
        /// </summary>
        private async void OnReportSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingReportSelection ||
                !(ReportCombo.SelectedItem is HtmlReportOption option))
                return;

            if (option.IsAllReports)
                LoadAllReports();
            else
                await LoadReportAsync(option.FullPath, option.TestKey);

            if (_pendingGroupNavigation != 0)
            {
                // The field is cleared before use, so a later selection change does not repeat the
                // jump. Moving forward lands on the first group of the new report, moving back on
                // its last.
                int direction = _pendingGroupNavigation;
                _pendingGroupNavigation = 0;
                SelectBoundaryGroup(direction > 0);
            }

            // A clash key queued by other code is applied only after the report has loaded, then
            // cleared.
            if (!string.IsNullOrWhiteSpace(_pendingClashKey))
            {
                string key = _pendingClashKey;
                _pendingClashKey = null;
                SelectClashByKey(key);
            }
        }

        private void OnPagePreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Handled in the preview phase so the page sees the shortcuts before child controls
            // such as the list do.
            bool isPrevious = MatchesShortcut(e, _settings.PreviousGroupShortcut);
            bool isNext = MatchesShortcut(e, _settings.NextGroupShortcut);
            if (isPrevious || isNext)
            {
                // The navigation keys are always marked handled, but they only move between groups
                // while the clash list has keyboard focus.
                if (CollisionsList.IsKeyboardFocusWithin)
                    NavigateGroup(isPrevious ? -1 : 1);
                e.Handled = true;
                return;
            }

            // These shortcuts are ignored while a text box has focus, so typing is not turned into
            // commands. The first match in this fixed order wins, and unmatched keys stay
            // unhandled.
            if (!IsEditingText() && MatchesShortcut(e, _settings.ActiveStatusShortcut))
                ApplyShortcutStatus(ClashStatus.Active);
            else if (!IsEditingText() && MatchesShortcut(e, _settings.CheckedStatusShortcut))
                ApplyShortcutStatus(ClashStatus.Checked);
            else if (!IsEditingText() && MatchesShortcut(e, _settings.ApprovedStatusShortcut))
                ApplyShortcutStatus(ClashStatus.Approved);
            else if (!IsEditingText() && MatchesShortcut(e, _settings.FixedStatusShortcut))
                ApplyShortcutStatus(ClashStatus.Fixed);
            else if (!IsEditingText() && MatchesShortcut(e, _settings.IsolateShortcut))
                OnIsolateClick(this, new RoutedEventArgs());
            else if (!IsEditingText() && MatchesShortcut(e, _settings.CropShortcut))
                OnCropClick(this, new RoutedEventArgs());
            else if (!IsEditingText() && MatchesShortcut(e, _settings.CropGroupShortcut))
                OnCropGroupClick(this, new RoutedEventArgs());
            else
                return;

            e.Handled = true;
        }

        private static bool MatchesShortcut(System.Windows.Input.KeyEventArgs e, string shortcut)
        {
            if (string.IsNullOrWhiteSpace(shortcut)) return false;
            // A shortcut such as "Ctrl + Shift + D1" becomes ["Ctrl","Shift","D1"]: every part
            // except the last must be a modifier, and any other word makes the shortcut match
            // nothing.
            string[] parts = shortcut.Replace(" ", String.Empty)
                .Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;

            var modifiers = System.Windows.Input.ModifierKeys.None;
            foreach (string part in parts.Take(parts.Length - 1))
            {
                if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ||
                    part.Equals("Control", StringComparison.OrdinalIgnoreCase))
                    modifiers |= System.Windows.Input.ModifierKeys.Control;
                else if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase))
                    modifiers |= System.Windows.Input.ModifierKeys.Shift;
                else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase))
                    modifiers |= System.Windows.Input.ModifierKeys.Alt;
                else
                    return false;
            }

            // Exact equality, so pressing Ctrl+Shift does not trigger a shortcut defined as
            // "Ctrl+1".
            if (System.Windows.Input.Keyboard.Modifiers != modifiers) return false;
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            System.Windows.Input.Key key = e.Key == System.Windows.Input.Key.System
                ? e.SystemKey
                : e.Key;
            string keyName = parts[parts.Length - 1];
            if (keyName.Equals("Esc", StringComparison.OrdinalIgnoreCase)) keyName = "Escape";
            // "3" matches both the top-row key and the numpad key. The Key enum values D0–D9 and
            // NumPad0–NumPad9 are consecutive, so D0 + 3 is D3 and NumPad0 + 3 is NumPad3.
            if (keyName.Length == 1 && char.IsDigit(keyName[0]))
            {
                int digit = keyName[0] - '0';
                return key == System.Windows.Input.Key.D0 + digit ||
                       key == System.Windows.Input.Key.NumPad0 + digit;
            }
            if (keyName.Length == 2 && (keyName[0] == 'D' || keyName[0] == 'd') && char.IsDigit(keyName[1]))
            {
                int digit = keyName[1] - '0';
                return key == System.Windows.Input.Key.D0 + digit ||
                       key == System.Windows.Input.Key.NumPad0 + digit;
            }

            // All other names go through a case-insensitive Key parse, so "f5" matches Key.F5 and
            // "i" matches Key.I.
            return Enum.TryParse(keyName, true, out System.Windows.Input.Key functionKey) &&
                   key == functionKey;
        }

        private static bool IsEditingText()
        {
            // TextBoxBase covers TextBox and RichTextBox, including the text box inside an
            // editable ComboBox.
            return System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase;
        }

        private void ApplyShortcutStatus(ClashStatus status)
        {
            if (_selectedClash == null) return;

            // Whole multi-selection only if the focused clash is part of it; otherwise only the
            // focused clash changes.
            List<ClashItem> targets = _selectedClashes.Contains(_selectedClash)
                ? _selectedClashes.ToList()
                : new List<ClashItem> { _selectedClash };
            // Statuses are captured before the change, so this keyboard path hands
            // ApplyStatusFromMenu the same before-state the menu path uses.
            var beforeStatuses = targets.ToDictionary(item => item, item => item.Status);
            ApplyStatusFromMenu(_selectedClash, status, targets, beforeStatuses);
        }

        private void NavigateGroup(int direction)
        {
            // All non-empty groups of every loaded test in a single flat sequence, in test order.
            var groups = _tests.SelectMany(test => test.Groups)
                .Where(group => group.Items.Count > 0)
                .ToList();
            if (groups.Count == 0) return;

            ClashGroup current = _selectedClash == null
                ? null
                : _groupByClash.TryGetValue(_selectedClash, out var indexedGroup)
                    ? indexedGroup
                    : groups.FirstOrDefault(group => group.Items.Contains(_selectedClash));
            // With no current group the start index sits just outside the list. With 5 groups and
            // direction -1, currentIndex is 5 and nextIndex is 4, the last group; with direction
            // +1 it becomes 0, the first.
            int currentIndex = current == null
                ? direction > 0 ? -1 : groups.Count
                : groups.IndexOf(current);
            int nextIndex = currentIndex + direction;

            if (nextIndex >= 0 && nextIndex < groups.Count)
            {
                SelectGroup(groups[nextIndex]);
                return;
            }

            // At either end, step to the adjacent single report in the combo, skipping the "all
            // reports" entry. Nothing happens when the current item is "all reports" (IndexOf
            // returns -1) or when there is no further report.
            var reports = ReportCombo.Items.OfType<HtmlReportOption>()
                .Where(report => !report.IsAllReports)
                .ToList();
            int currentReportIndex = reports.IndexOf(ReportCombo.SelectedItem as HtmlReportOption);
            int nextReportIndex = currentReportIndex + direction;
            if (currentReportIndex >= 0 && nextReportIndex >= 0 && nextReportIndex < reports.Count)
            {
                // Set before SelectedItem, because that assignment fires OnReportSelectionChanged,
                // which reads this value once the report has loaded.
                _pendingGroupNavigation = direction;
                ReportCombo.SelectedItem = reports[nextReportIndex];
            }
        }

        private void SelectBoundaryGroup(bool first)
        {
            var groups = _tests.SelectMany(test => test.Groups)
                .Where(group => group.Items.Count > 0)
                .ToList();
            if (groups.Count > 0)
                SelectGroup(first ? groups[0] : groups[groups.Count - 1]);
        }

        private void SelectGroup(ClashGroup group)
        {
            // Selecting the first clash of the group is how the group gets selected; an empty or
            // null group is ignored.
            var first = group?.Items.FirstOrDefault();
            if (first == null) return;
            CollisionsList.SelectedItem = first;
            CollisionsList.ScrollIntoView(first);
        }

        private void SetAvailableReports(IEnumerable<string> paths)
        {
            // A null input becomes empty, blank paths are dropped, and duplicates that differ only
            // in case are removed, keeping the first.
            var reportPaths = (paths ?? Enumerable.Empty<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Stop the debounce timer and queue unsaved changes before the caches and clash
            // indexes below are cleared, so edits made to the outgoing reports are captured first.
            _saveDebounceTimer.Stop();
            CaptureAndQueuePendingSaves();
            // Cancels any analytics load still running for the previous report set.
            _analyticsLoadCancellation?.Cancel();
            _loadedReportTests.Clear();
            _activityCache.Clear();
            ClearClashIndexes();
            _currentReportPath = null;
            if (reportPaths.Count > 0)
            {
                // Empties the report combo while the new set is checked; LoadAnalyticsScopeAsync
                // runs without being awaited and its task is discarded.
                PopulateReportCombo(Array.Empty<string>(), null);
                LoadingProgress.Visibility = Visibility.Visible;
                StartLoadingPhrases("Проверка отчётов…");
                _ = LoadAnalyticsScopeAsync(reportPaths);
            }
            else
            {
                // With no usable paths the combo is filled from the empty list and no loading
                // indicator is shown.
                PopulateReportCombo(reportPaths, null);
            }
        }
    }
}
