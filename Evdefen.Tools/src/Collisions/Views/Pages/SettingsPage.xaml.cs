/*
 * Backs a settings page that shows the current day's log with error blocks highlighted, counts
 * data problems across all clash items from a callback, edits keyboard shortcuts, and manages a
 * list of project sources that can be exported to or imported from XML. For the selected source it
 * can download dated ZIP archives from a public folder or merge XML correction files into local
 * reports, and it can check every project that has both a link and a local folder for new or
 * changed archives. These three long-running actions share one CancellationTokenSource and one
 * status panel. Each starts with SetArchiveOperation(true, …) and BeginOperation, and ends in a
 * finally block with EndOperation, which hides the panel only if no newer operation has replaced
 * it. Dispose stops the phrase timer and cancels whatever operation is running.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using Forms = System.Windows.Forms;

namespace Evdefen.Commands.Collisions.Views.Pages
{
    public partial class SettingsPage : System.Windows.Controls.UserControl,
        IDisposable
    {
        /// <summary>
        /// Shared settings object, also used as the DataContext, so edits made through bindings
        /// land here and Save persists them.
        /// </summary>
        private readonly EvdefenSettings _settings;
        /// <summary>
        /// Supplies the current clash tests for diagnostics; a null callback is treated as an empty
        /// set, so every count is zero.
        /// </summary>
        private readonly Func<IEnumerable<ClashTest>> _testsProvider;
        /// <summary>
        /// Rotates the loading phrases every 1.7 seconds; it runs only while an active operation
        /// asked for phrases.
        /// </summary>
        private readonly DispatcherTimer _archivePhraseTimer;
        /// <summary>
        /// Progress suffix (archive name and counter) appended to each rotated phrase, so a phrase
        /// change does not hide progress; each SetArchiveOperation call clears it.
        /// </summary>
        private string _archiveOperationDetail;
        /// <summary>
        /// True only while an active operation requested phrases; the tick handler checks it, so a
        /// tick queued just before Stop changes nothing.
        /// </summary>
        private bool _useArchiveLoadingPhrases;
        /// <summary>
        /// Token source of the running operation; BeginOperation replaces it, and EndOperation
        /// clears it only when it is still the same instance.
        /// </summary>
        private CancellationTokenSource _operationCancellation;
        /// <summary>
        /// Set by Dispose; EndOperation reads it so a handler finishing after disposal leaves the
        /// status panel alone.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Key names offered for shortcuts; every default written by OnResetShortcutsClick is one
        /// of these.
        /// </summary>
        public string[] ShortcutChoices { get; } = { "Left", "Right", "Up", "Down", "1", "2", "3", "4", "I", "C", "G", "F", "Escape" };
        /// <summary>
        /// Picks the next phrase at random, so the same phrase can appear on consecutive ticks.
        /// </summary>
        private readonly Random _archivePhraseRandom = new Random();
        /// <summary>
        /// Phrases shown in rotation during downloads; the tick handler also copes with an empty
        /// array.
        /// </summary>
        private readonly string[] _archiveLoadingPhrases = {
            "Спускаем свежие коллизии с облаков…",
            "Подгоняем виртуальный кран за архивами…",
            "Проверяем, все ли отчёты надели каски…",
            "Распаковываем строительные секреты…",
            "Следим, чтобы кириллица снова не убежала…",
            "Переносим конфликты поближе к Revit…",
            "Яндекс.Диск передаёт смену…",
            "Раскладываем архивы по этажам и датам…"
        };

        /// <summary>
        /// Binds the page to the settings and fills the log and diagnostics once; the timer's Tick
        /// handler is attached here and detached again in Dispose.
        /// </summary>
        public SettingsPage(
            EvdefenSettings settings,
            Func<IEnumerable<ClashTest>> testsProvider)
        {
            InitializeComponent();
            _settings = settings;
            _testsProvider = testsProvider;
            _archivePhraseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1700) };
            _archivePhraseTimer.Tick += OnArchivePhraseTick;
            // XAML bindings resolve directly against the settings object, so settings property
            // names are the binding paths.
            DataContext = settings;
            // Both refresh methods return early if their named control is absent, so calling them
            // right after InitializeComponent is harmless.
            RefreshLog();
            RefreshDiagnostics();
        }

        /// <summary>
        /// Raised with a diagnostic row key such as "missing-image" when the user asks to see the
        /// affected items; the subscriber decides what to show.
        /// </summary>
        public event Action<string> DiagnosticRequested;
        /// <summary>
        /// Raised only after a merge finished without cancellation, so subscribers can reload the
        /// changed reports.
        /// </summary>
        public event Action CorrectionsImported;

        private void OnRefreshLogClick(object sender,
            RoutedEventArgs e) => RefreshLog();

        /// <summary>
        /// Rebuilds the whole log view on each call: it reads the current log, keeps at most its
        /// last 1500 lines and colours each line by whether it lies inside an error block.
        /// </summary>
        private void RefreshLog()
        {
            if (LogRichTextBox == null)
            {
                return;
            }
            FlowDocument document = new FlowDocument
            {
                PagePadding = new Thickness(0),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11
            };
            // CRLF is turned into LF so splitting on '\n' leaves no stray '\r' at line ends; text
            // ending in a newline yields an empty last line, which is counted and shown.
            string text = EvdefenLogger.ReadCurrentLog().Replace("\r\n", "\n");
            string[] lines = text.Split('\n');
            const int maxDisplayedLines = 1500;
            if (lines.Length > maxDisplayedLines)
            {
                document.Blocks.Add(new Paragraph(new Run(
                    "Показаны последние " + maxDisplayedLines +
                    " строк из " + lines.Length + "."))
                {
                    Margin = new Thickness(0, 0, 0, 5),
                    Foreground = ClashPalette.Muted
                });
                lines = lines
                    .Skip(lines.Length - maxDisplayedLines)
                    .ToArray();
            }
            // The error state is sticky: after a line containing [ERROR], every following line
            // stays highlighted, including untagged stack-trace lines and lines with other tags,
            // until a line containing [INFO] appears. Tags are matched case-insensitively anywhere
            // in the line. The state starts false at the first displayed line, so an error block
            // cut by the 1500-line window shows unhighlighted until its next [ERROR].
            bool errorContext = false;
            foreach (string line in lines)
            {
                if (line.IndexOf("[ERROR]",
                    StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    errorContext = true;
                }
                else if (line.IndexOf("[INFO]",
                    StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    errorContext = false;
                }
                // One zero-margin paragraph per line makes the lines stack like plain text while
                // each line can get its own colours.
                Paragraph paragraph = new Paragraph(new Run(line))
                {
                    Margin = new Thickness(0),
                    Foreground = errorContext
                        ? ClashPalette.ActiveForeground
                        : ClashPalette.Text,
                    Background = errorContext
                        ? ClashPalette.ActiveBackground
                        : System.Windows.Media.Brushes.Transparent
                };
                document.Blocks.Add(paragraph);
            }
            // Assigning a new document replaces the old content instead of appending to it.
            LogRichTextBox.Document = document;
        }

        private void OnClearLogClick(object sender,
            RoutedEventArgs e)
        {
            // The log is cleared only on an explicit Yes; No or closing the box leaves it
            // untouched.
            if (MessageBox.Show(
                "Очистить журнал за текущий день?",
                "Журнал " + EvdefenProduct.Name,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) !=
                MessageBoxResult.Yes)
            {
                return;
            }
            EvdefenLogger.ClearCurrentLog();
            // Shows the emptied log right away.
            RefreshLog();
        }

        private void OnRefreshDiagnosticsClick(object sender,
            RoutedEventArgs e) => RefreshDiagnostics();

        /// <summary>
        /// Flattens every item of every group of every test and fills four rows, each with the
        /// number of items that show one kind of problem; one item can be counted in several rows.
        /// </summary>
        private void RefreshDiagnostics()
        {
            if (DiagnosticsGrid == null)
            {
                return;
            }
            List<ClashItem> items = (_testsProvider?.Invoke() ??
                Enumerable.Empty<ClashTest>())
                .SelectMany(test => test.Groups)
                .SelectMany(group => group.Items)
                .ToList();
            // Each row's key is the value the Show button later passes to DiagnosticRequested.
            DiagnosticsGrid.ItemsSource = new[]
            {
                new DiagnosticItem(
                    "empty-id",
                    "Пустые ID",
                    items.Count(item =>
                        item.Element1 == null ||
                        item.Element1.ElementId <= 0 ||
                        item.Element2 == null ||
                        item.Element2.ElementId <= 0),
                    "У одного из элементов отсутствует корректный ID."),
                new DiagnosticItem(
                    "missing-image",
                    "Нет изображения",
                    items.Count(item =>
                        string.IsNullOrWhiteSpace(item.ImagePath) ||
                        !System.IO.File.Exists(item.ImagePath)),
                    "Файл изображения отсутствует или недоступен."),
                new DiagnosticItem(
                    "unknown-model",
                    "Неизвестная модель",
                    items.Count(item =>
                        string.IsNullOrWhiteSpace(
                            item.Element1?.ModelName) ||
                        string.IsNullOrWhiteSpace(
                            item.Element2?.ModelName)),
                    "У одного из элементов не указана модель."),
                new DiagnosticItem(
                    "invalid-date",
                    "Некорректная дата",
                    items.Count(item => !item.DetectedAt.HasValue),
                    "Дата обнаружения отсутствует или не распознана.")
            };
        }

        /// <summary>
        /// Expects a non-blank key in the button's Tag; a click from any other sender, or with any
        /// other Tag, is ignored.
        /// </summary>
        private void OnShowDiagnosticClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) ||
                !(button.Tag is string key) ||
                string.IsNullOrWhiteSpace(key))
            {
                return;
            }
            DiagnosticRequested?.Invoke(key);
        }

        /// <summary>
        /// Order matters: pending edits are pushed into the settings first, so both the conflict
        /// check and Save see what the user typed. On a conflict nothing is saved and the warning
        /// names the actions involved. Any exception from commit, check or Save is shown instead of
        /// propagating.
        /// </summary>
        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            try
            {
                CommitPendingSettingsEdits();
                string conflict = FindShortcutConflict();
                if (conflict != null)
                {
                    MessageBox.Show(
                        conflict,
                        "Конфликт горячих клавиш",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                _settings.Save();
                EvdefenLogger.Info("Настройки сохранены: " +
                    _settings.FilePath);
                // Sent only after a successful Save, so listeners reload sources from the saved
                // state.
                _settings.NotifySourcesChanged();
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    exception.Message,
                    "Ошибка сохранения настроек",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Commits the grid cell, then the row, because a row commit needs its cell edit finished
        /// first. It then pushes control values into their bindings, since TextBox text updates its
        /// source only on focus loss by default, and finally clears keyboard focus.
        /// </summary>
        private void CommitPendingSettingsEdits()
        {
            ProjectsGrid?.CommitEdit(
                DataGridEditingUnit.Cell,
                true);
            ProjectsGrid?.CommitEdit(
                DataGridEditingUnit.Row,
                true);
            UpdateBindingSources(this);
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// Walks the visual tree depth-first and calls UpdateSource on the value properties of text
        /// boxes, combo boxes, sliders and check boxes; ?. skips unbound properties. It also
        /// descends into matched controls, so a text box inside a combo box template is reached as
        /// well. Controls not yet in the visual tree are not reached.
        /// </summary>
        private static void UpdateBindingSources(
            DependencyObject parent)
        {
            if (parent == null)
            {
                return;
            }
            if (parent is TextBox textBox)
            {
                textBox.GetBindingExpression(
                    TextBox.TextProperty)?.UpdateSource();
            }
            else if (parent is ComboBox comboBox)
            {
                // All three combo box properties are pushed because any of them may carry the
                // binding; unbound ones return no expression and are skipped.
                comboBox.GetBindingExpression(
                    ComboBox.TextProperty)?.UpdateSource();
                comboBox.GetBindingExpression(
                    Selector.SelectedValueProperty)?.UpdateSource();
                comboBox.GetBindingExpression(
                    Selector.SelectedItemProperty)?.UpdateSource();
            }
            else if (parent is Slider slider)
            {
                slider.GetBindingExpression(
                    RangeBase.ValueProperty)?.UpdateSource();
            }
            else if (parent is CheckBox checkBox)
            {
                checkBox.GetBindingExpression(
                    ToggleButton.IsCheckedProperty)?.UpdateSource();
            }
            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                UpdateBindingSources(
                    VisualTreeHelper.GetChild(parent, i));
            }
        }

        /// <summary>
        /// Blank shortcuts are filtered out first, so any number of unassigned actions never
        /// conflict with each other.
        /// </summary>
        private string FindShortcutConflict()
        {
            var bindings =
                new[]
                {
                    Tuple.Create("Предыдущая группа",
                        _settings.PreviousGroupShortcut),
                    Tuple.Create("Следующая группа",
                        _settings.NextGroupShortcut),
                    Tuple.Create("Активно",
                        _settings.ActiveStatusShortcut),
                    Tuple.Create("Проанализировано",
                        _settings.CheckedStatusShortcut),
                    Tuple.Create("Подтверждено",
                        _settings.ApprovedStatusShortcut),
                    Tuple.Create("Исправлено",
                        _settings.FixedStatusShortcut),
                    Tuple.Create("Изолировать",
                        _settings.IsolateShortcut),
                    Tuple.Create("3D-обрезка",
                        _settings.CropShortcut),
                    Tuple.Create("3D-обрезка группы",
                        _settings.CropGroupShortcut)
                }.Where(item => !string.IsNullOrWhiteSpace(item.Item2));
            // Values are trimmed and compared without case, so " i" and "I" clash. Only the first
            // duplicate group is reported. Example: Isolate = "I" and Crop = "i" give the key "I"
            // and the message listing both action names.
            var duplicate = bindings
                .GroupBy(item => item.Item2.Trim(),
                    StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1);
            return duplicate == null
                ? null
                : "Комбинация «" + duplicate.Key +
                    "» назначена действиям: " +
                    string.Join(", ",
                        duplicate.Select(item => item.Item1)) + ".";
        }

        /// <summary>
        /// Writes the default keys straight into the settings without saving them. Setting
        /// DataContext to null and back forces every binding on the page to re-read the settings,
        /// so the controls show the new values whether or not the properties notify. Save must
        /// still be pressed to keep the defaults.
        /// </summary>
        private void OnResetShortcutsClick(object sender,
            RoutedEventArgs e)
        {
            _settings.PreviousGroupShortcut = "Left";
            _settings.NextGroupShortcut = "Right";
            _settings.ActiveStatusShortcut = "1";
            _settings.CheckedStatusShortcut = "2";
            _settings.ApprovedStatusShortcut = "3";
            _settings.FixedStatusShortcut = "4";
            _settings.IsolateShortcut = "I";
            _settings.CropShortcut = "C";
            _settings.CropGroupShortcut = "G";
            DataContext = null;
            DataContext = _settings;
        }

        /// <summary>
        /// Adds a placeholder project, then selects and scrolls to it so it can be edited at once;
        /// the list is persisted only by a later Save.
        /// </summary>
        private void OnAddProjectClick(object sender,
            RoutedEventArgs e)
        {
            ProjectSourceSetting project =
                new ProjectSourceSetting
                {
                    Name = "Новый проект",
                    RootPath = "",
                    PublicArchiveUrl = ""
                };
            _settings.ProjectSources.Add(project);
            ProjectsGrid.SelectedItem = project;
            ProjectsGrid.ScrollIntoView(project);
        }

        private void OnRemoveProjectClick(object sender,
            RoutedEventArgs e)
        {
            // With nothing selected the click does nothing; removal is persisted only by a later
            // Save.
            if (!(ProjectsGrid.SelectedItem is
                ProjectSourceSetting project))
            {
                return;
            }
            _settings.ProjectSources.Remove(project);
        }

        private void OnChooseProjectFolderClick(object sender,
            RoutedEventArgs e)
        {
            if (!(ProjectsGrid.SelectedItem is
                ProjectSourceSetting project))
            {
                MessageBox.Show("Сначала выберите проект.");
                return;
            }
            // The dialog opens at the project's current root; a null root becomes an empty path.
            using (Forms.FolderBrowserDialog dialog =
                new Forms.FolderBrowserDialog
                {
                    Description =
                        "Выберите корневую папку версий проекта",
                    ShowNewFolderButton = true,
                    SelectedPath = project.RootPath ?? ""
                })
            {
                // Cancelling leaves the root path as it was.
                if (dialog.ShowDialog() !=
                    Forms.DialogResult.OK)
                {
                    return;
                }
                project.RootPath = dialog.SelectedPath;
                // Redraws the grid rows so the new path appears in the selected row.
                ProjectsGrid.Items.Refresh();
            }
        }

        private void OnSaveSourcesClick(object sender,
            RoutedEventArgs e)
        {
            try
            {
                // The parameterless CommitEdit commits the current edit before Save reads the
                // project list.
                ProjectsGrid.CommitEdit();
                _settings.Save();
                _settings.NotifySourcesChanged();
                MessageBox.Show(
                    "Источники отчётов сохранены.");
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    exception.Message,
                    "Ошибка сохранения источников",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks the selection, link and local root, then lists the archives in the public folder
        /// and downloads and extracts only those IsCurrentArchive reports as not current.
        /// Afterwards it recomputes LastKnownVersion from the local folders and saves the settings.
        /// Cancellation ends the handler silently, and every path ends with EndOperation.
        /// </summary>
        private async void OnDownloadArchivesClick(
            object sender,
            RoutedEventArgs e)
        {
            ProjectsGrid.CommitEdit(
                DataGridEditingUnit.Cell,
                true);
            ProjectsGrid.CommitEdit(
                DataGridEditingUnit.Row,
                true);
            if (!(ProjectsGrid.SelectedItem is
                ProjectSourceSetting project))
            {
                MessageBox.Show("Сначала выберите проект.");
                return;
            }
            if (string.IsNullOrWhiteSpace(
                project.PublicArchiveUrl))
            {
                MessageBox.Show(
                    "У выбранного проекта не указана публичная ссылка на папку.");
                return;
            }
            if (string.IsNullOrWhiteSpace(project.RootPath))
            {
                MessageBox.Show(
                    "Укажите локальную корневую папку проекта.");
                return;
            }

            // The panel and disabled buttons appear before any await, so these buttons cannot
            // start a second operation while this one runs.
            SetArchiveOperation(
                true,
                "Проверяем публичную папку…",
                useLoadingPhrases: true);
            CancellationTokenSource cancellation =
                BeginOperation();
            try
            {
                // Creates the root if needed, with no effect if it already exists, so the currency
                // check and extraction have a target folder.
                Directory.CreateDirectory(project.RootPath);
                using (YandexPublicArchiveStorage storage =
                    new YandexPublicArchiveStorage())
                {
                    IList<PublicArchive> archives =
                        await storage.GetArchivesAsync(
                        project.PublicArchiveUrl,
                        cancellation.Token);
                    // Materialised once so the total in the "n of m" text stays fixed during the
                    // loop.
                    var missing = archives.Where(archive =>
                        !YandexPublicArchiveStorage.IsCurrentArchive(
                        project.RootPath,
                        archive)).ToList();
                    int downloaded = 0;
                    foreach (PublicArchive archive in missing)
                    {
                        // Example: the 3rd of 5 missing archives named X shows "X · 3 из 5"; the
                        // phrase timer keeps appending this detail.
                        SetArchiveOperationDetail($"{archive.Name} · " +
                            $"{downloaded + 1} из {missing.Count}");
                        await storage.DownloadAndExtractAsync(
                            project.PublicArchiveUrl,
                            archive,
                            project.RootPath,
                            cancellation.Token);
                        downloaded++;
                    }
                    // Scans every subfolder of the root, not only the new ones, keeps names
                    // ReportVersionName.TryParse accepts and takes the greatest by
                    // case-insensitive ordinal text order. If no folder parses, the value is an
                    // empty string.
                    project.LastKnownVersion =
                        Directory.GetDirectories(project.RootPath)
                        .Select(Path.GetFileName)
                        .Where(name =>
                            ReportVersionName.TryParse(
                                name, out DateTime _))
                        .OrderByDescending(name => name,
                            StringComparer.OrdinalIgnoreCase)
                        .FirstOrDefault() ?? "";
                    _settings.Save();
                    _settings.NotifySourcesChanged();
                    ProjectsGrid.Items.Refresh();
                    // Three outcomes: no dated ZIPs at all, nothing new (with the number of
                    // versions available), or the count of versions just downloaded.
                    MessageBox.Show(
                        archives.Count == 0
                            ? "В публичной папке не найдены ZIP-архивы с именами дат."
                        : downloaded == 0
                            ? $"Все архивы уже загружены и не изменились. Доступно версий: {archives.Count}."
                        : $"Скачано и распаковано новых версий: {downloaded}.",
                        "Архивы отчётов",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is silent; the finally block still runs EndOperation.
                return;
            }
            catch (Exception exception)
            {
                // Archives extracted before the failure stay on disk, but LastKnownVersion and the
                // settings are not updated.
                EvdefenLogger.Error(
                    "Ошибка скачивания публичных архивов.",
                    exception);
                MessageBox.Show(
                    exception.Message,
                    "Ошибка скачивания архивов",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                EndOperation(cancellation);
            }
        }
        /// <summary>
        /// Only checks, never downloads: for each project with both a link and a local folder it
        /// lists archives that are not current and reports their version names, newest first by
        /// text order. A failure in one project is recorded and the loop moves on, while
        /// cancellation stops the whole check.
        /// </summary>
        private async void OnCheckArchivesClick(object sender,
            RoutedEventArgs e)
        {
            ProjectsGrid.CommitEdit(
                DataGridEditingUnit.Cell,
                true);
            ProjectsGrid.CommitEdit(
                DataGridEditingUnit.Row,
                true);
            List<ProjectSourceSetting> projects = _settings
                .ProjectSources
                .Where(p => !string.IsNullOrWhiteSpace(
                    p.PublicArchiveUrl) &&
                    !string.IsNullOrWhiteSpace(p.RootPath))
                .ToList();
            if (projects.Count == 0)
            {
                MessageBox.Show(
                    "Нет проектов с публичной ссылкой и локальной папкой.",
                    "Проверка обновлений",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            // Without loading phrases the timer stays stopped, so the per-project text written in
            // the loop is not overwritten.
            SetArchiveOperation(
                true,
                "Начинается проверка обновлений…",
                false);
            var cancellation = BeginOperation();
            var updates = new List<string>();
            var errors = new List<string>();
            try
            {
                for (int i = 0; i < projects.Count; i++)
                {
                    var project = projects[i];
                    ArchiveOperationText.Text =
                        $"Проверяется {project.Name} · {i + 1} из {projects.Count}";
                    try
                    {
                        using (var storage =
                            new YandexPublicArchiveStorage())
                        {
                            IList<PublicArchive> archives =
                                await storage.GetArchivesAsync(
                                    project.PublicArchiveUrl,
                                    cancellation.Token);
                            // Names sort with the default string comparer in descending order.
                            var missing = archives
                                .Where(archive =>
                                    !YandexPublicArchiveStorage
                                    .IsCurrentArchive(
                                        project.RootPath,
                                        archive))
                                .Select(archive =>
                                    archive.VersionName)
                                .OrderByDescending(name => name)
                                .ToList();
                            if (missing.Count > 0)
                            {
                                // Example: versions v1 and v2 missing in project P give the line
                                // "P: v2, v1".
                                updates.Add(project.Name + ": " +
                                    string.Join(", ", missing));
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so the outer handler ends the whole check silently instead of
                        // recording cancellation as one project's error.
                        throw;
                    }
                    catch (Exception exception)
                    {
                        errors.Add(project.Name + ": " +
                            exception.Message);
                        EvdefenLogger.Error(
                            "Ошибка проверки публичных архивов проекта " +
                            project.Name + ".",
                            exception);
                    }
                }
                string result = updates.Count == 0
                    ? "Новых или изменённых архивов не найдено."
                    : "Найдены обновления:\n\n" +
                        string.Join("\n", updates);
                // Errors are appended after the updates, so a single dialog reports both.
                if (errors.Count > 0)
                {
                    result += "\n\nНе удалось проверить:\n" +
                        string.Join("\n", errors);
                }
                // The information icon appears only when updates were found; errors alone show no
                // icon.
                MessageBox.Show(
                    result,
                    "Проверка обновлений",
                    MessageBoxButton.OK,
                    updates.Count > 0
                        ? MessageBoxImage.Information
                        : MessageBoxImage.None);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                EndOperation(cancellation);
            }
        }

        /// <summary>
        /// Single place that toggles the status panel, its text, the phrase timer and the three
        /// operation buttons; in this class it is called with false only from EndOperation.
        /// </summary>
        private void SetArchiveOperation(bool active,
            string text,
            bool useLoadingPhrases = false)
        {
            ArchiveOperationPanel.Visibility = active
                ? Visibility.Visible
                : Visibility.Collapsed;
            ArchiveOperationText.Text = text ?? "";
            // A detail left over from an earlier operation would otherwise be appended to the new
            // phrases.
            _archiveOperationDetail = null;
            // Phrases run only for an active operation that asked for them, so deactivation always
            // stops the timer.
            _useArchiveLoadingPhrases = active && useLoadingPhrases;
            if (_useArchiveLoadingPhrases)
            {
                _archivePhraseTimer.Start();
            }
            else
            {
                _archivePhraseTimer.Stop();
            }
            // All three operation buttons are disabled while an operation runs and enabled again
            // when it ends.
            DownloadArchivesButton.IsEnabled = !active;
            CheckArchivesButton.IsEnabled = !active;
            ImportCorrectionsButton.IsEnabled = !active;
        }

        /// <summary>
        /// Cancels and disposes any previous source before creating a new one. An earlier operation
        /// still running then gets cancelled, and its EndOperation sees a different instance and
        /// leaves the panel to the new one.
        /// </summary>
        private CancellationTokenSource BeginOperation()
        {
            _operationCancellation?.Cancel();
            _operationCancellation?.Dispose();
            _operationCancellation =
                new CancellationTokenSource();
            return _operationCancellation;
        }

        /// <summary>
        /// The reference check lets only the current operation clear the field, dispose its source
        /// and hide the panel. A stale operation returns without touching the newer operation's
        /// state.
        /// </summary>
        private void EndOperation(
            CancellationTokenSource cancellation)
        {
            if (!ReferenceEquals(
                _operationCancellation,
                cancellation))
            {
                return;
            }
            _operationCancellation = null;
            cancellation.Dispose();
            // After Dispose the page's UI is left as it is; only the source is released.
            if (!_disposed)
            {
                SetArchiveOperation(false, null);
            }
        }

        /// <summary>
        /// Updates the text immediately so progress shows before the next tick; example: detail "X
        /// · 1 из 3" gives "Загружаем архивы · X · 1 из 3".
        /// </summary>
        private void SetArchiveOperationDetail(string detail)
        {
            _archiveOperationDetail = detail;
            ArchiveOperationText.Text = string.IsNullOrWhiteSpace(detail)
                ? "Загружаем архивы…"
                : "Загружаем архивы · " + detail;
        }

        /// <summary>
        /// Replaces the text with a random phrase plus the current detail, if any; it does nothing
        /// when phrases are off.
        /// </summary>
        private void OnArchivePhraseTick(object sender, EventArgs e)
        {
            if (!_useArchiveLoadingPhrases ||
                _archiveLoadingPhrases.Length == 0)
            {
                return;
            }
            string phrase = _archiveLoadingPhrases[
                _archivePhraseRandom.Next(
                    _archiveLoadingPhrases.Length)];
            ArchiveOperationText.Text = string.IsNullOrWhiteSpace(
                _archiveOperationDetail)
                ? phrase
                : phrase + " · " + _archiveOperationDetail;
        }

        /// <summary>
        /// Repeated calls return early. The running operation is cancelled but its source is not
        /// disposed here: the awaiting handler's finally block disposes it through EndOperation,
        /// which skips the UI because the page is disposed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _archivePhraseTimer.Stop();
            _archivePhraseTimer.Tick -=
                OnArchivePhraseTick;
            _operationCancellation?.Cancel();
        }

        /// <summary>
        /// Needs a selected project with a local root. The user picks a folder of XML change files,
        /// and ClashCorrectionsMergeService.Merge runs on a pool thread against the project's root
        /// and its LastSelectedVersion. A summary follows, listing reports it could not find or
        /// whose version it could not tell.
        /// </summary>
        private async void OnImportCorrectionsClick(
            object sender,
            RoutedEventArgs e)
        {
            ProjectsGrid.CommitEdit(
                DataGridEditingUnit.Cell,
                true);
            ProjectsGrid.CommitEdit(
                DataGridEditingUnit.Row,
                true);
            if (!(ProjectsGrid.SelectedItem is
                ProjectSourceSetting project) ||
                string.IsNullOrWhiteSpace(
                    project.RootPath))
            {
                MessageBox.Show(
                    "Выберите проект с доступной локальной папкой.",
                    "Импорт изменений",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            // The chosen path is read inside Task.Run, so the dialog must stay undisposed until
            // the await completes; the using block covers the whole operation.
            using (Forms.FolderBrowserDialog dialog =
                new Forms.FolderBrowserDialog
                {
                    Description =
                        "Выберите папку с XML-файлами изменений",
                    ShowNewFolderButton = false
                })
            {
                if (dialog.ShowDialog() !=
                    Forms.DialogResult.OK)
                {
                    return;
                }
                SetArchiveOperation(
                    true,
                    "Объединяются изменения коллизий…");
                var cancellation = BeginOperation();
                try
                {
                    // The token passed to Task.Run cancels the task only before it starts, and the
                    // check inside covers the gap before Merge; Merge itself gets no token, so
                    // once it begins it runs to completion.
                    CorrectionsMergeResult result =
                        await Task.Run(() =>
                        {
                            cancellation.Token
                                .ThrowIfCancellationRequested();
                            return ClashCorrectionsMergeService.Merge(
                                dialog.SelectedPath,
                                project.RootPath,
                                project.LastSelectedVersion);
                        }, cancellation.Token);
                    // Checked again after the await so a page cancelled meanwhile, for example by
                    // Dispose, neither raises CorrectionsImported nor shows the summary.
                    cancellation.Token.ThrowIfCancellationRequested();
                    CorrectionsImported?.Invoke();
                    string message =
                        $"Объединено отчётов: {result.MergedReports}.\n" +
                        $"Обновлено коллизий: {result.UpdatedClashes}.\n" +
                        $"Добавлено записей истории: {result.AddedActivities}.";
                    if (result.MissingReports.Count > 0)
                    {
                        message += "\n\nНе найдены локальные отчёты:\n" +
                            string.Join(", ", result.MissingReports);
                    }
                    if (result.AmbiguousReports.Count > 0)
                    {
                        message += "\n\nНе удалось определить версию:\n" +
                            string.Join(", ", result.AmbiguousReports);
                    }
                    // A warning icon when no report was merged, even if no error occurred.
                    MessageBox.Show(
                        message,
                        "Импорт изменений",
                        MessageBoxButton.OK,
                        result.MergedReports > 0
                            ? MessageBoxImage.Information
                            : MessageBoxImage.Warning);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception exception)
                {
                    EvdefenLogger.Error(
                        "Ошибка импорта изменений коллизий.",
                        exception);
                    MessageBox.Show(
                        exception.Message,
                        "Ошибка импорта изменений",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                finally
                {
                    EndOperation(cancellation);
                }
            }
        }

        /// <summary>
        /// Writes every project as one element under a root tagged Version "1", with all five
        /// fields as attributes; null fields become empty strings so import can read them back.
        /// </summary>
        private void OnExportSourcesClick(object sender,
            RoutedEventArgs e)
        {
            ProjectsGrid.CommitEdit(
                DataGridEditingUnit.Cell,
                true);
            ProjectsGrid.CommitEdit(
                DataGridEditingUnit.Row,
                true);
            // An empty list is reported before any dialog opens.
            if (_settings.ProjectSources.Count == 0)
            {
                MessageBox.Show("Нет источников для экспорта.");
                return;
            }

            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Экспорт источников HTML-отчетов",
                Filter = "Источники " + EvdefenProduct.Name +
                    " (*.evdefen-sources.xml)|*.evdefen-sources.xml|XML (*.xml)|*.xml",
                FileName = EvdefenProduct.Name + "-project-sources.evdefen-sources.xml",
                AddExtension = true,
                DefaultExt = ".xml"
            };
            // ShowDialog returns a nullable bool, so only an explicit true continues.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var document = new XDocument(new XElement("EvdefenProjectSources",
                    new XAttribute("Version", "1"),
                    _settings.ProjectSources.Select(project =>
                        new XElement("Project",
                            new XAttribute("Name",
                                project.Name ?? ""),
                            new XAttribute("RootPath",
                                project.RootPath ?? ""),
                            new XAttribute("PublicArchiveUrl",
                                project.PublicArchiveUrl ?? ""),
                            new XAttribute("LastSelectedVersion",
                                project.LastSelectedVersion ?? ""),
                            new XAttribute("LastKnownVersion",
                                project.LastKnownVersion ?? ""))
                    )));
                SafeXmlFile.Save(document, dialog.FileName);
                EvdefenLogger.Info("Источники HTML экспортированы: " +
                    dialog.FileName);
                // The count is read after writing, from the same list that was exported.
                MessageBox.Show(
                    $"Экспортировано проектов: {_settings.ProjectSources.Count}.");
            }
            catch (Exception exception)
            {
                EvdefenLogger.Error(
                    "Ошибка экспорта источников HTML.",
                    exception);
                MessageBox.Show(exception.Message,
                    "Ошибка экспорта",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads an exported XML file and, after confirmation, replaces the whole project list,
        /// then saves it at once.
        /// </summary>
        private void OnImportSourcesClick(object sender,
            RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Импорт источников HTML-отчетов",
                Filter = "Источники " + EvdefenProduct.Name +
                    " (*.evdefen-sources.xml;*.xml)|*.evdefen-sources.xml;*.xml"
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                XElement root;
                // DTDs are prohibited, so a file with a DOCTYPE throws, and the null resolver
                // fetches no external resources; the error reaches the catch below.
                using (XmlReader reader = XmlReader.Create(dialog.FileName,
                    new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null
                    }))
                {
                    root = XDocument.Load(reader).Root;
                }
                // Any well-formed XML with a different root is rejected, even one with the
                // .evdefen-sources.xml extension.
                if (root == null || root.Name != "EvdefenProjectSources")
                {
                    throw new InvalidDataException(
                        "Файл не является экспортом источников " +
                        EvdefenProduct.Name + ".");
                }
                // Name, root and link are trimmed, version fields are kept as they are. Entries
                // with both name and root blank are dropped, and duplicates by name plus root,
                // compared without case, keep the first. Example: ("A", "C:\P") and ("a", "c:\p")
                // import as one project.
                List<ProjectSourceSetting> projects = root.Elements("Project")
                    .Select(element => new ProjectSourceSetting
                    {
                        Name = ((string)element.Attribute("Name") ?? "").Trim(),
                        RootPath = ((string)element.Attribute("RootPath") ?? "").Trim(),
                        PublicArchiveUrl = ((string)element.Attribute("PublicArchiveUrl") ?? "").Trim(),
                        LastSelectedVersion = (string)element.Attribute("LastSelectedVersion") ?? "",
                        LastKnownVersion = (string)element.Attribute("LastKnownVersion") ?? ""
                    })
                    .Where(project => !string.IsNullOrWhiteSpace(project.Name) ||
                        !string.IsNullOrWhiteSpace(project.RootPath))
                    .GroupBy(project => project.Name + "\n" + project.RootPath,
                        StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();
                if (projects.Count == 0)
                {
                    throw new InvalidDataException(
                        "В файле нет проектов для импорта.");
                }

                // Confirmation is asked only when projects already exist; any answer but Yes
                // leaves the current list and settings unchanged.
                if (_settings.ProjectSources.Count > 0 &&
                    MessageBox.Show(
                    $"Текущий список из {_settings.ProjectSources.Count} проектов " +
                    $"будет заменен на список из {projects.Count}. Продолжить?",
                    "Импорт источников",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                // The existing collection is cleared and refilled instead of being replaced with a
                // new one.
                _settings.ProjectSources.Clear();
                foreach (ProjectSourceSetting project in projects)
                {
                    _settings.ProjectSources.Add(project);
                }
                _settings.Save();
                _settings.NotifySourcesChanged();
                ProjectsGrid.Items.Refresh();
                // Projects whose root is missing on this computer are still imported; they are
                // only counted for the message.
                int inaccessibleCount = projects.Count(project =>
                    !Directory.Exists(project.RootPath));
                EvdefenLogger.Info("Источники HTML импортированы: " +
                    dialog.FileName);
                MessageBox.Show(
                    $"Импортировано проектов: {projects.Count}." +
                    (inaccessibleCount > 0
                        ? $"\nНедоступных путей на этом компьютере: {inaccessibleCount}."
                        : ""));
            }
            catch (Exception exception)
            {
                EvdefenLogger.Error(
                    "Ошибка импорта источников HTML.",
                    exception);
                MessageBox.Show(exception.Message,
                    "Ошибка импорта",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Immutable row of the diagnostics grid: the key sent through DiagnosticRequested, display
        /// name, problem count and explanation.
        /// </summary>
        public sealed class DiagnosticItem
        {
            public DiagnosticItem(string key,
                string name,
                int count,
                string description)
            {
                Key = key;
                Name = name;
                Count = count;
                Description = description;
            }

            public string Key { get; }
            public string Name { get; }
            public int Count { get; }
            public string Description { get; }
        }
    }
}
