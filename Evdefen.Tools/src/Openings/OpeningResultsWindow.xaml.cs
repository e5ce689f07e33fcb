/*
 * Shows the results of an opening check in a grid and passes the user's actions on to Revit
 * through an external event. The constructor wires each button either to Raise or to a drop-down
 * menu. Raise puts the selected rows and a request kind on the shared handler and then raises the
 * event. The handler gets the Dispatcher and UpdateRows as a callback for new rows. The full row
 * set lives in _allRows, and ApplyHostKindFilter derives the visible subset from it, hands that
 * subset to both the grid and the handler, and rebuilds the subtitle. When a history list is
 * given, two combo boxes pick the snapshots to compare, and saving a snapshot appends to that
 * history, which keeps at most five entries.
 */
using Autodesk.Revit.UI;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Evdefen.UI;
using System.Collections.Generic;

namespace Evdefen.Commands.Openings
{
    internal sealed partial class OpeningResultsWindow : Window
    {
        /// <summary>
        /// Persists the current snapshot; when null, the save button is collapsed.
        /// </summary>
        private readonly Action _save;
        private readonly OpeningExternalEventHandler _handler;
        private readonly ExternalEvent _externalEvent;
        private readonly OpeningCoordinationSettings _settings;
        /// <summary>
        /// Cube records of the current model; they fill the synthetic "current" history entry and
        /// the copies taken when a snapshot is saved.
        /// </summary>
        private readonly List<CubeRecord> _currentRecords;
        /// <summary>
        /// Null means the history row is hidden and AddCurrentToHistory does nothing.
        /// </summary>
        private readonly List<CubeSnapshotEntry> _history;
        private readonly string _note;
        /// <summary>
        /// Unfiltered rows from the latest load or comparison; the grid only ever shows a filtered
        /// subset of these.
        /// </summary>
        private IList<OpeningCheckRow> _allRows = new List<OpeningCheckRow>();

