/*
 * Shows the check settings as a WPF dialog. It copies a settings object into the controls and
 * rebuilds a time estimate after edits. On the run button it writes validated values back into
 * that same object and closes with DialogResult true. Link, opening-link and category lists are
 * bound as CategoryItem checkboxes, and ApplyUi reads back their IsChecked flags. Every click or
 * text change restarts a DispatcherTimer. When it fires, RefreshEstimate applies the controls to a
 * clone, so only Accept changes the caller's settings.
 */
using Autodesk.Revit.DB;
using Evdefen.Commands.Collisions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;


namespace Evdefen.Commands.MonolithCheck
{
    internal sealed partial class MonolithCheckSettingsWindow : Window
    {
        private const int EstimateDelayMs = 500;
        private readonly DispatcherTimer _estimateTimer = new DispatcherTimer();
        private readonly Document _document;
        private readonly View _activeView;
        private readonly MonolithCheckSettings _settings;
        private readonly List<CategoryItem> _items;
        private readonly List<CategoryItem> _linkItems;
        private readonly List<CategoryItem> _openingItems;

        /// <summary>
        /// links holds the names of the document's links. The same list feeds both the main link
        /// list and the opening-link list.
        /// </summary>
        public MonolithCheckSettingsWindow(Document document, MonolithCheckSettings settings, IList<string> links, View activeView)
        {
            InitializeComponent();
            _document = document;
            _activeView = activeView;
            _settings = settings;

            var chosen = new HashSet<string>(settings.LinkNames ?? new List<string>());
            // When none of the saved link names is present and the document has exactly one link,
            // that link is preselected.
            if (!links.Any(chosen.Contains) && links.Count == 1) chosen.Add(links[0]);
            _linkItems = links.Select(l => new CategoryItem { Id = l, Name = l, IsChecked = chosen.Contains(l) }).ToList();
            _links.ItemsSource = _linkItems;

            var openingChosen = new HashSet<string>(settings.OpeningLinkNames ?? new List<string>());
            // Until the user has once saved an opening-link choice, links whose name contains
            // "Отверстия" (case-insensitive) are preselected. After that, the saved list is used
            // as is, even when empty.
            _openingItems = links.Select(l => new CategoryItem
            {
                Id = l,
                Name = l,
                IsChecked = settings.OpeningLinksConfigured
                    ? openingChosen.Contains(l)
                    : l.IndexOf("Отверстия", StringComparison.OrdinalIgnoreCase) >= 0
            }).ToList();
            _openingLinks.ItemsSource = _openingItems;

            // Numbers are shown in the current culture. TryNumber turns a comma into a dot, so a
            // value shown with a comma decimal separator parses back correctly.
            _cubeMargin.Text = settings.CubeMarginMm.ToString(System.Globalization.CultureInfo.CurrentCulture);
            _cubesBothSides.IsChecked = settings.CubesCoverBothSides;

            // Without an active view the view-scope option is disabled and the whole-document
            // scope is checked instead.
            _scopeView.Content = activeView == null ? "Активный вид (откройте план, разрез или 3D)" : "Активный вид: «" + activeView.Name + "»";
            _scopeView.IsEnabled = activeView != null;
            _scopeView.IsChecked = activeView != null && settings.CheckActiveView;
            _scopeDocument.IsChecked = !_scopeView.IsChecked.GetValueOrDefault();
            _parameterName.Text = settings.ParameterName;
            _parameterValue.Text = settings.ParameterValue;
            _filterLink.IsChecked = settings.FilterLinkByParameter;
            _excluded.Text = settings.ExcludedTypeNames;
            _materials.Text = settings.MonolithMaterials;
            _hideThin.Text = settings.HideThinMm.ToString(System.Globalization.CultureInfo.CurrentCulture);
            _hideSmall.Text = settings.HideSmallCm3.ToString(System.Globalization.CultureInfo.CurrentCulture);
            _skipOtherGroups.IsChecked = settings.SkipTypesOfOtherGroups;
            _placeSize.Text = settings.PlaceSizeMm.ToString(System.Globalization.CultureInfo.CurrentCulture);
            var selected = new HashSet<string>(settings.Categories ?? new List<string>());
            // The display name comes from the document's category, falling back to the enum name.
            // Id keeps the enum name, which is what ApplyUi writes back. The list is sorted by
            // display name.
            _items = MonolithCheckSettings.AvailableCategories.Select(c => new CategoryItem
            {
                Id = c.ToString(),
                Name = Category.GetCategory(document, c)?.Name ?? c.ToString(),
                IsChecked = selected.Contains(c.ToString())
            }).OrderBy(c => c.Name).ToList();
            _categories.ItemsSource = _items;
            _run.Click += (s, e) => Accept();
            _estimateTimer.Tick += (s, e) => { _estimateTimer.Stop(); RefreshEstimate(); };
            // The handler sits on the window, so it catches click events bubbling up from every
            // button, check box and radio button, including those inside the lists.
            AddHandler(Button.ClickEvent, new RoutedEventHandler(OnSettingChanged));
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnSettingChanged));
            // The first estimate is computed shortly after the window appears instead of waiting
            // the full delay.
            Loaded += (s, e) => ScheduleEstimate(50);
            // Stops a pending tick so no estimate runs after the window has closed.
            Closed += (s, e) => _estimateTimer.Stop();
        }

        private void OnSettingChanged(object sender, RoutedEventArgs e)
        {
            // На кнопку «Проверить» оценку не пересчитываем.
            if (e.OriginalSource == _run) return;
            ScheduleEstimate(EstimateDelayMs);
        }

        /// <summary>Перезапускает отсчёт. Оценка считается только после паузы в действиях.</summary>
        private void ScheduleEstimate(int delayMs)
        {
            _estimate.Text = "Считаю оценку времени…";
            // Stopping before starting restarts the countdown, so a burst of edits leads to a
            // single estimate computed one delay after the last edit.
            _estimateTimer.Stop();
            _estimateTimer.Interval = TimeSpan.FromMilliseconds(delayMs);
            _estimateTimer.Start();
        }

        /// <summary>Оценка времени до запуска. Сбой в ней не должен мешать открыть окно и проверить.</summary>
        private void RefreshEstimate()
        {
            try
            {
                // Works on a clone in non-strict mode, so an estimate never changes the caller's
                // settings and never shows validation messages.
                var settings = _settings.Clone();
                ApplyUi(settings, false);
                if (settings.LinkNames.Count == 0) { _estimate.Text = "Отметьте связь КЖ — тогда появится оценка времени."; return; }
                View view = settings.CheckActiveView ? _activeView : null;
                _estimate.Text = new MonolithCheckService(_document, settings, view).Estimate().Text;
            }
            catch (Exception ex)
            {
                EvdefenLogger.Error("Сверка АР–КЖ: оценка времени", ex);
                _estimate.Text = "Оценка недоступна.";
            }
        }

        private void Accept()
        {
            // When validation fails, a message has already been shown and the window stays open.
            if (!ApplyUi(_settings, true)) return;
            DialogResult = true;
        }

        /// <summary>Переносит значения окна в объект настроек. strict — проверка перед запуском.</summary>
        private bool ApplyUi(MonolithCheckSettings target, bool strict)
        {
            var openingLinks = _openingItems.Where(i => i.IsChecked).Select(i => i.Id).ToList();
            // A link checked in both lists counts only as an opening link, e.g. link X checked
            // twice ends up in OpeningLinkNames alone.
            var links = _linkItems.Where(i => i.IsChecked).Select(i => i.Id).Where(l => !openingLinks.Contains(l)).ToList();
            var categories = _items.Where(i => i.IsChecked).Select(i => i.Id).ToList();

            // Start from the target's current numbers, so a field that fails to parse in
            // non-strict mode keeps its previous value.
            double hideThin = target.HideThinMm, hideSmall = target.HideSmallCm3, cubeMargin = target.CubeMarginMm, place = target.PlaceSizeMm;
            // Both thresholds must parse for either to be taken, and the single & still runs both
            // parses.
            bool numbersOk = TryNumber(_hideThin.Text, out double t) & TryNumber(_hideSmall.Text, out double s);
            bool cubeOk = TryNumber(_cubeMargin.Text, out double c);
            // The place size must also be at least 100 mm, e.g. 50 is rejected.
            bool placeOk = TryNumber(_placeSize.Text, out double p) && p >= 100;
            // The checks run in order and only the first failure is reported.
            if (strict)
            {
                if (links.Count == 0) { Warn("Отметьте хотя бы одну связь КЖ (не совпадающую с файлом отверстий)."); return false; }
                if (!numbersOk) { Warn("Пороги скрытия должны быть неотрицательными числами."); return false; }
                if (!cubeOk) { Warn("Припуск кубика — неотрицательное число."); return false; }
                if (!placeOk) { Warn("Размер места — число не меньше 100 мм."); return false; }
                if (categories.Count == 0) { Warn("Выберите хотя бы одну категорию."); return false; }
            }

            // In non-strict mode an invalid field is ignored, e.g. HideThin "abc" leaves 30.
            if (numbersOk) { hideThin = t; hideSmall = s; }
            if (cubeOk) cubeMargin = c;
            if (placeOk) place = p;
            target.LinkNames = links;
            // Clears the legacy single-link field so that LinkNames alone holds the choice.
            target.LinkName = null;
            target.OpeningLinkNames = openingLinks;
            // Marks the opening-link choice as saved, so the next opening uses the stored list
            // instead of the name match.
            target.OpeningLinksConfigured = true;
            target.CheckActiveView = _scopeView.IsChecked.GetValueOrDefault();
            target.Categories = categories;
            target.ParameterName = (_parameterName.Text ?? "").Trim();
            target.ParameterValue = (_parameterValue.Text ?? "").Trim();
            target.FilterLinkByParameter = _filterLink.IsChecked.GetValueOrDefault();
            target.ExcludedTypeNames = (_excluded.Text ?? "").Trim();
            target.MonolithMaterials = (_materials.Text ?? "").Trim();
            target.CubeMarginMm = cubeMargin;
            target.CubesCoverBothSides = _cubesBothSides.IsChecked.GetValueOrDefault();
            target.HideThinMm = hideThin;
            target.HideSmallCm3 = hideSmall;
            target.SkipTypesOfOtherGroups = _skipOtherGroups.IsChecked.GetValueOrDefault();
            target.PlaceSizeMm = place;
            return true;
        }

        private void Warn(string message) { MessageBox.Show(this, message, Title); }

        /// <summary>
        /// Accepts a comma or a dot as the decimal separator and rejects negatives, e.g. "1,5"
        /// gives 1.5, "-2" fails and null fails.
        /// </summary>
        private static bool TryNumber(string text, out double value) =>
            double.TryParse((text ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value) && value >= 0;

        /// <summary>Запись чекбокса в списке.</summary>
        internal sealed class CategoryItem
        {
            /// <summary>
            /// Id is the value stored in settings (link name or enum name); Name is only what the
            /// checkbox shows.
            /// </summary>
            public string Id { get; set; }
            public string Name { get; set; }
            public bool IsChecked { get; set; }
        }
    }
}
