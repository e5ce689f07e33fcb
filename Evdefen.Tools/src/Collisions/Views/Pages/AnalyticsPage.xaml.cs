/*
 * Builds a WPF page that counts clashes from either the current report or a user-chosen subset of
 * all reports. The counts are grouped by section, level, category, family, section pair or
 * category pair, or shown as a summary by department and test. Host code pushes data in through
 * UpdateCurrentReport and UpdateAllReports; both flatten tests into clash items kept by
 * IsMeaningfulClash, and only the update matching the active scope redraws. RefreshView is the
 * single redraw path: it picks the source from _showAllReports and _selectedReports, groups labels
 * for _mode, folds groups under one percent into one tile and binds the chart and grid. Clicking a
 * chart tile raises FilterRequested with search text built from the tile's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Evdefen.UI;

namespace Evdefen.Commands.Collisions.Views.Pages
{
    public partial class AnalyticsPage : UserControl
    {
        /// <summary>
        /// Colours are handed out by item index modulo the palette length, so they repeat once the
        /// palette runs out.
        /// </summary>
        private static readonly Brush[] Palette = ClashPalette.Series;
        private AnalyticsMode _mode = AnalyticsMode.Sections;
        /// <summary>
        /// Clashes of the current report, flattened once in UpdateCurrentReport and reused as-is by
        /// RefreshView and the export while the scope is the current report.
        /// </summary>
        private List<ClashItem> _currentReportClashes = new List<ClashItem>();
        private List<ClashItem> _allReportClashes = new List<ClashItem>();
        private List<ClashTest> _currentReportTests = new List<ClashTest>();
        private List<ClashTest> _allReportTests = new List<ClashTest>();
        /// <summary>
        /// True means the data comes from the tests in _selectedReports taken out of all reports;
        /// false means it comes from the current report.
        /// </summary>
        private bool _showAllReports = true;
        /// <summary>
        /// Checked report names compared ignoring case; the set lives across menu openings and is
        /// pruned against the available names in UpdateAllReports.
        /// </summary>
        private readonly HashSet<string> _selectedReports = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Index of the last clicked report item in the sorted menu list, used as the Shift-range
        /// anchor; -1 means no anchor.
        /// </summary>
        private int _lastReportSelectionIndex = -1;
        private static readonly HashSet<string> SectionCodes = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "АР", "АИ", "АС", "КР", "КЖ", "КМ", "КМД", "ОВ", "ОВИК", "ВК", "НВК", "ИТП",
            "ТС", "ТМ", "ЭОМ", "ЭО", "ЭМ", "ЭС", "СС", "СКС", "АПС", "СОУЭ", "АУПТ", "АОВ",
            "АК", "АТМ", "АСУ", "БМС", "КИП", "ГП", "ПЗУ", "ТХ", "ГС", "ГСВ", "ГСН", "ХС",
            "ПТ", "НС", "ОДИ", "МГН", "ДИ", "ЛА"
        };

        /// <summary>
        /// Raised with the text the host should filter its clash list by.
        /// </summary>
        public event Action<string>? FilterRequested;

        public AnalyticsPage()
        {
            InitializeComponent();
            // Runs with empty lists, so the page starts in its no-data state with the default mode
            // button highlighted.
            RefreshView();
        }

        public void UpdateCurrentReport(IEnumerable<ClashTest> tests)
        {
            // A null argument is treated as an empty report.
            _currentReportTests = (tests ?? Enumerable.Empty<ClashTest>()).ToList();
            _currentReportClashes = Flatten(_currentReportTests);
            // While the all-reports scope is active the new data is only cached; ScopeChanged
            // redraws it when the user switches back.
            if (!_showAllReports)
                RefreshView();
        }

        public void UpdateAllReports(IEnumerable<ClashTest> tests)
        {
            _allReportTests = (tests ?? Enumerable.Empty<ClashTest>()).ToList();
            _allReportClashes = Flatten(_allReportTests);
            // Drops checked names that are no longer available; if none remain, every available
            // report becomes checked. Example: checked {A, B}, new available {B, C} gives {B};
            // with available {C} it gives {} and then {C}, so an empty selection is reset to all
            // on each update.
            var available = GetSelectableTests()
                .Select(test => test.Name)
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            _selectedReports.RemoveWhere(name => !available.Contains(name));
            if (_selectedReports.Count == 0)
                _selectedReports.UnionWith(available);
            UpdateReportSelectionCaption(available.Count);
            if (_showAllReports)
                RefreshView();
        }

        /// <summary>
        /// Walks tests, then groups, then items, and keeps only items that pass IsMeaningfulClash.
        /// </summary>
        private static List<ClashItem> Flatten(IEnumerable<ClashTest> tests)
        {
            return (tests ?? Enumerable.Empty<ClashTest>())
                .SelectMany(test => test.Groups)
                .SelectMany(group => group.Items)
                .Where(IsMeaningfulClash)
                .ToList();
        }

        private void ScopeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 is the all-reports scope; any other index, including -1, means the current
            // report.
            _showAllReports = ScopeCombo.SelectedIndex == 1;
            if (ReportSelectionButton != null)
                ReportSelectionButton.Visibility = _showAllReports ? Visibility.Visible : Visibility.Collapsed;
            // SelectionChanged can fire while InitializeComponent is still loading the XAML,
            // before later named elements exist, so the redraw is skipped until they do.
            if (ChartItems == null || AnalyticsGrid == null)
                return;
            RefreshView();
        }

        private void OpenReportSelection(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt on every opening from the sorted selectable names, so the
            // indexes in reports and reportItems line up for the Shift-range logic.
            var menu = new ContextMenu
            {
                PlacementTarget = ReportSelectionButton,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                Style = (Style)FindResource("EvdefenContextMenuStyle")
            };
            var itemStyle = (Style)FindResource("ClashMenuItem");
            var reports = GetSelectableTests()
                .Select(test => test.Name)
                .OrderBy(name => name, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            var allItem = new MenuItem { Header = "Выбрать все", Style = itemStyle };
            allItem.Click += (_, __) =>
            {
                _selectedReports.Clear();
                _selectedReports.UnionWith(reports);
                UpdateReportSelectionCaption(reports.Count);
                RefreshView();
            };
            menu.Items.Add(allItem);
            // Clearing also resets the Shift anchor, so the next Shift-click acts as a plain
            // toggle, and the menu closes explicitly.
            var noneItem = new MenuItem { Header = "Снять все", Style = itemStyle };
            noneItem.Click += (_, __) =>
            {
                _selectedReports.Clear();
                _lastReportSelectionIndex = -1;
                UpdateReportSelectionCaption(reports.Count);
                RefreshView();
                menu.IsOpen = false;
            };
            menu.Items.Add(noneItem);
            menu.Items.Add(new Separator());
            var reportItems = new List<MenuItem>();

            for (var reportIndex = 0; reportIndex < reports.Count; reportIndex++)
            {
                // A per-iteration copy is needed because a for loop variable is shared by every
                // closure made in the loop.
                var currentIndex = reportIndex;
                var report = reports[currentIndex];
                // StaysOpenOnClick lets the user toggle several reports without the menu closing.
                var item = new MenuItem
                {
                    Header = report,
                    Style = itemStyle,
                    IsCheckable = true,
                    IsChecked = _selectedReports.Contains(report),
                    StaysOpenOnClick = true
                };
                item.Click += (_, __) =>
                {
                    // A checkable MenuItem flips IsChecked before raising Click, so this is the
                    // item's new state.
                    bool selected = item.IsChecked;
                    // Shift-click applies the clicked item's new state to every item between the
                    // anchor and it. Example: anchor 2, clicking item 5 to checked checks items 2
                    // to 5 and adds their names. The anchor may come from an earlier menu opening
                    // and is only bounds-checked.
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && _lastReportSelectionIndex >= 0 && _lastReportSelectionIndex < reports.Count)
                    {
                        int firstIndex = Math.Min(_lastReportSelectionIndex, currentIndex);
                        int lastIndex = Math.Max(_lastReportSelectionIndex, currentIndex);
                        for (int index = firstIndex; index <= lastIndex; index++)
                        {
                            string name = reports[index];
                            // reportItems is complete by the time any click runs, because the loop
                            // finishes before the menu opens.
                            reportItems[index].IsChecked = selected;
                            if (selected) _selectedReports.Add(name);
                            else _selectedReports.Remove(name);
                        }
                    }
                    else if (selected)
                    {
                        _selectedReports.Add(report);
                    }
                    else
                    {
                        _selectedReports.Remove(report);
                    }
                    // Every click, ranged or not, moves the anchor to the clicked item.
                    _lastReportSelectionIndex = currentIndex;
                    UpdateReportSelectionCaption(reports.Count);
                    RefreshView();
                };
                reportItems.Add(item);
                menu.Items.Add(item);
            }

            menu.IsOpen = true;
        }

        private void ExportExcelClick(object sender, RoutedEventArgs e)
        {
            // Uses the same source as RefreshView but ignores the mode, so the export always gets
            // the flat clash list.
            var clashes = _showAllReports
                ? Flatten(GetSelectedAllTests())
                : _currentReportClashes;
            if (clashes.Count == 0)
            {
                MessageBox.Show("Нет данных для выгрузки.");
                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "Книга Excel (*.xlsx)|*.xlsx",
                FileName = "Evdefen_Аналитика_коллизий.xlsx"
            };
            // ShowDialog returns a nullable bool; both cancel (false) and null abort the export.
            if (dialog.ShowDialog() != true)
                return;
            // A failed export is logged and shown to the user, and the success message is skipped.
            try
            {
                ExcelXmlExportService.ExportAnalytics(dialog.FileName, clashes);
            }
            catch (Exception exception)
            {
                EvdefenLogger.Error("Не удалось выгрузить аналитику Excel.", exception);
                MessageBox.Show(exception.Message, "Ошибка аналитики", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            MessageBox.Show("Аналитика Excel сохранена:\n" + dialog.FileName);
        }

        /// <summary>
        /// The caption shows the checked count against the count of reports the caller found
        /// available.
        /// </summary>
        private void UpdateReportSelectionCaption(int availableCount)
        {
            if (ReportSelectionButton == null)
                return;
            ReportSelectionButton.Content = $"Отчёты: {_selectedReports.Count} из {availableCount}";
        }

        /// <summary>
        /// Each mode handler only sets _mode and redraws; RefreshView calls UpdateButtons to move
        /// the highlight.
        /// </summary>
        private void SectionsClick(object sender, RoutedEventArgs e)
        {
            _mode = AnalyticsMode.Sections;
            RefreshView();
        }

        private void CategoriesClick(object sender, RoutedEventArgs e)
        {
            _mode = AnalyticsMode.Categories;
            RefreshView();
        }

        private void CategoryPairsClick(object sender, RoutedEventArgs e)
        {
            _mode = AnalyticsMode.CategoryPairs;
            RefreshView();
        }

        private void LevelsClick(object sender, RoutedEventArgs e)
        {
            _mode = AnalyticsMode.Levels;
            RefreshView();
        }

        private void FamiliesClick(object sender, RoutedEventArgs e)
        {
            _mode = AnalyticsMode.Families;
            RefreshView();
        }

        private void PairsClick(object sender, RoutedEventArgs e)
        {
            _mode = AnalyticsMode.Pairs;
            RefreshView();
        }

        private void SummaryClick(object sender, RoutedEventArgs e)
        {
            _mode = AnalyticsMode.Summary;
            RefreshView();
        }

        private void ChartTileClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a Border bound to a real group (not the folded tile) with non-blank search text
            // starts filtering.
            if (sender is not Border { DataContext: AnalyticsItem { IsOther: false } item } || string.IsNullOrWhiteSpace(item.SearchText))
                return;

            FilterRequested?.Invoke(item.SearchText!);
            // Marks the click handled so it does not bubble further.
            e.Handled = true;
        }

        private void RefreshView()
        {
            // In the all-reports scope the selected tests are re-flattened on every redraw, so
            // checkbox changes take effect at once.
            var selectedTests = _showAllReports ? GetSelectedAllTests() : _currentReportTests;
            var clashes = _showAllReports ? Flatten(selectedTests) : _currentReportClashes;

            var isSummary = _mode == AnalyticsMode.Summary;
            AnalyticsVisualGrid.Visibility = isSummary ? Visibility.Collapsed : Visibility.Visible;
            SummaryGrid.Visibility = isSummary ? Visibility.Visible : Visibility.Collapsed;

            if (isSummary)
            {
                // The summary shows unique elements and the number of tests in the source; in the
                // current-report scope, tests with the same name are each counted here.
                UpdateSummary(selectedTests, clashes);
                AnalyticsCaption.Text = clashes.Count == 0 ? "Нет данных" : $"Всего коллизий: {clashes.Count}";
                ClashTotal.Text = clashes.Count.ToString();
                ElementTotal.Text = GetUniqueElements(clashes).Count.ToString();
                GroupTotalLabel.Text = "Тестов";
                GroupTotal.Text = selectedTests.Count.ToString();
                UpdateButtons();
                return;
            }

            var elements = GetUniqueElements(clashes);
            // Pair modes leave the selector null because they read both ends of each clash rather
            // than single elements.
            Func<ClashElement, string>? selector = null;
            string caption;
            string groupLabel;

            switch (_mode)
            {
                case AnalyticsMode.Pairs:
                    caption = "Какие разделы пересекаются чаще";
                    groupLabel = "Пар разделов";
                    break;

                case AnalyticsMode.CategoryPairs:
                    caption = "Какие категории пересекаются чаще";
                    groupLabel = "Пар категорий";
                    break;

                case AnalyticsMode.Levels:
                    caption = "Распределение по уровням";
                    groupLabel = "Уровней";
                    selector = element => string.IsNullOrWhiteSpace(element.Level) ? "<Нет уровня>" : element.Level!;
                    break;

                case AnalyticsMode.Categories:
                    caption = "Распределение по категориям";
                    groupLabel = "Категорий";
                    selector = element => element.Category;
                    break;

                case AnalyticsMode.Families:
                    caption = "Распределение по семействам и именам элементов";
                    groupLabel = "Семейств";
                    selector = BuildFamilyName;
                    break;

                default:
                    caption = "Распределение по разделам";
                    groupLabel = "Разделов";
                    selector = element => ExtractSectionName(element.ModelName);
                    break;
            }

            IEnumerable<string> rawItems;
            // Pair modes count clashes, while the other modes count unique elements, so an element
            // with a positive id counts once however many clashes it is in.
            if (_mode == AnalyticsMode.Pairs)
                rawItems = clashes.Select(BuildSectionPair);
            else if (_mode == AnalyticsMode.CategoryPairs)
                rawItems = clashes.Select(BuildCategoryPair);
            else
                rawItems = elements.Select(selector!);

            // Blank labels, including the nulls from the pair builders, are dropped. Labels are
            // trimmed and grouped ignoring case, and each group keeps its first spelling as the
            // key. Groups are sorted by count descending, then by name.
            var items = rawItems
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value!.Trim())
                .GroupBy(value => value, System.StringComparer.OrdinalIgnoreCase)
                .Select(group => new AnalyticsItem(group.Key, group.Count()))
                .OrderByDescending(item => item.Count)
                .ThenBy(item => item.Name)
                .ToList();
            // These flags tell AnalyticsItem.SearchText how to format the text passed to
            // FilterRequested.
            if (_mode == AnalyticsMode.Sections || _mode == AnalyticsMode.Pairs)
                foreach (var item in items)
                    item.UseSectionSearch = true;
            else if (_mode == AnalyticsMode.CategoryPairs)
                foreach (var item in items)
                    item.UseCategoryPairSearch = true;
            // Only the tile label is changed: the grouped name is run through ExtractSectionName
            // again, while the grid keeps Name.
            if (_mode == AnalyticsMode.Sections)
                foreach (var item in items)
                    item.TileNameOverride = ExtractSectionName(item.Name);

            // Groups under one percent of the total are folded into one tile. Example: with a
            // total of 400, a group of 3 (0.75%) is folded and a group of 4 (exactly 1%) stays.
            var total = items.Sum(item => item.Count);
            var smallItems = items.Where(item => total > 0 && item.Count * 100d / total < 1d).ToList();
            var smallCount = smallItems.Sum(item => item.Count);
            // total is zero only when there are no groups, so no division by zero can happen here.
            var bigItems = items.Where(item => total == 0 || item.Count * 100d / total >= 1d).ToList();
            if (smallCount > 0)
                bigItems.Add(new AnalyticsItem("Остальное", smallCount)
                {
                    IsOther = true,
                    OtherGroupCount = smallItems.Count
                });

            for (var i = 0; i < bigItems.Count; i++)
            {
                var item = bigItems[i];
                item.Percent = total == 0 ? 0 : item.Count * 100d / total;
                // The folded tile's layout weight is 2% of the total, with a floor of 1, rather
                // than its real count. Example: total 400 gives weight 8 even if the folded groups
                // hold 30 clashes.
                item.LayoutWeight = item.IsOther ? System.Math.Max(1, total * 0.02) : item.Count;
                item.Color = Palette[i % Palette.Length];
            }

            // Because groups are sorted by count descending, the kept groups form a prefix of
            // items and get the same index, percent and colour again. This loop adds percent and
            // colour to the folded groups, which appear only in the grid.
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                item.Percent = total == 0 ? 0 : item.Count * 100d / total;
                item.Color = Palette[i % Palette.Length];
            }

            AnalyticsCaption.Text = clashes.Count == 0 ? "Нет данных" : $"Всего коллизий: {clashes.Count}";
            ClashTotal.Text = clashes.Count.ToString();
            ElementTotal.Text = elements.Count.ToString();
            GroupTotalLabel.Text = groupLabel;
            GroupTotal.Text = items.Count.ToString();
            ChartTitle.Text = caption;
            NameColumn.Header = _mode == AnalyticsMode.Sections ? "Раздел"
                : _mode == AnalyticsMode.Levels ? "Уровень"
                : _mode == AnalyticsMode.Categories ? "Категория"
                : _mode == AnalyticsMode.CategoryPairs ? "Пара категорий"
                : _mode == AnalyticsMode.Pairs ? "Пара разделов"
                : "Семейство / имя элемента";
            // The chart gets the kept groups plus the folded tile; the grid gets every group and
            // no folded tile.
            ChartItems.ItemsSource = bigItems;
            AnalyticsGrid.ItemsSource = items;
            UpdateButtons();
        }

        /// <summary>
        /// Keeps named tests with at least one meaningful clash. Tests whose names match ignoring
        /// case collapse to the one with the most meaningful clashes. The sort is stable, so on a
        /// tie the earliest test in the input wins.
        /// </summary>
        private List<ClashTest> GetSelectableTests()
        {
            return (_allReportTests ?? new List<ClashTest>())
                .Where(test => !string.IsNullOrWhiteSpace(test?.Name)
                    && test.Groups.SelectMany(group => group.Items).Any(IsMeaningfulClash))
                .GroupBy(test => test.Name, System.StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(test => test.Groups.SelectMany(item => item.Items).Count(IsMeaningfulClash)).First())
                .ToList();
        }

        /// <summary>
        /// Keeps an item whose trimmed name is not only digits, or which has a grid location, an
        /// image, a clash point or an identifiable element. Example: name "17" with nothing else is
        /// dropped; name "17" plus an element with id 5 is kept.
        /// </summary>
        private static bool IsMeaningfulClash(ClashItem item)
        {
            if (item == null)
                return false;
            var name = item.Name?.Trim();
            return (!string.IsNullOrWhiteSpace(name) && !Regex.IsMatch(name, @"^\d+$"))
                || !string.IsNullOrWhiteSpace(item.GridLocation)
                || !string.IsNullOrWhiteSpace(item.ImagePath)
                || item.HasClashPoint
                || HasElementIdentity(item.Element1)
                || HasElementIdentity(item.Element2);
        }

        /// <summary>
        /// An element is identifiable by a positive id or by any non-blank model name, category or
        /// family.
        /// </summary>
        private static bool HasElementIdentity(ClashElement? element)
        {
            return element != null
                && (element.ElementId > 0
                    || !string.IsNullOrWhiteSpace(element.ModelName)
                    || !string.IsNullOrWhiteSpace(element.Category)
                    || !string.IsNullOrWhiteSpace(element.Family));
        }

        /// <summary>
        /// The selection is the selectable tests whose names are checked, so checked names with no
        /// such test are ignored.
        /// </summary>
        private List<ClashTest> GetSelectedAllTests()
        {
            return GetSelectableTests()
                .Where(test => _selectedReports.Contains(test.Name))
                .ToList();
        }

        private void UpdateButtons()
        {
            SetSelected(SectionsButton, _mode == AnalyticsMode.Sections);
            SetSelected(LevelsButton, _mode == AnalyticsMode.Levels);
            SetSelected(CategoriesButton, _mode == AnalyticsMode.Categories);
            SetSelected(CategoryPairsButton, _mode == AnalyticsMode.CategoryPairs);
            SetSelected(FamiliesButton, _mode == AnalyticsMode.Families);
            SetSelected(PairsButton, _mode == AnalyticsMode.Pairs);
            SetSelected(SummaryButton, _mode == AnalyticsMode.Summary);
        }

        /// <summary>
        /// Department rows group clashes by assigned department, with blanks collected under one
        /// placeholder, and count the four listed statuses. Grouping here is case-sensitive.
        /// Clashes in any other status still create a row but add nothing to its Count.
        /// </summary>
        private void UpdateSummary(IList<ClashTest> tests, IList<ClashItem> clashes)
        {
            AnalyticsAssignmentsGrid.ItemsSource = clashes
                .GroupBy(item => string.IsNullOrWhiteSpace(item.AssignedDepartment) ? "Не назначено" : item.AssignedDepartment)
                .Select(group => new AssignmentSummaryItem(
                    group.Key,
                    group.Count(item => item.Status == ClashStatus.Active),
                    group.Count(item => item.Status == ClashStatus.Checked),
                    group.Count(item => item.Status == ClashStatus.Approved),
                    group.Count(item => item.Status == ClashStatus.Fixed)))
                .OrderByDescending(item => item.Count)
                .ThenBy(item => item.Name)
                .ToList();

            // Test rows sum each test's own ClashCount under names merged ignoring case, so the
            // totals need not match the filtered clash count.
            AnalyticsTestsGrid.ItemsSource = tests
                .GroupBy(test => test.Name, System.StringComparer.OrdinalIgnoreCase)
                .Select(group => new TestSummaryItem(group.Key, group.Sum(test => test.ClashCount)))
                .OrderByDescending(item => item.Count)
                .ThenBy(item => item.Name)
                .ToList();
        }

        /// <summary>
        /// Styles a mode button as highlighted or plain; UpdateButtons calls it for every mode so
        /// exactly one is highlighted.
        /// </summary>
        private static void SetSelected(Button button, bool selected)
        {
            button.Background = selected ? EvdefenPalette.Brush(EvdefenPalette.Surface) : Brushes.Transparent;
            button.Foreground = selected ? EvdefenBrand.PrimaryBrush : ClashPalette.Muted;
            button.BorderBrush = selected ? ClashPalette.Border : Brushes.Transparent;
            button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        }

        /// <summary>
        /// One row of the tests grid in summary mode.
        /// </summary>
        public sealed class TestSummaryItem
        {
            public TestSummaryItem(string name, int count)
            {
                Name = name;
                Count = count;
            }

            public string Name { get; }
            public int Count { get; }
        }

        /// <summary>
        /// One row of the department grid in summary mode, with per-status counts.
        /// </summary>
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
            /// Count is the sum of the four status counts and drives the sort order of the rows.
            /// </summary>
            public int Count => Active + Checked + Approved + Fixed;
        }

        /// <summary>
        /// One group for the chart and the grid. Name and Count come from grouping; RefreshView
        /// sets Percent, Color and the other properties afterwards.
        /// </summary>
        public sealed class AnalyticsItem
        {
            public AnalyticsItem(string name, int count)
            {
                Name = name;
                Count = count;
            }

            public string Name { get; }
            public int Count { get; }
            public double Percent { get; set; }
            /// <summary>
            /// Only set for chart tiles, so folded groups shown in the grid keep 0.
            /// </summary>
            public double LayoutWeight { get; set; }
            public bool IsOther { get; set; }
            public int OtherGroupCount { get; set; }
            public string? TileNameOverride { get; set; }
            public bool UseSectionSearch { get; set; }
            public bool UseCategoryPairSearch { get; set; }
            /// <summary>
            /// The folded tile shows how many groups it holds; otherwise a non-blank override wins
            /// over Name.
            /// </summary>
            public string TileName => IsOther ? $"Ещё {OtherGroupCount} групп" : !string.IsNullOrWhiteSpace(TileNameOverride) ? TileNameOverride! : Name;
            /// <summary>
            /// Section names are split on the pair arrow and each code is wrapped in underscores,
            /// so "A ↔ B" becomes "_A_ &amp; _B_" and a single section "A" becomes "_A_". Category
            /// pairs become "Doors &amp; Walls" without underscores, and the other modes search by
            /// the raw name.
            /// </summary>
            public string? SearchText => IsOther ? null
                : UseSectionSearch ? string.Join(" & ", Name.Split(new[] { " ↔ " }, System.StringSplitOptions.RemoveEmptyEntries).Select(code => $"_{code.Trim()}_"))
                : UseCategoryPairSearch ? string.Join(" & ", Name.Split(new[] { " ↔ " }, System.StringSplitOptions.RemoveEmptyEntries).Select(category => category.Trim()))
                : Name;
            /// <summary>
            /// Formatted with one decimal using the current culture's decimal separator.
            /// </summary>
            public string PercentText => Percent.ToString("0.0") + "%";
            public Brush Color { get; set; }
            public string Tooltip => IsOther
                ? $"Ещё {OtherGroupCount} групп — суммарно {Count} коллизий ({PercentText})"
                : $"{Name} — {Count} ({PercentText})";
        }

        private enum AnalyticsMode
        {
            Sections,
            Levels,
            Categories,
            CategoryPairs,
            Families,
            Pairs,
            Summary
        }

        /// <summary>
        /// Returns the type alone when the family is blank, the family alone when the type is blank
        /// or matches it ignoring case, and otherwise "family / type". When both are blank the
        /// result is blank and is dropped during grouping.
        /// </summary>
        private static string BuildFamilyName(ClashElement element)
        {
            var family = element.Family?.Trim();
            var type = element.Type?.Trim();
            if (string.IsNullOrWhiteSpace(family))
                return type;
            if (string.IsNullOrWhiteSpace(type) || string.Equals(family, type, System.StringComparison.OrdinalIgnoreCase))
                return family;
            return family + " / " + type;
        }

        private static string BuildElementKey(ClashElement element)
        {
            if (element == null)
                return null;

            // With a positive id the key is the model name plus the id; otherwise it joins model,
            // category, family and type.
            return element.ElementId > 0
                ? (element.ModelName ?? string.Empty) + "|" + element.ElementId.ToString()
                : string.Join("|", new[] { element.ModelName, element.Category, element.Family, element.Type });
        }

        /// <summary>
        /// Deduplicates only elements with a positive id, keyed by model and id ignoring case.
        /// Elements without an id are kept once per occurrence and placed after the deduplicated
        /// ones. Example: (M, 5)–(M, 7) and (m, 5)–(no id) give three elements.
        /// </summary>
        private static List<ClashElement> GetUniqueElements(IEnumerable<ClashItem> clashes)
        {
            var items = (clashes ?? Enumerable.Empty<ClashItem>())
                .SelectMany(clash => new[] { clash.Element1, clash.Element2 })
                .Where(element => element != null)
                .ToList();

            return items.Where(element => element.ElementId > 0)
                .GroupBy(BuildElementKey, System.StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Concat(items.Where(element => element.ElementId <= 0))
                .ToList();
        }

        private static string BuildSectionPair(ClashItem clash)
        {
            var first = ExtractSectionName(clash?.Element1?.ModelName)?.Trim();
            var second = ExtractSectionName(clash?.Element2?.ModelName)?.Trim();
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
                return null;

            // Orders the two sections ignoring case, so A–B and B–A clashes group together; a
            // clash within one section gives "A ↔ A". A missing side returns null and is dropped
            // during grouping.
            return System.StringComparer.OrdinalIgnoreCase.Compare(first, second) <= 0
                ? first + " ↔ " + second
                : second + " ↔ " + first;
        }

        private static string BuildCategoryPair(ClashItem clash)
        {
            var first = clash?.Element1?.Category?.Trim();
            var second = clash?.Element2?.Category?.Trim();
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
                return null;

            // Same ordering as section pairs, so a pair of categories is counted once whichever
            // element of the clash holds which category.
            return System.StringComparer.OrdinalIgnoreCase.Compare(first, second) <= 0
                ? first + " ↔ " + second
                : second + " ↔ " + first;
        }

        private static string ExtractSectionName(string modelName)
        {
            // Every section label on this page goes through this one resolver, so chart tiles,
            // pairs and search text stay consistent.
            return ClashSectionResolver.Resolve(modelName);
        }
    }
}
