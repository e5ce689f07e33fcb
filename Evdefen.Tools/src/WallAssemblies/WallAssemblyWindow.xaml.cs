/*
 * A WPF window that lists the wall assemblies found on the active Revit view, rolls them up by
 * type signature, and lets the user select their walls in Revit or split cores by length. Every
 * model access goes through one WallAssemblyHandler paired with an ExternalEvent: the window
 * records a refresh, selection or split request on the handler and then raises the event. The
 * public ShowResult, ShowSplitReport and ShowError methods display what comes back. _result holds
 * the last scan and gates the grid-driven actions until a refresh completes, while
 * _selectingFromTypes keeps the two grids' selection handlers from re-triggering each other.
 * WallCoreSplitReport collects the counts and messages from a split and formats them for a message
 * box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.WallAssemblies
{
    internal sealed partial class WallAssemblyWindow : Window
    {
        /// <summary>
        /// Static, so the last entered parameter name is shared by every window instance for the
        /// life of the process; an empty value means no parameter is written.
        /// </summary>
        private static string _splitParameter = "";

        private readonly WallAssemblyHandler _handler;
        /// <summary>
        /// Raise only queues the handler, so each request must already be stored on _handler before
        /// Raise is called.
        /// </summary>
        private readonly ExternalEvent _externalEvent;
        /// <summary>
        /// Null until ShowResult runs and cleared again by RefreshGroups; the grid and split
        /// handlers return early while it is null.
        /// </summary>
        private WallAssemblyResult _result;
        private List<WallAssemblyTypeRow> _types = new List<WallAssemblyTypeRow>();
        /// <summary>
        /// Set while one grid's selection is changed from code, so the other grid's handler ignores
        /// the events that change causes.
        /// </summary>
        private bool _selectingFromTypes;

        public WallAssemblyWindow()
        {
            InitializeComponent();
            // The handler is given this window so it can report back to it.
            _handler = new WallAssemblyHandler(this);
            _externalEvent = ExternalEvent.Create(_handler);
            RefreshButton.Click += delegate { RefreshGroups(); };
            SplitButton.Click += delegate { RequestSplit(); };
            SplitParameterBox.Text = _splitParameter;
            GroupsGrid.SelectionChanged += OnGroupSelectionChanged;
            TypesGrid.SelectionChanged += OnTypeSelectionChanged;
            ShowSinglesBox.Checked += delegate { RefreshVisibleGroups(); };
            ShowSinglesBox.Unchecked += delegate { RefreshVisibleGroups(); };
            Closed += delegate { _externalEvent.Dispose(); };
        }

        public void RefreshGroups()
        {
            // Grids and result are cleared first so stale rows cannot be selected or split while
            // the refresh is pending.
            GroupsGrid.ItemsSource = null;
            TypesGrid.ItemsSource = null;
            _result = null;
            SummaryText.Text = "Поиск стен на активном виде…";
            StatusText.Text = "Читаем геометрию стен. Модель не изменяется.";
            _handler.RequestRefresh();
            _externalEvent.Raise();
        }

        public void ShowResult(WallAssemblyResult result)
        {
            _result = result;
            // Groups are collapsed by TypeSignature, taking Description and core thickness from
            // the first group of each. For example, three groups with signature A (one shared) and
            // two with B give A: Count 3, SharedCount 1 and then B: Count 2; ties in Count are
            // ordered by Description.
            _types = result.Groups
                .GroupBy(x => x.TypeSignature)
                .Select(group => new WallAssemblyTypeRow
                {
                    Signature = group.Key,
                    Description = group.First().TypeDescription,
                    Count = group.Count(),
                    SharedCount = group.Count(x => x.HasSharedLayer),
                    CoreThicknessMm = group.First().CoreThicknessMm
                })
                .OrderByDescending(x => x.Count)
                .ThenBy(x => x.Description)
                .ToList();
            TypesGrid.ItemsSource = _types;
            // Runs after _types is set, because the summary it writes includes _types.Count.
            RefreshVisibleGroups();
            // A missing core type is reported first, then the absence of groups; otherwise the
            // general hint is shown, plus the unsupported-wall count when it is above zero.
            StatusText.Text = result.CoreTypeCount == 0
                ? "Не найдены типы стен с параметром «Группа модели» = «Кладка» или «Монолит». Все стены показаны отдельно."
                : result.Groups.Count == 0
                    ? "Слоистые совпадения не найдены. Отдельные стены показаны слева."
                    : "Разные составы по длине и высоте показаны отдельно; при выборе выделяются целые элементы стен. Жёлтые строки используют общий слой между основами." +
                      (result.UnsupportedCount > 0 ? " Криволинейных или коротких стен: " + result.UnsupportedCount + "." : "");
        }

        private void RefreshVisibleGroups()
        {
            if (_result == null)
            {
                return;
            }

            // IsChecked is a nullable bool, so comparing with true treats null as unchecked;
            // singles are appended after the groups.
            var rows = _result.Groups.Concat(ShowSinglesBox.IsChecked == true ? _result.Singles : Enumerable.Empty<WallAssemblyRow>()).ToList();
            GroupsGrid.ItemsSource = rows;
            SummaryText.Text = _result.ViewName + " · стен: " + _result.WallCount + " · пирогов: " + _result.Groups.Count +
                               " · отдельных: " + _result.Singles.Count + " · типов: " + _types.Count + " · основ: " + _result.CoreWallCount;
        }

        private void RequestSplit()
        {
            if (_result == null)
            {
                return;
            }
            // Only rows with a positive CoreId name a core, and Distinct collapses rows that share
            // the same core.
            var selected = GroupsGrid.SelectedItems.OfType<WallAssemblyRow>().Where(x => x.CoreId > 0).Select(x => x.CoreId).Distinct().ToList();
            // An empty grid selection means every split plan in the result is used.
            var plans = _result.SplitPlans.Values.Where(p => selected.Count == 0 || selected.Contains(p.CoreId)).ToList();
            // Saved before any check, so the name is remembered even if the user cancels or
            // nothing is split.
            _splitParameter = (SplitParameterBox.Text ?? "").Trim();
            bool writeParameter = _splitParameter.Length > 0;
            // Only plans with more than one part cut a core; one-part plans can still receive the
            // parameter.
            var actionable = plans.Where(p => p.Parts > 1).ToList();
            if (actionable.Count == 0 && !writeParameter)
            {
                StatusText.Text = (selected.Count == 0 ? "На виде" : "У выбранных групп") + " нет основ, у которых по длине меняются стены-слои.";
                return;
            }

            // The scope counts all chosen plans, while the message counts only actionable ones.
            // For example, actionable plans of 3 and 2 parts read as 2 cores into 5 parts.
            string scope = selected.Count == 0 ? "всех основ на активном виде" : "выбранных основ (" + plans.Count + ")";
            string text = "Разделить " + actionable.Count + " основ на " + actionable.Sum(p => p.Parts) + " частей — для " + scope + ".\n" +
                          "Основа делится по длине везде, где начинается или заканчивается любая стена-слой (утеплитель, фасад, отделка), как командой «Разделить элемент»." +
                          (writeParameter ? "\nВ параметр «" + _splitParameter + "» каждой части записывается пирог, занимающий большую её площадь." : "") +
                          "\n\nДвери и окна в частях, кроме исходной стены, получают новые id: их марки и марки-теги нужно проверить. Границы внутри проёмов пропускаются. Закреплённые стены, стены в группах, с изменённым профилем и составные не изменяются." +
                          "\nОтменить можно через Ctrl+Z. Продолжить?";
            if (MessageBox.Show(this, text, EvdefenProduct.Name + " — разделить основы", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            StatusText.Text = "Разделяю основы…";
            // Every chosen plan is passed, not only the actionable ones, together with the
            // possibly empty parameter name.
            _handler.RequestSplit(plans.Select(p => p.CoreId), _splitParameter);
            _externalEvent.Raise();
        }

        public void ShowSplitReport(WallCoreSplitReport report)
        {
            // Parts total is split cores plus created parts: each split core stays as one part.
            // For example, 2 split cores and 3 created parts report 5.
            StatusText.Text = "Разделено основ: " + report.SplitCores + ", частей: " + (report.SplitCores + report.CreatedParts) +
                              (report.Skipped.Count > 0 ? ", пропущено: " + report.Skipped.Count : "") + ". Список обновлён.";
            // The icon turns to a warning whenever any core was skipped.
            MessageBox.Show(this, report.Text(), EvdefenProduct.Name + " — разделить основы", MessageBoxButton.OK,
                report.Skipped.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        public void ShowError(string error)
        {
            SummaryText.Text = "Не удалось обновить список";
            StatusText.Text = error;
        }

        private void OnGroupSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            // Ignores the events caused while OnTypeSelectionChanged fills this grid.
            if (_selectingFromTypes)
            {
                return;
            }
            var rows = GroupsGrid.SelectedItems.OfType<WallAssemblyRow>().ToList();
            // An empty selection leaves the Revit selection as it is.
            if (rows.Count == 0)
            {
                return;
            }
            _selectingFromTypes = true;
            // Clearing the types grid raises its own SelectionChanged, which the flag suppresses.
            try { TypesGrid.SelectedItems.Clear(); }
            finally { _selectingFromTypes = false; }
            // Rows can share walls, so ids are de-duplicated by IntegerValue, keeping the first
            // ElementId of each.
            var ids = rows.SelectMany(x => x.Ids).GroupBy(x => x.IntegerValue).Select(x => x.First()).ToList();
            _handler.RequestSelection(ids);
            _externalEvent.Raise();
        }

        private void OnTypeSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (_result == null || _selectingFromTypes)
            {
                return;
            }
            var signatures = new HashSet<string>(TypesGrid.SelectedItems.OfType<WallAssemblyTypeRow>().Select(x => x.Signature));
            if (signatures.Count == 0)
            {
                return;
            }
            // Only layered groups are matched; singles are never selected from the types grid.
            var rows = _result.Groups.Where(x => signatures.Contains(x.TypeSignature)).ToList();
            _selectingFromTypes = true;
            // With the flag set, each Add below is ignored by OnGroupSelectionChanged, so Revit
            // gets one combined selection request instead of one per row.
            try
            {
                GroupsGrid.SelectedItems.Clear();
                foreach (WallAssemblyRow row in rows)
                {
                    GroupsGrid.SelectedItems.Add(row);
                }
                if (rows.Count > 0)
                {
                    GroupsGrid.ScrollIntoView(rows[0]);
                }
            }
            finally { _selectingFromTypes = false; }
            // Same de-duplication as in OnGroupSelectionChanged.
            var ids = rows.SelectMany(x => x.Ids).GroupBy(x => x.IntegerValue).Select(x => x.First()).ToList();
            _handler.RequestSelection(ids);
            _externalEvent.Raise();
            StatusText.Text = "Выбрано типов: " + signatures.Count + ", групп: " + rows.Count + ". Их стены выделены в Revit.";
        }
    }

    /// <summary>
    /// Counts and messages gathered during a split; SplitCores counts the original walls, and
    /// CreatedParts counts only the new pieces.
    /// </summary>
    internal sealed class WallCoreSplitReport
    {
        public int SplitCores { get; set; }
        public int CreatedParts { get; set; }
        public int RecreatedInserts { get; set; }
        public int ParametersWritten { get; set; }
        public List<string> Skipped { get; } = new List<string>();
        public List<string> Notes { get; } = new List<string>();

        /// <summary>
        /// Sections are joined with blank lines, and sections whose count is zero are left out.
        /// Skipped and Notes show at most 30 bullets each, so 45 skipped entries give 30 bullets
        /// followed by an ellipsis line.
        /// </summary>
        public string Text()
        {
            var lines = new List<string>
            {
                "Разделено основ: " + SplitCores + ", получено частей: " + (SplitCores + CreatedParts) + "."
            };
            if (ParametersWritten > 0)
            {
                lines.Add("Состав записан в параметр у стен: " + ParametersWritten + ".");
            }
            if (RecreatedInserts > 0)
            {
                lines.Add("Пересоздано вставок (двери, окна, проёмы) в новых частях: " + RecreatedInserts + ". Проверьте их марки и марки-теги.");
            }
            if (Skipped.Count > 0)
            {
                lines.Add("Пропущено:\n• " + string.Join("\n• ", Skipped.Take(30)) + (Skipped.Count > 30 ? "\n…" : ""));
            }
            if (Notes.Count > 0)
            {
                lines.Add("Замечания:\n• " + string.Join("\n• ", Notes.Take(30)) + (Notes.Count > 30 ? "\n…" : ""));
            }
            return string.Join("\n\n", lines);
        }
    }
}
