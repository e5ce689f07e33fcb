/*
 * Exports the clash list currently shown to an HTML page or an Excel workbook, and holds the
 * page's search and filter helpers, status editing and save queuing. Export reads the items of
 * CollisionsList and collects comment activities by clash key. It reorders clashes by their
 * ClashGroup and passes lookup delegates to ClashXlsxExport or ClashHtmlExport. Status changes
 * come from a combo box or from a button menu; both set the new status, log StatusChanged
 * activities for changed items, sync loaded copies and call QueueStatusAndActivitySave.
 * QueuePersistenceSave records pending report paths and clash keys and restarts a debounce timer,
 * whose tick calls CaptureAndQueuePendingSaves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Evdefen.Commands.Collisions.Views.Pages
{
    public partial class ClashPage : UserControl, IDisposable
    {
        /// <summary>
        /// Export handler. It asks for a confirmation on large lists and a target file, builds
        /// comment and group lookups, writes the file, then opens it with the shell.
        /// </summary>
        private void OnExportListClick(object sender, RoutedEventArgs e)
        {
            Func<ClashItem, ClashExportGroup> groupOfClash;

            // Items reflects the list's current view, so search and filter results decide what is
            // exported; OfType skips any entry that is not a ClashItem.
            List<ClashItem> visibleClashes = CollisionsList.Items.OfType<ClashItem>().ToList();
            if (visibleClashes.Count == 0)
            {
                MessageBox.Show("Список пуст — нечего выгружать.", "Выгрузка коллизий", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            // Above 300 clashes the user must answer Yes to go on; any other answer cancels before
            // the save dialog opens.
            if (visibleClashes.Count > 300 && MessageBox.Show("В выгрузке " + visibleClashes.Count + " коллизий с картинками — файл будет большим. Продолжить?\n\nСузить список можно поиском и фильтрами.", "Выгрузка коллизий", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // The trimmed search text goes into the title. Project name and PreviousVersion are
            // filled only when a version is loaded; otherwise they stay null.
            string searchText = SearchBox.Text?.Trim();
            ClashExportInfo info = new ClashExportInfo
            {
                Title = (string.IsNullOrWhiteSpace(searchText) ? "Коллизии" : ("Коллизии — «" + searchText + "»")),
                Project = ((_loadedVersionName != null) ? (ProjectSourceCombo.SelectedItem as ProjectSourceSetting)?.Name : null),
                Version = _loadedVersionName,
                PreviousVersion = ((_loadedVersionName == null) ? (default(DateTime?)) : ClashItem.NewSince),
                Filters = DescribeFilters()
            };
            // FilterIndex is remembered in _exportFilterIndex between exports. The suggested name
            // is the title plus the version, passed through SafeFileName.
            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "Страница HTML (*.html)|*.html|Книга Excel (*.xlsx)|*.xlsx",
                FilterIndex = _exportFilterIndex,
                FileName = SafeFileName(info.Title + ((info.Version == null) ? "" : (" " + info.Version)))
            };
            // ShowDialog returns a nullable bool; both null and false count as a cancel.
            if (!dialog.ShowDialog(Window.GetWindow(this)).GetValueOrDefault())
            {
                return;
            }
            _exportFilterIndex = dialog.FilterIndex;
            // The format is chosen by the extension of the chosen name, not by the filter index.
            // Any name not ending in .xlsx, in any letter case, is written as HTML.
            bool asWorkbook = string.Equals(System.IO.Path.GetExtension(dialog.FileName), ".xlsx", StringComparison.OrdinalIgnoreCase);
            // Only Comment activities with a non-blank ClashKey are kept. They are grouped
            // case-insensitively and sorted oldest first, so the last entry of each list is the
            // latest comment.
            Dictionary<string, List<ClashActivity>> comments = GetAvailableActivities()
                .Where((ClashActivity activity) => activity.Type == ClashActivityType.Comment && !string.IsNullOrWhiteSpace(activity.ClashKey))
                .GroupBy((ClashActivity activity) => activity.ClashKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary((IGrouping<string, ClashActivity> group) => group.Key, (IGrouping<string, ClashActivity> group) => (from activity in @group
                                                                                                                                   orderby activity.CreatedAt
                                                                                                                                   select activity).ToList(), StringComparer.OrdinalIgnoreCase);

            // Returns the sorted comment list for a clash, or null when the clash has no entry in
            // _clashKeyByItem, its key is null or it has no comments.
            Func<ClashItem, IList<ClashActivity>> allComments = delegate (ClashItem item)
            {
                string clashKey;
                List<ClashActivity> list;
                return (_clashKeyByItem.TryGetValue(item, out clashKey) && clashKey != null && comments.TryGetValue(clashKey, out list)) ? ((IList<ClashActivity>)list) : null;
            };
            // Used by the HTML export, which gets only the newest comment; the workbook gets the
            // full list through allComments.
            Func<ClashItem, ClashActivity> latestComment = delegate (ClashItem item)
            {
                IList<ClashActivity> list = allComments(item);
                return (list != null) ? list.LastOrDefault() : null;
            };
            Dictionary<ClashItem, ClashExportGroup> groupOf = new Dictionary<ClashItem, ClashExportGroup>();
            // GroupBy keeps the order in which each ClashGroup first appears and keeps member
            // order, so clashes of one group become adjacent. Clashes with no known group share
            // the null key. For example, visible order A1, B1, A2 becomes A1, A2, B1.
            visibleClashes = (from item in visibleClashes
                              group item by (_groupByClash.TryGetValue(item, out ClashGroup clashGroup) ? clashGroup : null) into block
                              select block).SelectMany(delegate (IGrouping<ClashGroup, ClashItem> block)
                              {
                                  // Only groups with a usable overview image get a
                                  // ClashExportGroup; other blocks pass through with no group
                                  // info.
                                  string overview = ((block.Key == null) ? null : GroupOverviewImage(block.Key));
                                  if (overview != null)
                                  {
                                      // Count is the number of visible members in this block, not
                                      // the group's full size. Test is taken from the block's
                                      // first clash.
                                      ClashExportGroup groupInfo = new ClashExportGroup
                                      {
                                          Name = block.Key.Name,
                                          Test = block.First().TestName,
                                          ImagePath = overview,
                                          Count = block.Count()
                                      };
                                      foreach (ClashItem member in block)
                                      {
                                          groupOf[member] = groupInfo;
                                      }
                                  }
                                  return block;
                              }).ToList();
            // Returns null for clashes whose block got no ClashExportGroup.
            groupOfClash = delegate (ClashItem item)
            {
                ClashExportGroup exportGroup;
                return groupOf.TryGetValue(item, out exportGroup) ? exportGroup : null;
            };
            try
            {
                // The wait cursor is cleared in the finally block, whether the write succeeds or
                // throws.
                Mouse.OverrideCursor = Cursors.Wait;
                if (asWorkbook)
                {
                    ClashXlsxExport.Write(dialog.FileName, visibleClashes, info, allComments, groupOfClash);
                }
                else
                {
                    // Written as UTF-8 without a byte order mark.
                    File.WriteAllText(dialog.FileName, ClashHtmlExport.Build(visibleClashes, info, latestComment, groupOfClash), new UTF8Encoding(false));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only IOException and UnauthorizedAccessException are caught. The message is
                // shown and the file is not opened; other exceptions still propagate after the
                // cursor reset.
                MessageBox.Show("Не удалось сохранить файл:\n" + ex.Message, "Выгрузка коллизий", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            try
            {
                // Opens the file with its associated application. A Win32Exception, such as no
                // association for the extension, is swallowed and the export still counts as done.
                Process.Start(new ProcessStartInfo(dialog.FileName)
                {
                    UseShellExecute = true
                });
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }

        /// <summary>
        /// Overview image of a group, used only when no member of the group shows the same picture.
        /// </summary>
        private static string GroupOverviewImage(ClashGroup group)
        {
            // Returns the path only when it is non-blank, the file exists and no member's
            // ImagePath equals it, ignoring case; otherwise null.
            string path = group.ImagePath;
            return (!string.IsNullOrWhiteSpace(path) && File.Exists(path) && !group.Items.Any((ClashItem clash) => string.Equals(clash.ImagePath, path, StringComparison.OrdinalIgnoreCase))) ? path : null;
        }

        /// <summary>
        /// Short description of the filters applied to the exported list, for the header of the export.
        /// </summary>
        private string DescribeFilters()
        {
            // Index 0 of StatusFilterCombo is treated as no status filter; ShowOldClashes resets
            // it to 0. With no active filter the result is an empty string.
            List<string> parts = new List<string>();
            if (StatusFilterCombo.SelectedIndex > 0)
            {
                // Uses the Content of the selected ComboBoxItem as the status label.
                parts.Add("статус «" + ((ComboBoxItem)StatusFilterCombo.SelectedItem).Content + "»");
            }
            if (ChangedByMeFilter.IsChecked.GetValueOrDefault())
            {
                parts.Add("мои");
            }
            if (ChangedTodayFilter.IsChecked.GetValueOrDefault())
            {
                parts.Add("изменённые сегодня");
            }
            if (NewFilter.IsChecked.GetValueOrDefault())
            {
                parts.Add("новые");
            }
            if (OldFilter.IsChecked.GetValueOrDefault())
            {
                parts.Add("старше " + ClashItem.AgeAlertDays + " дн.");
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// A file name safe to use as a suggestion for the save dialog.
        /// </summary>
        private static string SafeFileName(string name)
        {
            // Each character that Path.GetInvalidFileNameChars reports is replaced with '_' and
            // the result is trimmed, so a search text "a/b" makes a title ending in "a_b".
            return new string(name.Select((char c) => (!System.IO.Path.GetInvalidFileNameChars().Contains(c)) ? c : '_').ToArray()).Trim();
        }

        /// <summary>
        /// Turns the old-clash filter on and clears the search and the other filters.
        /// If the filter is already on, the search is applied again.
        /// </summary>
        public void ShowOldClashes()
        {
            // The status combo is reset to index 0 here as well as the check filters.
            SearchBox.Clear();
            ChangedByMeFilter.IsChecked = false;
            ChangedTodayFilter.IsChecked = false;
            NewFilter.IsChecked = false;
            StatusFilterCombo.SelectedIndex = 0;
            // Setting IsChecked to the value it already has raises no Checked event in WPF, so
            // when the filter is already on, ApplySearch is called directly.
            if (OldFilter.IsChecked.GetValueOrDefault())
            {
                ApplySearch();
            }
            else
            {
                OldFilter.IsChecked = true;
            }
            // Scrolls back to the first item of the new list, if there is one.
            if (CollisionsList.Items.Count > 0)
            {
                CollisionsList.ScrollIntoView(CollisionsList.Items[0]);
            }
        }

        /// <summary>
        /// Shows the collisions that have the given diagnostic problem and turns off the search and
        /// the check filters. An unknown key leaves the list as it is.
        /// </summary>
        public void ApplyDiagnosticFilter(string diagnosticKey)
        {
            // The status combo is not reset here, unlike in ShowOldClashes.
            SearchBox.Clear();
            ChangedByMeFilter.IsChecked = false;
            ChangedTodayFilter.IsChecked = false;
            OldFilter.IsChecked = false;
            NewFilter.IsChecked = false;
            // Checks every clash of every loaded test, not just the visible list.
            IEnumerable<ClashItem> all = _tests.SelectMany((ClashTest test) => test.Groups).SelectMany((ClashGroup group) => group.Items);
            IEnumerable<ClashItem> problems;
            switch (diagnosticKey)
            {
                case "empty-id":
                    // A clash matches when either element is missing or either ElementId is zero
                    // or negative.
                    problems = all.Where((ClashItem item) => item.Element1 == null || item.Element1.ElementId <= 0 || item.Element2 == null || item.Element2.ElementId <= 0);
                    break;
                case "missing-image":
                    // A clash matches when its image path is blank or points to a file that does
                    // not exist.
                    problems = all.Where((ClashItem item) => string.IsNullOrWhiteSpace(item.ImagePath) || !File.Exists(item.ImagePath));
                    break;
                case "unknown-model":
                    // A missing element gives a null model name through ?., so it counts as
                    // unknown too.
                    problems = all.Where((ClashItem item) => string.IsNullOrWhiteSpace(item.Element1?.ModelName) || string.IsNullOrWhiteSpace(item.Element2?.ModelName));
                    break;
                case "invalid-date":
                    problems = all.Where((ClashItem item) => !item.DetectedAt.HasValue);
                    break;
                // An unknown key returns here after the search box and check filters have already
                // been cleared above; the list source is left unchanged.
                default:
                    return;
            }
            // Materialized once, so the view and the count shown in txtCount come from the same
            // items.
            List<ClashItem> visibleClashes = problems.ToList();
            SetVisibleClashes(visibleClashes);
            txtCount.Text = string.Format("{0} коллизий", visibleClashes.Count);
            if (CollisionsList.Items.Count > 0)
            {
                CollisionsList.ScrollIntoView(CollisionsList.Items[0]);
            }
        }

        // Shows exactly the given clashes, grouped by test and group. A null collection clears the list.
        private void SetVisibleClashes(IEnumerable<ClashItem> clashes)
        {
            // Each call builds a new list and so a new default view. It is grouped by TestKey and
            // then by GroupKey before it replaces the ItemsSource.
            ICollectionView view = CollectionViewSource.GetDefaultView((clashes ?? Enumerable.Empty<ClashItem>()).ToList());
            view.GroupDescriptions.Clear();
            view.GroupDescriptions.Add(new PropertyGroupDescription("TestKey"));
            view.GroupDescriptions.Add(new PropertyGroupDescription("GroupKey"));
            CollisionsList.ItemsSource = view;
        }

        // Free-text match: the whole collision plus both of its elements.
        private static bool Matches(ClashItem item, string query)
        {
            // The detection time is searched in dd.MM.yyyy HH:mm form, so a query matches it only
            // when typed in that format. Either element matching is enough.
            return Contains(item.Name, query) || Contains(item.ReportName, query) || Contains(item.GroupName, query) || Contains(item.GridLocation, query) || Contains(item.DetectedAt?.ToString("dd.MM.yyyy HH:mm"), query) || Contains(item.ClashPointText, query) || Contains(item.StatusText, query) || Contains(item.AssignedDepartment, query) || Matches(item.Element1, query) || Matches(item.Element2, query);
        }

        /// <summary>
        /// Like <see cref="Matches(ClashItem, string)"/>, without the report and group names.
        /// </summary>
        private static bool MatchesCollisionData(ClashItem item, string query)
        {
            // A query that matches only the report or group name gives false here but true in
            // Matches.
            return Contains(item.Name, query) || Contains(item.GridLocation, query) || Contains(item.DetectedAt?.ToString("dd.MM.yyyy HH:mm"), query) || Contains(item.ClashPointText, query) || Contains(item.StatusText, query) || Contains(item.AssignedDepartment, query) || Matches(item.Element1, query) || Matches(item.Element2, query);
        }

        private static bool Matches(ClashElement element, string query)
        {
            // A null element never matches. ElementId is matched as its decimal text, so the query
            // "123" matches the id 41234.
            return element != null && (Contains(element.ElementId.ToString(), query) || Contains(element.ModelName, query) || Contains(element.Level, query) || Contains(element.Category, query) || Contains(element.Family, query) || Contains(element.Type, query));
        }

        private static bool Contains(string value, string query)
        {
            // Blank values never match. A non-blank value matches an empty query, since IndexOf
            // with an empty string returns 0. Case is ignored, ordinal.
            return !string.IsNullOrWhiteSpace(value) && value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void UpdateClashCount(IEnumerable<ClashTest> tests)
        {
            // Sums ClashCount over the tests; a null collection shows 0.
            int count = ((tests != null) ? tests.Sum((ClashTest test) => test.ClashCount) : 0);
            txtCount.Text = string.Format("{0} коллизий", count);
        }

        public UIElement TakeLoadingPanel()
        {
            // Detaches the panel from its Panel parent so another host can add it, because a WPF
            // element can have only one parent. The panel is then forced visible.
            if (LoadingPanel.Parent is Panel panel)
            {
                panel.Children.Remove(LoadingPanel);
            }
            LoadingPanel.Visibility = Visibility.Visible;
            return LoadingPanel;
        }

        public UIElement TakeReportSelector()
        {
            if (ReportCombo.Parent is Panel panel)
            {
                panel.Children.Remove(ReportCombo);
            }
            // NaN width means automatic size. With zero margin and Stretch the combo fills
            // whatever host receives it.
            ReportCombo.Width = double.NaN;
            ReportCombo.Margin = default(Thickness);
            ReportCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
            return ReportCombo;
        }

        private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // _selectedClash is set only when a clash is selected. A group or nothing clears it
            // and changes what the info panel shows.
            if (e.NewValue is ClashItem clash)
            {
                _selectedClash = clash;
                ShowClash(clash);
            }
            else if (e.NewValue is ClashGroup group)
            {
                _selectedClash = null;
                ShowGroup(group);
            }
            else
            {
                _selectedClash = null;
                ClearInfo();
            }
        }

        private void OnStatusDropDownClosed(object sender, EventArgs e)
        {
            // Acts only when the combo belongs to a clash row and a ClashStatus is selected when
            // the drop-down closes.
            if (!(sender is ComboBox comboBox) || !(comboBox.DataContext is ClashItem clash))
            {
                return;
            }
            object selectedValue = comboBox.SelectedValue;
            if (!(selectedValue is ClashStatus status))
            {
                return;
            }
            clash.Status = status;
            // Targets captured in OnStatusComboPreviewMouseDown are used only if they include this
            // clash; otherwise just this clash changes. The field is cleared so a later change
            // cannot reuse an old selection.
            List<ClashItem> list = ((_statusChangeTargets == null || !_statusChangeTargets.Contains(clash)) ? new List<ClashItem> { clash } : _statusChangeTargets);
            List<ClashItem> statusTargets = list;
            _statusChangeTargets = null;
            // Bulk assignment runs with _isLoadingStatuses set, so SaveStatuses skips queuing. The
            // single QueueStatusAndActivitySave below covers all targets.
            if (statusTargets.Contains(clash) && statusTargets.Count > 1)
            {
                _isLoadingStatuses = true;
                foreach (ClashItem item in statusTargets)
                {
                    item.Status = status;
                }
                _isLoadingStatuses = false;
            }
            foreach (ClashItem changedTarget in statusTargets.Where((ClashItem target) => target != null))
            {
                // A StatusChanged activity is logged only for targets whose status was captured
                // before the change and differs from the new one. Reselecting the same status logs
                // nothing.
                if (_statusBeforeChange != null && _statusBeforeChange.TryGetValue(changedTarget, out var old) && old != status)
                {
                    AddActivity(changedTarget, ClashActivityType.StatusChanged, "Статус изменён: " + GetStatusText(old) + " → " + GetStatusText(status));
                }
            }
            _statusBeforeChange = null;
            SynchronizeLoadedCopies(statusTargets, status, null);
            // The detail panel is refreshed only when the edited clash is the one selected.
            if (_selectedClash == clash)
            {
                UpdateStatus(clash);
            }
            QueueStatusAndActivitySave(statusTargets);
            ShowActivities(_selectedClash);
            NotifyDashboardOnly();
        }

        private void OnStatusButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is ClashItem clash)
            {
                // If the clicked clash is part of the multi-selection, the menu changes the whole
                // selection; otherwise only this clash. Previous statuses are captured now, before
                // the menu opens.
                List<ClashItem> list = ((!_selectedClashes.Contains(clash)) ? new List<ClashItem> { clash } : _selectedClashes.ToList());
                List<ClashItem> targets = list;
                Dictionary<ClashItem, ClashStatus> previousStatuses = targets.ToDictionary((ClashItem item) => item, (ClashItem item) => item.Status);
                ContextMenu menu = new ContextMenu
                {
                    PlacementTarget = button,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                    Style = (System.Windows.Style)FindResource("EvdefenContextMenuStyle")
                };
                // The four statuses in menu order; AddStatusMenuItem bolds the one the clicked
                // clash already has.
                AddStatusMenuItem(menu, "Активно", ClashStatus.Active, clash, targets, previousStatuses);
                AddStatusMenuItem(menu, "Проанализировано", ClashStatus.Checked, clash, targets, previousStatuses);
                AddStatusMenuItem(menu, "Подтверждено", ClashStatus.Approved, clash, targets, previousStatuses);
                AddStatusMenuItem(menu, "Исправлено", ClashStatus.Fixed, clash, targets, previousStatuses);
                menu.IsOpen = true;
                // Marks the click handled so it stops bubbling once the menu is open.
                e.Handled = true;
            }
        }

        private void AddStatusMenuItem(ContextMenu menu, string header, ClashStatus status, ClashItem source, List<ClashItem> targets, Dictionary<ClashItem, ClashStatus> previousStatuses)
        {
            MenuItem menuItem = new MenuItem
            {
                Header = header,
                Tag = status,
                MinWidth = 170.0,
                Style = (System.Windows.Style)FindResource("ClashMenuItem"),
                Icon = new Ellipse
                {
                    Width = 8.0,
                    Height = 8.0,
                    Fill = ClashPalette.AccentOf(status)
                },
                FontWeight = ((source.Status == status) ? FontWeights.SemiBold : FontWeights.Normal)
            };
            // The click closure keeps the targets and previous statuses from when the menu was
            // opened, so changes to the selection while it is open do not affect it.
            menuItem.Click += delegate
            {
                ApplyStatusFromMenu(source, status, targets, previousStatuses);
            };
            menu.Items.Add(menuItem);
        }

        private void ApplyStatusFromMenu(ClashItem source, ClashStatus status, IList<ClashItem> targets, IDictionary<ClashItem, ClashStatus> previousStatuses)
        {
            // Unlike the combo path, every target, including the source, is set inside the
            // _isLoadingStatuses block, so SaveStatuses stays quiet. Saving is queued once below.
            _isLoadingStatuses = true;
            foreach (ClashItem item in targets)
            {
                item.Status = status;
            }
            _isLoadingStatuses = false;
            foreach (ClashItem target in targets)
            {
                // A target is logged only when its captured status differs from the chosen one.
                if (previousStatuses.TryGetValue(target, out var old) && old != status)
                {
                    AddActivity(target, ClashActivityType.StatusChanged, "Статус изменён: " + GetStatusText(old) + " → " + GetStatusText(status));
                }
            }
            SynchronizeLoadedCopies(targets, status, null);
            if (_selectedClash == source)
            {
                UpdateStatus(source);
            }
            QueueStatusAndActivitySave(targets);
            ShowActivities(_selectedClash);
            NotifyDashboardOnly();
        }

        private void OnStatusComboPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.DataContext is ClashItem clash && !comboBox.IsDropDownOpen)
            {
                // Runs only while the drop-down is closed and snapshots the selection and each
                // target's status for OnStatusDropDownClosed. A null _statusChangeTargets means a
                // single-clash change.
                _statusChangeTargets = ((!_selectedClashes.Contains(clash)) ? null : _selectedClashes.ToList());
                List<ClashItem> list = (_statusChangeTargets ?? new List<ClashItem> { clash });
                List<ClashItem> targets = list;
                _statusBeforeChange = targets.ToDictionary((ClashItem target) => target, (ClashItem target) => target.Status);
            }
        }

        private void SaveStatuses(IEnumerable<ClashItem> changedClashes = null)
        {
            // Skipped while statuses are being set in bulk or loaded; callers that set the flag
            // queue their own save.
            if (!_isLoadingStatuses)
            {
                QueuePersistenceSave(changedClashes, saveStatuses: true, saveActivities: false);
            }
        }

        private void QueueStatusAndActivitySave(IEnumerable<ClashItem> changedClashes)
        {
            QueuePersistenceSave(changedClashes, saveStatuses: true, saveActivities: true);
        }

        private void QueueActivitySave(IEnumerable<ClashItem> changedClashes)
        {
            QueuePersistenceSave(changedClashes, saveStatuses: false, saveActivities: true);
        }

        private void QueuePersistenceSave(IEnumerable<ClashItem> changedClashes, bool saveStatuses, bool saveActivities)
        {
            // Null entries are dropped and duplicates removed. A null argument is treated as an
            // empty list.
            List<ClashItem> changed = (changedClashes ?? Enumerable.Empty<ClashItem>()).Where((ClashItem item) => item != null).Distinct().ToList();
            // With changed clashes, only their owning report paths are used, and blank paths are
            // dropped. With none, every loaded report is queued. Paths are compared ignoring case.
            foreach (string reportPath in (changed.Count != 0 ? changed.Select(FindOwningReportPath).Where((string path) => !string.IsNullOrWhiteSpace(path)) : _loadedReportTests.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (saveStatuses)
                {
                    _pendingStatusReports.Add(reportPath);
                    // Each report gets a set of changed clash keys. Keys compare case-sensitively,
                    // while report paths do not.
                    if (!_pendingStatusKeys.TryGetValue(reportPath, out HashSet<string> keys))
                    {
                        keys = new HashSet<string>(StringComparer.Ordinal);
                        _pendingStatusKeys[reportPath] = keys;
                    }
                    // Only clashes owned by this report add keys, and blank keys are skipped. When
                    // nothing changed, the report is marked pending with no keys added.
                    foreach (ClashItem changedItem in changed.Where((ClashItem item) => string.Equals(FindOwningReportPath(item), reportPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        string key = GetClashKey(changedItem);
                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            keys.Add(key);
                        }
                    }
                }
                if (saveActivities)
                {
                    _pendingActivityReports.Add(reportPath);
                }
            }
            // Drops _availableActivityCache, since statuses or activities have changed.
            _availableActivityCache = null;
            // Stopping and restarting the timer restarts its interval, so a burst of changes leads
            // to one tick after the last change.
            _saveDebounceTimer.Stop();
            _saveDebounceTimer.Start();
        }

        private void OnSaveDebounceTick(object sender, EventArgs e)
        {
            // The timer is stopped first so each burst of saves is captured once rather than on
            // every interval.
            _saveDebounceTimer.Stop();
            CaptureAndQueuePendingSaves();
        }
    }
}