        public OpeningResultsWindow(string title, string note, IList<OpeningCheckRow> rows, OpeningCoordinationSettings settings, bool mainModel, Action save, IList<CubeSnapshotEntry> history = null, IList<CubeRecord> currentRecords = null)
        {
            InitializeComponent();
            _save = save;
            _settings = settings;
            // Sorting ascending by SavedAt puts the newest snapshot last, which the default "from"
            // selection and the removal at index 0 both rely on.
            _history = history?.OrderBy(x => x.SavedAt).ToList();
            _currentRecords = currentRecords?.ToList();
            _note = note;
            // The main-model window is capped at 1320 and at the work area minus 40, but never
            // goes below MinWidth; with a 1280-wide work area this gives min(1320, 1240) = 1240.
            if (mainModel)
                Width = Math.Max(MinWidth, Math.Min(1320, SystemParameters.WorkArea.Width - 40));
            Title = EvdefenProduct.Name + " — " + title;
            _frame.Heading = title;
            // Null rows become an empty list, so filtering and Summary never receive null.
            _allRows = rows?.ToList() ?? new List<OpeningCheckRow>();
            if (mainModel && settings.ShowTrackedParameters)
                ConfigureTrackedColumns();
            ApplyTrackedValues(_allRows);
            // Built before any button can call Raise; UpdateRows is the callback the handler uses
            // for new rows.
            _handler = new OpeningExternalEventHandler(settings, Dispatcher, UpdateRows);
            _externalEvent = ExternalEvent.Create(_handler);
            _grid.MouseDoubleClick += (s, e) => Raise(OpeningRevitRequest.Zoom);
            _refreshResults.Click += (s, e) => Raise(OpeningRevitRequest.RefreshResults);
            _select.Click += (s, e) => Raise(OpeningRevitRequest.Select);
            _zoom.Click += (s, e) => Raise(OpeningRevitRequest.Zoom);
            // Auto-link, create and section-box buttons only open their context menus; the menu
            // items raise the actual requests.
            _autoLink.Click += (s, e) => OpenDropDown(_autoLink);
            _linkSelected.Click += (s, e) => Raise(OpeningRevitRequest.LinkSelected);
            _linkView.Click += (s, e) => Raise(OpeningRevitRequest.LinkView);
            _linkDocument.Click += (s, e) => Raise(OpeningRevitRequest.LinkDocument);
            _manualLink.Click += (s, e) => Raise(OpeningRevitRequest.ManualLink);
            _create.Click += (s, e) => OpenDropDown(_create);
            _sectionBox.Click += (s, e) => OpenDropDown(_sectionBox);
            _sectionBoxRows.Click += (s, e) => Raise(OpeningRevitRequest.SectionBoxRows);
            _createSelected.Click += (s, e) => Raise(OpeningRevitRequest.CreateSelected);
            _createView.Click += (s, e) => Raise(OpeningRevitRequest.CreateView);
            _createDocument.Click += (s, e) => Raise(OpeningRevitRequest.CreateDocument);
            _export.Click += (s, e) => ExportDiagnostics(settings);
            // Outside the main model, the linking, creation and export buttons are collapsed.
            foreach (var button in new[] { _autoLink, _manualLink, _create, _export })
                button.Visibility = mainModel ? Visibility.Visible : Visibility.Collapsed;
            _refreshResults.Visibility = mainModel ? Visibility.Visible : Visibility.Collapsed;
            _saveSnapshot.Visibility = _save == null ? Visibility.Collapsed : Visibility.Visible;
            _saveSnapshot.Click += (s, e) =>
            {
                _save();
                // The new snapshot is also added to the in-memory history, so it can be picked for
                // comparison at once.
                AddCurrentToHistory();
                MessageBox.Show(this, "Снимок сохранён " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"), EvdefenProduct.Name);
            };
            _historyRow.Visibility = _history == null ? Visibility.Collapsed : Visibility.Visible;
            _scopeRow.Visibility = mainModel ? Visibility.Visible : Visibility.Collapsed;
            _hostKindFilter.SelectionChanged += (s, e) => ApplyHostKindFilter();
            // The approval checkbox and the scope combo are wired only for the main model, because
            // the scope row is collapsed otherwise.
            if (mainModel)
            {
                // The flag goes to the handler for later requests and is also applied to the local
                // filter right away.
                _onlyApproved.Checked += (s, e) => { _handler.OnlyApproved = true; ApplyHostKindFilter(); };
                _onlyApproved.Unchecked += (s, e) => { _handler.OnlyApproved = false; ApplyHostKindFilter(); };
                _resultScope.SelectionChanged += (s, e) =>
                {
                    var item = _resultScope.SelectedItem as ComboBoxItem;
                    // A Tag of "ActiveView" in any letter case selects ActiveView; any other tag,
                    // or no selection, selects WholeDocument.
                    _handler.ResultsScope = string.Equals(item?.Tag as string, "ActiveView", StringComparison.OrdinalIgnoreCase) ? OpeningCreationScope.ActiveView : OpeningCreationScope.WholeDocument;
                    Raise(OpeningRevitRequest.RefreshResults);
                };
            }
            // InitializeHistory sets its initial selections before it subscribes to
            // SelectionChanged, so setting it up does not trigger a comparison.
            if (_history != null)
                InitializeHistory();
            // Fills the grid, the handler rows and the subtitle for the first time.
            ApplyHostKindFilter();
            ConfigureTutorial(mainModel);
            Closed += (s, e) => _externalEvent.Dispose();
        }

        /// <summary>
        /// Builds the help tour: one set of steps for the main model and another for the cube-file
        /// snapshot mode, each step anchored to the control it describes.
        /// </summary>
        private void ConfigureTutorial(bool mainModel)
        {
            var steps = mainModel
                ? new List<GuidedTourStep>
                {
                    new GuidedTourStep("Область проверки", "«Основная модель» сопоставляет кубики из связанного файла с локальными отверстиями. Ограничьте список активным видом или всей моделью. Галочка «Только согласованные» оставляет кубики, у которых согласования АР, КР и ИОС равны 1; при создании отверстий действует то же правило. Справа можно выбрать стены или перекрытия.", _filters),
                    new GuidedTourStep("Состояние отверстий", "В таблице показаны кубики без отверстий и связанные отверстия. В настройках можно включить колонки отслеживаемых параметров: у отверстия показаны значения связанного по ID кубика, а без такой связи — прочерки.", _grid),
                    new GuidedTourStep("Обновление и навигация", "«Обновить» повторно собирает сведения. Строки можно выделять по одной или несколько, затем выделить локальные элементы в Revit либо приблизить их на виде. Кубики из связи выделить средствами Revit нельзя.", _refreshResults),
                    new GuidedTourStep("Обрезать 3D", "Обрезает 3D-вид секущим боксом по кубику или отверстию с запасом 500 мм; для элементов из связи учитываются её положение и поворот. Если в строке есть и кубик, и отверстие, в бокс попадают оба.", _sectionBox),
                    new GuidedTourStep("Заполнение ID", "Команда связывает совпадающие отверстия и кубики по уникальному ID. В выпадающем списке выберите работу с выбранными элементами, активным видом или всем документом.", _autoLink),
                    new GuidedTourStep("Ручная привязка", "Если автоматическое сопоставление не подходит, выберите отверстие и соответствующий кубик вручную.", _manualLink),
                    new GuidedTourStep("Создание отверстий", "Создаёт локальные отверстия в местах кубиков. Область обработки задаётся в выпадающем списке: выбранные элементы, активный вид или весь документ.", _create),
                    new GuidedTourStep("Отчёт", "Выгрузка формирует подробный CSV-отчёт по текущему списку кубиков и отверстий.", _export)
                }
                : new List<GuidedTourStep>
                {
                    new GuidedTourStep("Снимки файла кубиков", "«Файл кубиков» сравнивает снимки только текущей модели; копии разных файлов не смешиваются. Выберите начальный и конечный снимок. Для каждой модели хранятся пять последних версий.", _historyRow),
                    new GuidedTourStep("Фильтр расположения", "Оставьте в таблице кубики для стен и перекрытий вместе либо только нужный тип.", _hostKindFilter),
                    new GuidedTourStep("Изменения", "В таблице показано, какие кубики появились, исчезли или изменились между выбранными снимками.", _grid),
                    new GuidedTourStep("Навигация", "Выберите одну или несколько строк, чтобы выделить доступные локальные элементы или приблизить их на активном виде.", _actions),
                    new GuidedTourStep("Обрезать 3D", "Обрезает 3D-вид секущим боксом с запасом 500 мм: по выбранным строкам. Координаты связи (смещение и поворот экземпляра) учитываются. Если активен 3D-вид, обрезается он, иначе открывается личный вид «" + EvdefenProduct.Name + " — обрезка 3D».", _sectionBox),
                    new GuidedTourStep("Сохранение снимка", "Сохраните текущее состояние после проверки. При следующем открытии модели его можно будет использовать для сравнения.", _saveSnapshot)
                };
            _tour.Configure(this, _help, steps);
        }
        /// <summary>
        /// Groups rows by State and joins "State: count" pairs in order of first appearance; two
        /// rows in state A and one in B give "A: 2 · B: 1", and no rows give an empty string.
        /// </summary>
        private static string Summary(IList<OpeningCheckRow> rows)
        {
            return string.Join("   ·   ", rows.GroupBy(x => x.State).Select(x => x.Key + ": " + x.Count()));
        }
        /// <summary>
        /// Opens the button's context menu directly below it at the button's width; a null button
        /// or a missing menu does nothing.
        /// </summary>
        private static void OpenDropDown(Button button)
        {
            var menu = button?.ContextMenu;
            if (menu == null) return;
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.HorizontalOffset = 0;
            menu.Width = button.ActualWidth;
            menu.IsOpen = true;
        }
        private void Raise(OpeningRevitRequest request)
        {
            var selected = _grid.SelectedItems.OfType<OpeningCheckRow>().ToList();
            // Select, Zoom and SectionBoxRows need at least one selected row; without one they
            // return, and only SectionBoxRows tells the user why.
            if ((request == OpeningRevitRequest.Select || request == OpeningRevitRequest.Zoom || request == OpeningRevitRequest.SectionBoxRows) && selected.Count == 0)
            {
                if (request == OpeningRevitRequest.SectionBoxRows)
                    MessageBox.Show(this, "Выберите в таблице одну или несколько строк.", EvdefenProduct.Name);
                return;
            }
            // For this request the selected rows replace the filtered list that
            // ApplyHostKindFilter last stored on the handler; other request kinds may go out with
            // an empty selection.
            _handler.SetRows(selected);
            _handler.Request = request;
            _externalEvent.Raise();
        }
        /// <summary>
        /// Used both as the handler's callback and by snapshot comparison; it replaces every row,
        /// then recomputes tracked values and the filter.
        /// </summary>
        private void UpdateRows(IList<OpeningCheckRow> rows)
        {
            _allRows = rows?.ToList() ?? new List<OpeningCheckRow>();
            ApplyTrackedValues(_allRows);
            ApplyHostKindFilter();
        }
        private void ConfigureTrackedColumns()
        {
            // Column i binds to TrackedValues[i], which matches because ApplyTrackedValues builds
            // that list in the same TrackedParameters order.
            for (var i = 0; i < _settings.TrackedParameters.Count; i++)
            {
                var rule = _settings.TrackedParameters[i];
                _grid.Columns.Add(new DataGridTextColumn
                {
                    Header = rule.Name,
                    Binding = new System.Windows.Data.Binding("TrackedValues[" + i + "]"),
                    Width = new DataGridLength(160)
                });
            }
        }
        private void ApplyTrackedValues(System.Collections.Generic.IEnumerable<OpeningCheckRow> rows)
        {
            // When tracked parameters are off, TrackedValues is left as it is.
            if (!_settings.ShowTrackedParameters) return;
            foreach (var row in rows)
            {
                // Each row takes its tracked values from the cube that TrackedCubeForRow finds for
                // it, one value per rule.
                var cube = OpeningCoordinationService.TrackedCubeForRow(row);
                row.TrackedValues = _settings.TrackedParameters.Select(rule => OpeningCoordinationService.TrackedValue(cube, rule)).ToList();
            }
        }
        private void ApplyHostKindFilter()
        {
            // With no selection or no Tag, the filter falls back to "All".
            var kind = (_hostKindFilter?.SelectedItem as ComboBoxItem)?.Tag as string ?? "All";
            var rows = _allRows
                .Where(x => string.Equals(kind, "All", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.HostKind, kind, StringComparison.OrdinalIgnoreCase))
                .Where(x => !_onlyApproved.IsChecked.GetValueOrDefault()
                    || OpeningCoordinationService.IsFullyApproved(OpeningCoordinationService.TrackedCubeForRow(x)))
                .ToList();
            _grid.ItemsSource = rows;
            // The handler receives the visible rows, so later requests work on what the user sees.
            _handler.SetRows(rows);
            _frame.Subtitle = _note + "\n" + Summary(rows);
        }
        private void InitializeHistory()
        {
            // SavedAt is set to DateTime.MaxValue so the current state orders after every saved
            // snapshot.
            var current = new CubeSnapshotEntry
            {
                IsCurrent = true,
                SavedAt = DateTime.MaxValue,
                Records = _currentRecords ?? new List<CubeRecord>()
            };
            var entries = new List<CubeSnapshotEntry>(_history);
            entries.Add(current);
            _fromSnapshot.ItemsSource = entries;
            _toSnapshot.ItemsSource = entries;
            // By default this compares the newest saved snapshot with the current state; with no
            // saved snapshots, both sides are the current entry.
            _fromSnapshot.SelectedItem = _history.LastOrDefault() ?? current;
            _toSnapshot.SelectedItem = current;
            _fromSnapshot.SelectionChanged += HistorySelectionChanged;
            _toSnapshot.SelectionChanged += HistorySelectionChanged;
        }
        private void HistorySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var from = _fromSnapshot?.SelectedItem as CubeSnapshotEntry;
            var to = _toSnapshot?.SelectedItem as CubeSnapshotEntry;
            // Does nothing until both combo boxes have a snapshot selected.
            if (from == null || to == null) return;
            // The "to" records are passed first and the "from" records second.
            UpdateRows(OpeningCoordinationService.CompareSnapshot(to.Records, from.Records, _settings));
        }
        private void AddCurrentToHistory()
        {
            if (_history == null || _currentRecords == null) return;
            // Stores a copy of the records, so the snapshot keeps its contents if the current list
            // changes later.
            _history.Add(new CubeSnapshotEntry { SavedAt = DateTime.Now, Records = _currentRecords.ToList() });
            // Keeps only the five newest; with five saved plus the new one, index 0, the oldest,
            // is dropped.
            while (_history.Count > 5)
                _history.RemoveAt(0);
            var current = new CubeSnapshotEntry { IsCurrent = true, SavedAt = DateTime.MaxValue, Records = _currentRecords };
            var entries = new List<CubeSnapshotEntry>(_history);
            entries.Add(current);
            // Both combo boxes get a fresh list, then the selection moves to the snapshot just
            // saved against the current state.
            _fromSnapshot.ItemsSource = entries;
            _toSnapshot.ItemsSource = entries;
            _fromSnapshot.SelectedItem = _history.Last();
            _toSnapshot.SelectedItem = current;
        }
        private void ExportDiagnostics(OpeningCoordinationSettings settings)
        {
            var dialog = new SaveFileDialog { Filter = "CSV для Excel (*.csv)|*.csv", FileName = "Evdefen_Диагностика_отверстий_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv" };
            if (dialog.ShowDialog(this) != true) return;
            // Exports only the rows shown in the grid after filtering, not all of _allRows; a
            // cancelled dialog writes nothing.
            OpeningDiagnosticsExporter.Save(dialog.FileName, _grid.ItemsSource.OfType<OpeningCheckRow>(), settings);
            MessageBox.Show(this, "Подробный отчёт сохранён.", EvdefenProduct.Name);
        }
    }
}
