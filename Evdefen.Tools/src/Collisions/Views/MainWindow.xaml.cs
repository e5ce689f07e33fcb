/*
 * Main window of the collisions tool. The constructor builds six pages once and wires their events
 * so that the clash page feeds data to the dashboard and analytics pages, and the dashboard,
 * analytics and settings pages route the user back to the clash page. Every page switch goes
 * through Show, which replaces the single content host, sets the title and checks the matching
 * tab. The constructor also sets up a guided tour whose steps point at controls inside the pages,
 * plus a hover-triggered mascot animation driven by a render-priority timer with a 15-second
 * cooldown.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evdefen.Commands.Collisions.Views.Pages;
using Evdefen.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Microsoft.Win32;
using System.Windows.Threading;

namespace Evdefen.Commands.Collisions.Views
    {
    public partial class MainWindow : Window
        {
        private readonly Autodesk.Revit.UI.UIApplication _uiApp;
        private readonly EvdefenSettings _settings;
        private readonly DashboardPage _dashboardPage;
        private readonly ClashPage _clashPage;
        private readonly ReportsPage _reportsPage;
        private readonly ComparisonPage _comparisonPage;
        private readonly AnalyticsPage _analyticsPage;
        private readonly SettingsPage _settingsPage;

        /// <summary>
        /// Created in InitializeMascot and stays null until then, which is why MascotMouseEnter
        /// checks it for null.
        /// </summary>
        private DispatcherTimer _mascotTimer;
        /// <summary>
        /// Holds eight frames. Index 0 is the resting frame, and indices 1 to 7 form the hover
        /// animation.
        /// </summary>
        private readonly System.Collections.Generic.List<BitmapSource> _mascotFrames = new System.Collections.Generic.List<BitmapSource>();
        /// <summary>
        /// Display time in milliseconds for each frame index. The tick loop starts at index 1, so
        /// entry 0 is never read and one animation lasts 140+140+380+430+260+160+600 = 2110 ms. The
        /// array must have at least as many entries as _mascotFrames.
        /// </summary>
        private readonly int[] _mascotFrameDurations = { 500, 140, 140, 380, 430, 260, 160, 600 };
        /// <summary>
        /// Start time of the last animation, used for the cooldown. MinValue lets the very first
        /// hover play at once.
        /// </summary>
        private DateTime _lastMascotAnimationUtc = DateTime.MinValue;
        /// <summary>
        /// Frame currently on screen. The tick handler compares it with the computed frame so it
        /// can skip redundant Source updates.
        /// </summary>
        private int _mascotFrameIndex = 0;
        /// <summary>
        /// Reference point for the tick handler: frames are chosen from time elapsed since this
        /// moment, not from a tick count.
        /// </summary>
        private DateTime _mascotAnimationStartedUtc = DateTime.MinValue;

        /// <summary>
        /// The combo always holds exactly one item. A null or whitespace title shows a placeholder
        /// and a tooltip explaining what still works without a project; a real title clears that
        /// tooltip.
        /// </summary>
        public void ShowProjectTitle(string title)
            {
            ProjectCombo.Items.Clear();
            ProjectCombo.Items.Add(string.IsNullOrWhiteSpace(title) ? "Проект не открыт" : title);
            ProjectCombo.SelectedIndex = 0;
            ProjectCombo.ToolTip = string.IsNullOrWhiteSpace(title)
                ? "Отчёты, статусы и аналитику можно смотреть без проекта. Чтобы перейти к элементам коллизии, откройте проект Revit"
                : null;
            }

        /// <summary>
        /// Construction order matters. Settings load before the pages that take them, and the clash
        /// page is built first because its report selector and loading panel are handed to the
        /// window and the dashboard. ConfigureTutorial runs last because its steps reference
        /// controls of pages that already exist.
        /// </summary>
        public MainWindow(Autodesk.Revit.UI.UIApplication uiApp)
            {
            InitializeComponent();
            _uiApp = uiApp;
            _settings = EvdefenSettings.Load();
            InitializeMascot();
            // The null-conditional chain passes null when no document is active, so
            // ShowProjectTitle shows its placeholder.
            ShowProjectTitle(_uiApp.ActiveUIDocument?.Document?.Title);
            _clashPage = new ClashPage(_uiApp, _settings);
            ReportSelectorHost.Content = _clashPage.TakeReportSelector();
            _dashboardPage = new DashboardPage(_clashPage.TakeLoadingPanel());
            _dashboardPage.ActivityRequested += OpenClashFromActivity;
            // Navigates to the clash page before asking it to list old clashes, so the result is
            // shown on screen.
            _dashboardPage.OldClashesRequested += () =>
            {
                Show(_clashPage, "Коллизии", CollisionsButton);
                _clashPage.ShowOldClashes();
            };
            // The dashboard holds no data source of its own: a refresh request goes to the clash
            // page, which pushes updates back through the two events below.
            _dashboardPage.RefreshRequested += _clashPage.RefreshRecentActivities;
            _clashPage.DashboardDataChanged += tests => _dashboardPage.Update(tests);
            _clashPage.RecentActivitiesChanged += activities => _dashboardPage.UpdateRecentActivities(activities);
            _reportsPage = new ReportsPage(_settings);
            _comparisonPage = new ComparisonPage(_settings);
            _analyticsPage = new AnalyticsPage();
            _analyticsPage.FilterRequested += OpenCollisionsWithFilter;
            // Analytics gets two separate feeds: one for all loaded reports and one for the
            // current report only.
            _clashPage.AnalyticsDataChanged += tests => _analyticsPage.UpdateAllReports(tests);
            _clashPage.CurrentReportDataChanged += tests => _analyticsPage.UpdateCurrentReport(tests);
            // Passing GetLoadedTests as a delegate lets the settings page read the clash page's
            // tests at the moment it needs them rather than a copy taken now.
            _settingsPage = new SettingsPage(_settings, _clashPage.GetLoadedTests);
            _settingsPage.DiagnosticRequested += OpenDiagnosticResults;
            _settingsPage.CorrectionsImported += _clashPage.RefreshImportedCorrections;
            // On close, four pages are disposed and the mascot timer is stopped. The
            // null-conditional call tolerates a timer that was never created.
            Closed += (s, args) =>
                {
                _comparisonPage.Dispose();
                _reportsPage.Dispose();
                _settingsPage.Dispose();
                _clashPage.Dispose();
                _mascotTimer?.Stop();
                };
            // The window opens on the dashboard.
            Show(_dashboardPage, "Главная", DashboardButton);
            ConfigureTutorial();
            }
        /// <summary>
        /// Setting IsChecked here keeps the tab strip in sync when navigation comes from code, such
        /// as tour steps or page events, rather than from a tab click.
        /// </summary>
        private void Show(object page, string title, RadioButton tab) { MainContent.Content = page; PageTitle.Text = title; tab.IsChecked = true; }
        /// <summary>
        /// Switches to the clash page before applying the filter, so the filtered list is visible
        /// as soon as it updates.
        /// </summary>
        private void OpenCollisionsWithFilter(string filter) { Show(_clashPage, "Коллизии", CollisionsButton); _clashPage.ApplySearchFilter(filter); }
        private void OpenClashFromActivity(string clashKey) { Show(_clashPage, "Коллизии", CollisionsButton); _clashPage.OpenClashByKey(clashKey); }
        private void OpenDiagnosticResults(string diagnosticKey) { Show(_clashPage, "Коллизии", CollisionsButton); _clashPage.ApplyDiagnosticFilter(diagnosticKey); }
        /// <summary>
        /// Unlike the other tabs, the dashboard is refreshed with the currently loaded tests and
        /// recent activities each time it is opened.
        /// </summary>
        private void DashboardClick(object sender, RoutedEventArgs e) { _dashboardPage.Update(_clashPage.GetLoadedTests()); _clashPage.RefreshRecentActivities(); Show(_dashboardPage, "Главная", DashboardButton); }
        /// <summary>
        /// Each tour step has a title, a text, the element to point at and an action that shows the
        /// page owning that element. The reports action also calls Activate, matching ReportsClick.
        /// </summary>
        private void ConfigureTutorial()
            {
            Action dashboard = () => Show(_dashboardPage, "Главная", DashboardButton);
            Action collisions = () => Show(_clashPage, "Коллизии", CollisionsButton);
            Action reports = () => { Show(_reportsPage, "Отчеты", ReportsButton); _reportsPage.Activate(); };
            Action comparison = () => Show(_comparisonPage, "Сравнение отчетов", ComparisonButton);
            Action analytics = () => Show(_analyticsPage, "Аналитика", AnalyticsButton);
            Action settings = () => Show(_settingsPage, "Настройки", SettingsButton);
            // Steps run in array order: sources in settings first, then loading on the dashboard,
            // the clash page, and then reports, comparison and analytics.
            _tour.Configure(
                this,
                _help,
                new[]
                {
                new GuidedTourStep("Настройки источников", "Перед загрузкой коллизий откройте «Настройки». Здесь задаётся, где " + EvdefenProduct.Name + " ищет отчёты каждого проекта и откуда при необходимости скачивает новые версии.", SettingsButton, settings),
                new GuidedTourStep("Проекты и локальные папки", "Каждая строка — отдельный проект. Укажите его название и корневую папку на компьютере или в сети. Внутри неё " + EvdefenProduct.Name + " ищет папки версий с именами вида 2026.07.21, содержащие отчёты HTML/XML. Без такой папки проект останется в списке, но выбрать версию для загрузки не получится. Колонка «Последняя версия» заполняется автоматически.", _settingsPage.ProjectsGrid, settings),
                new GuidedTourStep("Публичные архивы", "Колонка «Публичная ссылка на архивы» нужна только для скачивания с Яндекс Диска. Укажите ссылку на общедоступную папку, где лежат ZIP-файлы с именами дат, например 2026.07.21.zip. «Проверить обновления» сравнит их с локальными версиями, но ничего не скачает. «Скачать архивы» загрузит недостающие или изменённые ZIP выбранного проекта и распакует их в корневую папку.", _settingsPage.CheckArchivesButton, settings),
                new GuidedTourStep("Сохранение и перенос источников", "«Добавить» создаёт строку проекта, «Выбрать папку» заполняет локальный путь, «Удалить» убирает выбранную строку. После правок нажмите «Сохранить пути». «Экспорт» и «Импорт» переносят список проектов, путей и ссылок, но не сами отчёты; импорт заменит текущий список после подтверждения. «Импорт изменений» — отдельная команда для изменений коллизий.", _settingsPage.SourceActionsPanel, settings),
                new GuidedTourStep("Загрузка отчёта", "На главной странице выберите проект и самую новую папку версии в формате ГГГГ.ММ.ДД, затем нажмите «Загрузить». «Обновить» перечитывает папки, а команды «Отчёт» и «Папка» позволяют открыть данные вручную.", _dashboardPage.ImportHost, dashboard),
                new GuidedTourStep("Последние изменения", "Главная страница показывает сводку, прогресс и две независимые истории: автоматические изменения статусов или назначений и обычные комментарии. Диапазон «с — по» ограничивает записи, а двойной щелчок открывает нужную коллизию.", MainContent, dashboard),
                new GuidedTourStep("Структура коллизий", "На вкладке «Коллизии» первый уровень — отчёт или тест Navisworks, второй — группа. Одиночные записи находятся в «Без группы». В строках видны имя, ось или слой, назначение и статус; щелчок по группе показывает её изображение.", CollisionsButton, collisions),
                new GuidedTourStep("Поиск и быстрые фильтры", "Поиск учитывает название, отчёт, группу, статус, назначение, координаты и данные обоих элементов. Символ «&» требует одновременного совпадения, после «|» задаются исключения. Enter запускает поиск. Фильтры «Мои», «Сегодня», «Новые», «Старые» и статус помогают сузить результат. Метка «Новая» — коллизия появилась с прошлой версии отчёта; серая, жёлтая или красная метка — сколько дней она висит неисправленной.", _clashPage.SearchBox, collisions),
                new GuidedTourStep("Массовая обработка", "Выбирайте несколько строк через Ctrl или диапазон через Shift. Изменение статуса либо назначения одной выбранной коллизии применяется ко всему выделению — перед операцией проверьте подсветку строк и итоговый счётчик.", _clashPage.CollisionsList, collisions),
                new GuidedTourStep("Выгрузка для смежников", "«Выгрузить…» сохраняет показанные коллизии — с учётом поиска и фильтров. Страница HTML: сводка и карточки с картинкой, элементами и последним комментарием, над коллизиями группы — её общий вид; открывается в браузере, а в PDF сохраняется печатью («Сохранить как PDF»). Книга Excel: строка на коллизию с картинкой и цветным статусом, над группой — строка с её общим видом; фильтры, закреплённая шапка и листы «Сводка по тестам» и «Комментарии». Формат выбирается в окне сохранения.", _clashPage.ExportListButton, collisions),
                new GuidedTourStep("Карточка коллизии", "Справа находятся изображение, точка конфликта, ось и слой, а также сведения об обоих элементах. ID можно выделить и скопировать через Ctrl+C либо сразу скопировать правой кнопкой. Ниже сохраняются комментарии и история действий.", _clashPage.ClashImage, collisions),
                new GuidedTourStep("Переход в Revit", "«Изолировать» находит элементы в активном документе и связях, сбрасывает предыдущую временную изоляцию и приближает результат. «3D обрезка» создаёт персональный вид по геометрии, габаритам или точке конфликта; «3D всей группы» собирает элементы текущей группы.", _clashPage.ClashActionsPanel, collisions),
                new GuidedTourStep("Отчёты", "Раздел показывает динамику статусов по датам, карточки показателей и диаграмму. Можно переключать общую динамику, проверку или раздел, обновлять исходные данные и выгружать таблицы с диаграммами в Excel.", ReportsButton, reports),
                new GuidedTourStep("Сравнение", "Выберите две версии и нажмите «Сравнить». Отрицательная разница означает уменьшение числа коллизий, положительная — рост; отсутствующий в одной версии отчёт считается нулевым.", ComparisonButton, comparison),
                new GuidedTourStep("Аналитика", "Аналитику можно строить по текущему отчёту или выбранным отчётам папки. Доступны сводка, разделы, уровни, категории, пересечения категорий, семейства и пары дисциплин.", AnalyticsButton, analytics)
                },
                null);
            }
        /// <summary>
        /// Loads eight frames from pack resources. OnLoad caching decodes each image immediately
        /// and Freeze makes it read-only, so the frames can be reused for every animation. The
        /// timer is only created here; MascotMouseEnter starts it.
        /// </summary>
        private void InitializeMascot()
            {
            // The count of 8 is fixed here and must match _mascotFrameDurations, which the tick
            // loop indexes by frame number.
            for (int i = 0; i < 8; i++)
                {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new System.Uri("pack://application:,,,/Evdefen.Tools;component/Resources/Animations/raccoon-white-pocket-frame-" + i + ".png", System.UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                _mascotFrames.Add(image);
                }
            MascotImage.Source = _mascotFrames[0];
            // A 40 ms interval gives about 25 ticks per second, far finer than the shortest 140 ms
            // frame, so frame changes land close to their scheduled time.
            _mascotTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher) { Interval = TimeSpan.FromMilliseconds(40) };
            _mascotTimer.Tick += MascotAnimationTick;
            }

        /// <summary>
        /// Ignores the hover if the timer was never created, an animation is already running, or
        /// fewer than 15 seconds have passed since the last one started. Otherwise it starts at
        /// frame 1 and makes the image visible.
        /// </summary>
        private void MascotMouseEnter(object sender, MouseEventArgs e)
            {
            if (_mascotTimer == null || _mascotTimer.IsEnabled || DateTime.UtcNow - _lastMascotAnimationUtc < TimeSpan.FromSeconds(15))
                {
                return;
                }
            _lastMascotAnimationUtc = DateTime.UtcNow;
            _mascotAnimationStartedUtc = DateTime.UtcNow;
            _mascotFrameIndex = 1;
            MascotImage.Visibility = Visibility.Visible;
            MascotImage.Source = _mascotFrames[_mascotFrameIndex];
            _mascotTimer.Start();
            }

        /// <summary>
        /// Finds the frame by subtracting each duration from the elapsed time, so a late tick skips
        /// frames instead of slowing the animation. At 300 ms elapsed, 300−140=160 moves to frame
        /// 2, then 160−140=20 moves to frame 3, and 20&lt;380 stops the loop, so frame 3 is shown.
        /// </summary>
        private void MascotAnimationTick(object sender, EventArgs e)
            {
            double elapsed = (DateTime.UtcNow - _mascotAnimationStartedUtc).TotalMilliseconds;
            int nextFrame = 1;
            while (nextFrame < _mascotFrames.Count && elapsed >= _mascotFrameDurations[nextFrame])
                {
                elapsed -= _mascotFrameDurations[nextFrame];
                nextFrame++;
                }
            // Once all 2110 ms have passed, nextFrame reaches 8. The timer stops, the resting
            // frame is restored and the image is hidden until the next hover.
            if (nextFrame >= _mascotFrames.Count)
                {
                _mascotTimer.Stop();
                _mascotFrameIndex = 0;
                MascotImage.Source = _mascotFrames[0];
                MascotImage.Visibility = Visibility.Hidden;
                return;
                }
            // Most ticks fall inside the same frame, so Source is only reassigned when the frame
            // actually changes.
            if (_mascotFrameIndex == nextFrame)
                {
                return;
                }
            _mascotFrameIndex = nextFrame;
            MascotImage.Source = _mascotFrames[nextFrame];
            }

        /// <summary>
        /// Tab click handlers each show their page. The reports tab also calls Activate on its
        /// page.
        /// </summary>
        private void CollisionsClick(object sender,RoutedEventArgs e){Show(_clashPage,"Коллизии",CollisionsButton);}
        private void ReportsClick(object sender,RoutedEventArgs e){Show(_reportsPage,"Отчеты",ReportsButton);_reportsPage.Activate();}
        private void ComparisonClick(object sender,RoutedEventArgs e){Show(_comparisonPage,"Сравнение отчетов",ComparisonButton);}
        private void AnalyticsClick(object sender,RoutedEventArgs e){Show(_analyticsPage,"Аналитика",AnalyticsButton);}
        private void SettingsClick(object sender,RoutedEventArgs e){Show(_settingsPage,"Настройки",SettingsButton);}
        }
    }
