/*
 * Edits tag placement settings in a WPF window: per-category host profiles and one block of common
 * settings. All edits go to a deep copy of the caller's settings. They reach the caller's object
 * and storage only on Save or before a run. With a UIApplication, catalog loading, tagging and
 * deletion are sent to Revit as requests through an external event. The completion callback then
 * either rebuilds the category, tag type and parameter lists or keeps the found element ids and
 * opens a report. Each profile switch first writes the shown controls back into the previous
 * profile through SaveCurrent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;

namespace Evdefen.Commands.TagManager
{
    /// <summary>Ручные настройки расстановки марок по профилям категорий.</summary>
    internal sealed partial class TagProfileSettingsWindow : Window
    {
        /// <summary>
        /// _settings is the working copy bound to the controls; _targetSettings is the caller's
        /// object, overwritten only in SaveAndClose and Run.
        /// </summary>
        private readonly TagManagerSettings _settings, _targetSettings;
        private readonly System.Collections.Generic.List<CategoryChoice> _categories;
        private readonly System.Collections.Generic.List<TagTypeChoice> _tagTypes;
        private readonly System.Collections.Generic.List<string> _parameterNames;
        private readonly UIApplication _uiApp;
        private readonly TagManagerExternalEventHandler _handler;
        private readonly ExternalEvent _externalEvent;
        /// <summary>
        /// Element ids from the last non-catalog result, replaced on every such result; DeleteFound
        /// sends exactly these.
        /// </summary>
        private System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> _lastFoundIds = new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>();
        /// <summary>
        /// Profile currently shown in the editors; SaveCurrent writes the controls back into it,
        /// and null means nothing is written.
        /// </summary>
        private TagHostProfile _current;
        /// <summary>
        /// True while SelectProfile fills the controls, so a nested SelectProfile or SaveCurrent
        /// cannot copy half-filled controls into a profile.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Exists only during a tagging run; the completion callback closes it and sets it to null.
        /// </summary>
        private TagProgressWindow _progressWindow;
        /// <summary>
        /// Maps each of the nine position keys to its checkbox named "Position" plus the key.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, WpfCheckBox> _positions = new System.Collections.Generic.Dictionary<string, WpfCheckBox>();
        /// <summary>
        /// Separate CategoryChoice rows for the underlay list, so ticking IsEnabled here never
        /// changes the items in _categories.
        /// </summary>
        private readonly System.Collections.Generic.List<CategoryChoice> _underlayRows = new System.Collections.Generic.List<CategoryChoice>();
        /// <summary>
        /// Loads stored settings with an empty catalog; when uiApp is not null, the Loaded handler
        /// then requests the catalog because _categories is empty.
        /// </summary>
        public TagProfileSettingsWindow(UIApplication uiApp) : this(null, TagManagerSettings.Load(), Enumerable.Empty<CategoryChoice>(), Enumerable.Empty<TagTypeChoice>(), Enumerable.Empty<string>(), uiApp) { }
        public TagProfileSettingsWindow(Window owner, TagManagerSettings settings, IEnumerable<CategoryChoice> categories, IEnumerable<TagTypeChoice> tagTypes, IEnumerable<string> parameterNames, UIApplication uiApp = null)
        {
            InitializeComponent();
            if (owner != null) Owner = owner;
            _uiApp = uiApp;
            // Without a UIApplication there is no handler or event: the execution panel is
            // collapsed, diagnostics are disabled, and run, delete and catalog requests do
            // nothing.
            if (_uiApp != null)
            {
                _handler = new TagManagerExternalEventHandler();
                // The result is handled through Dispatcher.Invoke, so all control updates go
                // through the window's dispatcher.
                _handler.Completed += result => Dispatcher.Invoke(new Action(() =>
                {
                    if (_progressWindow != null)
                    {
                        _progressWindow.Close();
                        _progressWindow = null;
                    }
                    _execution.IsEnabled = true;
                    _diagnostics.IsEnabled = true;
                    _status.Text = result.Message;
                    // A result with any categories or tag types counts as a catalog refresh; any
                    // other result is an operation whose ids feed DeleteFound.
                    if (result.Categories.Count > 0 || result.TagTypes.Count > 0)
                        ApplyCatalog(result);
                    else
                    {
                        _lastFoundIds = result.ElementIds.ToList();
                        if (!string.IsNullOrWhiteSpace(result.Operation))
                            new TagManagerReportWindow(_uiApp, result, this).Show();
                    }
                }));
                _externalEvent = ExternalEvent.Create(_handler);
                // Disposes the external event when the window closes.
                Closed += (s, e) => _externalEvent.Dispose();
            }
            _targetSettings = settings;
            // The serialize-then-deserialize round trip gives an independent deep copy, so
            // cancelling leaves the caller's settings unchanged.
            _settings = new JavaScriptSerializer().Deserialize<TagManagerSettings>(new JavaScriptSerializer().Serialize(settings)) ?? new TagManagerSettings();
            _settings.Profiles = _settings.Profiles ?? new System.Collections.Generic.List<TagHostProfile>();
            _settings.Common = _settings.Common ?? new TagCommonSettings();
            _categories = categories.ToList();
            _tagTypes = tagTypes.ToList();
            // Drops blank names and duplicates, then sorts, before the names feed every parameter
            // combo box.
            _parameterNames = parameterNames.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            _execution.Visibility = _uiApp == null ? Visibility.Collapsed : Visibility.Visible;
            _diagnostics.IsEnabled = _uiApp != null;
            // FindName must return a checkbox for each of these nine names, or the cast fails
            // here.
            foreach (var key in new[] { "TopLeft", "Top", "TopRight", "Left", "Center", "Right", "BottomLeft", "Bottom", "BottomRight" })
                _positions[key] = (WpfCheckBox)FindName("Position" + key);
            // Every profile selection change, including those caused by RefreshProfiles, goes
            // through SelectProfile.
            _profiles.SelectionChanged += (s, e) => SelectProfile(_profiles.SelectedItem as TagHostProfile);
            LoadCommon();
            RefreshProfiles();
            // The catalog is fetched only after the window has loaded, and only when Revit is
            // available and no categories were passed in.
            Loaded += (s, e) => { if (_uiApp != null && _categories.Count == 0) RefreshCatalog(); };
        }
        private void ProfileAddClick(object s, RoutedEventArgs e) { AddProfile(); }
        private void ProfileCopyClick(object s, RoutedEventArgs e) { DuplicateProfile(); }
        private void ProfileDeleteClick(object s, RoutedEventArgs e) { DeleteProfile(); }
        private void ConditionAddClick(object s, RoutedEventArgs e) { AddCondition(); }
        /// <summary>
        /// Removes the condition from the profile's list, then refreshes the grid view so it shows
        /// the change.
        /// </summary>
        private void ConditionDeleteClick(object s, RoutedEventArgs e) { if (_current != null && _conditions.SelectedItem is TagParameterCondition condition) { _current.Conditions.Remove(condition); _conditions.Items.Refresh(); } }
        private void TypeAddClick(object s, RoutedEventArgs e) { AddType(); }
        private void TypeDeleteClick(object s, RoutedEventArgs e) { if (_current != null && _types.SelectedItem is TagTypeRule rule) { _current.TagTypes.Remove(rule); _types.Items.Refresh(); } }
        /// <summary>
        /// Each row's combo box gets its list when it loads, so rows added later see the current
        /// names.
        /// </summary>
        private void ParameterChoiceLoaded(object s, RoutedEventArgs e) { ((WpfComboBox)s).ItemsSource = _parameterNames; }
        private void TagChoiceLoaded(object s, RoutedEventArgs e) { ((WpfComboBox)s).ItemsSource = _tagTypes; }
        /// <summary>
        /// The button's Tag string must parse to a TagManagerAction; other values are ignored.
        /// </summary>
        private void RunClick(object s, RoutedEventArgs e) { if (_handler != null && Enum.TryParse(((Button)s).Tag as string, out TagManagerAction action)) Run(action); }
        private void DeleteFoundClick(object s, RoutedEventArgs e) { if (_handler != null) DeleteFound(); }
        private void ImportClick(object s, RoutedEventArgs e) { ImportTemplate(); }
        private void ExportClick(object s, RoutedEventArgs e) { ExportTemplate(); }
        private void RefreshCatalogClick(object s, RoutedEventArgs e) { RefreshCatalog(); }
        private void CloseClick(object s, RoutedEventArgs e) { CloseWithResult(false); }
        private void SaveClick(object s, RoutedEventArgs e) { SaveAndClose(); }

        /// <summary>
        /// SaveCurrent runs first so pending edits are stored before ApplyCatalog rebinds the
        /// controls.
        /// </summary>
        private void RefreshCatalog()
        {
            if (_handler == null) return;
            SaveCurrent();
            _handler.PendingRequest = new TagManagerRequest { Action = TagManagerAction.RefreshCatalog };
            _status.Text = "Загрузка категорий, типов марок и параметров проекта…";
            _externalEvent.Raise();
        }
        private void ApplyCatalog(TagManagerResult result)
        {
            // Lists are cleared and refilled in place, because the combo boxes and the underlay
            // rows hold these same list instances.
            _categories.Clear(); _categories.AddRange(result.Categories);
            _tagTypes.Clear(); _tagTypes.AddRange(result.TagTypes);
            _parameterNames.Clear(); _parameterNames.AddRange(result.ParameterNames);
            
            // Обновляем списки подложек из загруженного каталога
            RebuildUnderlays();

            // Setting _current to null makes the reselection skip SaveCurrent, so the profile is
            // reloaded from its stored values against the new catalog objects.
            var selected = _current; _current = null; RefreshProfiles(selected);
        }
        private void RefreshProfiles(TagHostProfile select = null)
        { _profiles.ItemsSource = null; _profiles.ItemsSource = _settings.Profiles; _profiles.SelectedItem = select ?? _settings.Profiles.FirstOrDefault(); }
        private void SelectProfile(TagHostProfile profile)
        {
            if (_loading) return;
            SaveCurrent();
            _current = profile;
            if (profile == null) return;
            _loading = true;
            _name.Text = profile.Name; _enabled.IsChecked = profile.Enabled;
            _category.ItemsSource = null; _category.ItemsSource = _categories; _category.DisplayMemberPath = nameof(CategoryChoice.Name);
            // Categories are matched by integer id because catalog objects are new instances; with
            // no match the combo stays empty and SaveCurrent keeps the old CategoryId.
            _category.SelectedItem = _categories.FirstOrDefault(x => x.Id.IntegerValue == profile.CategoryId);
            _linked.IsChecked = profile.TagLinkedElements; _viewLevel.IsChecked = profile.ExcludeNotOnViewLevel; _nested.IsChecked = profile.TagNestedComponents;
            // Numbers are shown in the current culture, e.g. 12.5 as "12,5", which Parse reads
            // back as 12.5.
            _minOffset.Text = profile.MinOffsetMm.ToString("0.##"); _maxOffset.Text = profile.MaxOffsetMm.ToString("0.##");
            _conditions.ItemsSource = profile.Conditions;
            _types.ItemsSource = profile.TagTypes;
            _groupNearby.IsChecked = profile.GroupNearbyHosts; _groupDistance.Text = profile.GroupingDistanceMm.ToString("0.##");
            _leaders.IsChecked = profile.UseLeaders; _minAngle.Text = profile.MinLeaderAngle.ToString("0.##"); _maxAngle.Text = profile.MaxLeaderAngle.ToString("0.##");
            foreach (var pair in _positions) pair.Value.IsChecked = profile.AllowedPositions.Contains(pair.Key);
            _loading = false;
        }
        private void SaveCurrent()
        {
            if (_current == null || _loading) return;
            // CommitEdit pushes any cell still being edited into its row object before the profile
            // is saved.
            _conditions.CommitEdit(); _types.CommitEdit();
            _current.Name = string.IsNullOrWhiteSpace(_name.Text) ? "Без имени" : _name.Text.Trim();
            _current.Enabled = _enabled.IsChecked == true;
            if (_category.SelectedItem is CategoryChoice c) { _current.CategoryId = c.Id.IntegerValue; _current.CategoryName = c.Name; }
            _current.TagLinkedElements = _linked.IsChecked == true; _current.ExcludeNotOnViewLevel = _viewLevel.IsChecked == true; _current.TagNestedComponents = _nested.IsChecked == true;
            // The maximum never falls below the minimum: min "100" and max "50" give 100 and 100;
            // a blank max also takes the minimum.
            _current.MinOffsetMm = Parse(_minOffset.Text, 0); _current.MaxOffsetMm = Math.Max(_current.MinOffsetMm, Parse(_maxOffset.Text, _current.MinOffsetMm));
            // An unreadable grouping distance becomes 2000.
            _current.GroupNearbyHosts = _groupNearby.IsChecked == true; _current.GroupingDistanceMm = Parse(_groupDistance.Text, 2000);
            // Angles fall back to 0 and 45, and the maximum is clamped to at least the minimum.
            _current.UseLeaders = _leaders.IsChecked == true; _current.MinLeaderAngle = Parse(_minAngle.Text, 0); _current.MaxLeaderAngle = Math.Max(_current.MinLeaderAngle, Parse(_maxAngle.Text, 45));
            // Allowed positions are rebuilt from the ticked checkboxes, so unticking all of them
            // stores an empty list.
            _current.AllowedPositions = _positions.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToList();
        }
        private void AddProfile()
        {
            // A new profile takes the first catalog category; with no catalog it is named "Новая
            // настройка" with CategoryId 0.
            SaveCurrent(); var first = _categories.FirstOrDefault();
            var p = new TagHostProfile { Name = first?.Name ?? "Новая настройка", CategoryId = first?.Id.IntegerValue ?? 0, CategoryName = first?.Name };
            _settings.Profiles.Add(p); RefreshProfiles(p);
        }
        private void DuplicateProfile()
        {
            // Edits are saved first so the copy includes them.
            SaveCurrent(); if (_current == null) return; var copy = _current.Clone(); _settings.Profiles.Add(copy); RefreshProfiles(copy);
        }
        private void DeleteProfile()
        {
            // No SaveCurrent here: _current is cleared so the reselection does not write the
            // controls into the removed profile.
            if (_current == null) return; _settings.Profiles.Remove(_current); _current = null; RefreshProfiles();
        }
        private void AddCondition() { if (_current == null) return; _current.Conditions.Add(new TagParameterCondition()); _conditions.Items.Refresh(); }
        private void AddType() { if (_current == null) return; _current.TagTypes.Add(new TagTypeRule()); _types.Items.Refresh(); }

        // ── Общие настройки ─────────────────────────────────────────────
        private void LoadCommon()
        {
            var u = _settings.Common;
            _skipEmpty.IsChecked = u.SkipEmptyTags;
            _skipOverlap.IsChecked = u.SkipExcessiveOverlap; _cleanBad.IsChecked = u.CleanBadTags; _overlapCount.Text = u.MaximumOverlapCount.ToString();
            _deleteExisting.IsChecked = u.DeleteExistingTags; _keepDifferent.IsChecked = u.KeepDifferentTagTypes;
            // The group style is selected by its string value; SaveCommon reads it back with
            // Convert.ToString.
            _groupStyle.SelectedItem = u.GroupStyle; _optionCount.Text = u.OptionCount.ToString();
            _includeLinkedUnderlays.IsChecked = u.IncludeLinkedUnderlays;
            // Emptying the rows makes RebuildUnderlays take the ticked ids from the settings
            // instead of from old rows.
            _underlayRows.Clear();
            RebuildUnderlays();
        }

        private void RebuildUnderlays()
        {
            // Запоминаем, какие категории были отмечены
            var currentlySelected = _underlayRows.Count > 0 
                ? new HashSet<int>(_underlayRows.Where(x => x.IsEnabled).Select(x => x.Id.IntegerValue))
                : (_settings.Common.UnderlayCategoryIds ?? new List<int>()).ToHashSet();

            _underlayRows.Clear();
            // Из полного списка категорий модели строим строки с чекбоксами
            foreach (var c in _categories)
            {
                _underlayRows.Add(new CategoryChoice
                {
                    Id = c.Id,
                    Name = c.Name,
                    IsEnabled = currentlySelected.Contains(c.Id.IntegerValue)
                });
            }
            _underlays.ItemsSource = null;
            _underlays.ItemsSource = _underlayRows;
        }

        private void SaveCommon()
        {
            var u = _settings.Common;
            u.SkipEmptyTags = _skipEmpty.IsChecked == true;
            u.CleanBadTags = _cleanBad.IsChecked == true;
            u.SkipExcessiveOverlap = _skipOverlap.IsChecked == true;
            // The cast truncates: "3.7" gives 3; unreadable text gives 3.
            u.MaximumOverlapCount = (int)Parse(_overlapCount.Text, 3);
            u.DeleteExistingTags = _deleteExisting.IsChecked == true;
            u.KeepDifferentTagTypes = _keepDifferent.IsChecked == true;
            u.GroupStyle = Convert.ToString(_groupStyle.SelectedItem) ?? "Несколько выносок";
            // An unreadable option count becomes 20, truncated like the overlap count.
            u.OptionCount = (int)Parse(_optionCount.Text, 20);
            u.IncludeLinkedUnderlays = _includeLinkedUnderlays.IsChecked == true;
            
            // With no rows (no catalog loaded), the stored underlay ids are left as they were
            // instead of being cleared.
            if (_underlayRows.Count > 0)
            {
                u.UnderlayCategoryIds = _underlayRows.Where(x => x.IsEnabled).Select(x => x.Id.IntegerValue).ToList();
            }
        }
        private void SaveAndClose()
        {
            SaveCurrent(); SaveCommon();
            // The caller's settings take over the working copy's profile list and common object
            // before Save writes them out.
            _targetSettings.Profiles = _settings.Profiles; _targetSettings.Common = _settings.Common;
            _targetSettings.Save();
            CloseWithResult(true);
        }
        private void Run(TagManagerAction action)
        {
            SaveCurrent(); SaveCommon();
            _targetSettings.Profiles = _settings.Profiles; _targetSettings.Common = _settings.Common;
            // Every run first stores the current settings, just as Save does.
            _targetSettings.Save();
            // Отключённые ручные профили не участвуют в ручном запуске.
            var enabled = _settings.Profiles.Where(x => x.Enabled).ToList();
            // Only these six actions place tags; they need at least one enabled profile, while the
            // others run without one.
            bool tagging = action == TagManagerAction.FullAuto || action == TagManagerAction.TagSelection || action == TagManagerAction.TagActiveSheet || action == TagManagerAction.TagSelectedViews || action == TagManagerAction.TagByRooms || action == TagManagerAction.TagBySpaces;
            if (tagging && enabled.Count == 0) { _status.Text = "Добавьте и включите хотя бы одну настройку категории."; return; }
            // Category ids are de-duplicated, so two profiles on one category send one id; linked
            // and nested elements are included if any enabled profile asks for them.
            var request = new TagManagerRequest { Action = action, Profiles = enabled, Common = _settings.Common, CategoryIds = enabled.Select(x => new ElementId(x.CategoryId)).Distinct().ToList(), LimitCategories = true, IncludeLinked = enabled.Any(x => x.TagLinkedElements), IncludeNested = enabled.Any(x => x.TagNestedComponents), AvoidOverlaps = true };
            if (tagging)
            {
                _progressWindow = new TagProgressWindow(this);
                // Both callbacks use ?. because the completion callback sets _progressWindow to
                // null.
                request.Progress = info => _progressWindow?.UpdateProgress(info);
                request.CancellationRequested = () => _progressWindow?.IsCancellationRequested == true;
                // Execution and diagnostics stay disabled until the completion callback re-enables
                // them.
                _execution.IsEnabled = false;
                _diagnostics.IsEnabled = false;
                _progressWindow.Show();
            }
            // The handler picks up PendingRequest when Revit runs the raised event.
            _handler.PendingRequest = request;
            _status.Text = "Выполняется…";
            _externalEvent.Raise();
        }
        private void DeleteFound()
        {
            // Needs a previous operation result; the ids are copied so a later result cannot
            // change the list sent.
            if (_lastFoundIds.Count == 0)
            {
                _status.Text = "Сначала выполните поиск пустых или потерянных марок.";
                return;
            }
            _handler.PendingRequest = new TagManagerRequest { Action = TagManagerAction.DeleteEmptyTags, ElementIds = _lastFoundIds.ToList() };
            _status.Text = "Удаление…";
            _externalEvent.Raise();
        }
        private void CloseWithResult(bool result)
        {
            // DialogResult is set only when there is no UIApplication; otherwise the window just
            // closes.
            if (_uiApp == null)
                DialogResult = result;
            Close();
        }
        private void ExportTemplate()
        {
            // Exports the working copy with unsaved edits included; neither the caller's settings
            // nor storage change.
            SaveCurrent(); SaveCommon();
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog { Filter = "Шаблон Evdefen (*.json)|*.json", FileName = "Evdefen-TagSettings.json" };
            if (saveFileDialog.ShowDialog(this) == true) System.IO.File.WriteAllText(saveFileDialog.FileName, new JavaScriptSerializer().Serialize(_settings));
        }

        private void ImportTemplate()
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog { Filter = "Шаблон Evdefen (*.json)|*.json" };
            if (openFileDialog.ShowDialog(this) != true) return;
            // An imported file replaces only the working copy; nothing is stored until Save or a
            // run. Missing sections become empty defaults.
            var imported = new JavaScriptSerializer().Deserialize<TagManagerSettings>(System.IO.File.ReadAllText(openFileDialog.FileName));
            if (imported == null) return;
            _settings.Profiles = imported.Profiles ?? new System.Collections.Generic.List<TagHostProfile>();
            _settings.Common = imported.Common ?? new TagCommonSettings();
            // LoadCommon clears the underlay rows, so the underlay ticks come from the imported
            // ids.
            LoadCommon();
            // Clearing _current keeps the reselection from copying the controls into a profile
            // from the replaced list.
            _current = null;
            RefreshProfiles();
        }
        /// <summary>
        /// Commas become dots before invariant parsing, so "1,5" gives 1.5; null, empty or
        /// unreadable text, such as "1,000.5", returns the fallback.
        /// </summary>
        private static double Parse(string text, double fallback) => double.TryParse((text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    }
}
