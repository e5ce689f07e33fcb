/*
 * Hosts the update and preferences window: it loads the saved update-check flags into checkboxes,
 * wires appearance choices, shows the change log and logo, lists cloud devices and installable
 * versions, and plays an achievement card animation. Theme, corner and custom-colour changes are
 * applied at once and then close the window through RequestReopen, which sets ReopenRequested for
 * whoever shows it. Save runs on every close path, and the Closed handler also cancels the version
 * search through _versionLoading. Achievement clicks move through PlayAchievementAnimation,
 * RevealAchievement, hologram tracking and HideAchievementAnimation, with _achievementRevealed
 * deciding which step a click triggers.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using Evdefen.UI;
using Evdefen.Commands.Collisions;

namespace Evdefen.Commands.Updates
{
    internal sealed partial class UpdateSettingsWindow : Window
    {
        /// <summary>
        /// Native handle of the host window. It becomes this window's owner and is passed to the
        /// interactive update check after this window has closed. IntPtr.Zero means no owner.
        /// </summary>
        readonly IntPtr _owner;
        /// <summary>
        /// Document handed to the warning check the first time the achievements tab is opened.
        /// </summary>
        readonly Autodesk.Revit.DB.Document _achievementDocument;
        /// <summary>
        /// Parent token for the version search. Closed cancels and disposes it so a pending search
        /// stops with the window. LoadVersionsAsync links a 15 second timeout to it.
        /// </summary>
        readonly CancellationTokenSource _versionLoading = new CancellationTokenSource();
        /// <summary>
        /// False from PlayAchievementAnimation until the first card click calls RevealAchievement.
        /// A card click reveals only while it is false. An overlay click hides and pointer moves
        /// tilt the card only while it is true.
        /// </summary>
        bool _achievementRevealed;
        /// <summary>
        /// Set before the checks run, so the achievement checks happen at most once per window,
        /// even when they throw.
        /// </summary>
        bool _achievementCheckStarted;

        /// <summary>
        /// Set only by RequestReopen, so a close caused by a palette change can be told apart from
        /// an ordinary close.
        /// </summary>
        internal bool ReopenRequested { get; private set; }

        public UpdateSettingsWindow(IntPtr owner, Autodesk.Revit.DB.Document achievementDocument)
        {
            InitializeComponent();
            // Caps the designed height at the work area minus 20 px so the window fits on short
            // screens; e.g. on a 700 px work area a 900 px window becomes 680 px.
            Height = Math.Min(Height, SystemParameters.WorkArea.Height - 20);
            _owner = owner;
            _achievementDocument = achievementDocument;
            // The native owner keeps this WPF window tied to the host window; it is skipped when
            // no handle was given.
            if (owner != IntPtr.Zero) new WindowInteropHelper(this) { Owner = owner };
            var settings = UpdateCheckSettings.Load();
            _startup.IsChecked = settings.CheckAtStartup;
            _shutdown.IsChecked = settings.CheckAtShutdown;
            var shell = EvdefenProduct.Shell;
            // The tester checkbox is shown only when both delegates exist. Each toggle writes
            // through immediately instead of waiting for Save.
            if (shell.GetTesterMode != null && shell.SetTesterMode != null)
            {
                _tester.IsChecked = shell.GetTesterMode();
                _tester.Checked += (s, e) => shell.SetTesterMode(true);
                _tester.Unchecked += (s, e) => shell.SetTesterMode(false);
            }
            else _tester.Visibility = Visibility.Collapsed;
            // The current theme is selected before the handler below is attached, so this initial
            // selection does not trigger a reopen.
            _theme.ItemsSource = EvdefenPalette.Themes; _theme.SelectedItem = EvdefenPalette.Current;
            _theme.SelectionChanged += (s, e) =>
            {
                var t = _theme.SelectedItem as EvdefenPaletteTheme;
                // Ignores a cleared selection and re-picking the active theme, so only a real
                // change reapplies the palette and closes the window.
                if (t == null || t.Id == EvdefenPalette.Current.Id) return;
                EvdefenPalette.Apply(t.Id); RequestReopen();
            };
            _square.IsChecked = EvdefenPalette.SquareCorners;
            // Corner style is stored on click and needs the same reopen as a theme change.
            _square.Click += (s, e) => { EvdefenPalette.SquareCorners = _square.IsChecked == true; RequestReopen(); };
            InitializeCustomTheme();
            // The extra action button appears only when the shell supplies an action. Its status
            // line is refreshed after each click.
            if (shell.ExtraAction != null)
            {
                _extraAction.Content = shell.ExtraActionText;
                _extraAction.Visibility = Visibility.Visible;
                _extraAction.Click += (s, e) => { shell.ExtraAction(this); UpdateExtraStatus(); };
                UpdateExtraStatus();
            }
            // SelectionChanged is a routed event, so changes in nested selectors bubble up to the
            // tab control; the OriginalSource check keeps only real tab switches. Each visit to
            // the sync tab reloads the device list.
            _tabs.SelectionChanged += (s, e) => { if (e.OriginalSource == _tabs && _tabs.SelectedItem == _syncTab) LoadDevicesAsync(); };
            _accountName.Text = EvdefenProduct.Name;
            _installed.Text = "Установлена версия " + EvdefenProduct.Version;
            _changes.ItemsSource = shell.ChangeLog;
            // Shows the still logo at once; InitializeLogo may later replace it with the animated
            // one.
            InitializeStaticLogo();
            _achievements.ItemsSource = EvdefenUsageTracker.Achievements();
            // A second handler on the same event, kept separate so the achievement check can be
            // async.
            _tabs.SelectionChanged += AchievementTabChanged;
            UpdateAchievementToggle();
            // The preview event sees the click even if a row's own elements handle the mouse-up.
            _achievements.PreviewMouseLeftButtonUp += AchievementRowClick;
            // The first click on the card flips it. Marking the click handled stops it from
            // bubbling to handlers on parent elements.
            _achievementCard.MouseLeftButtonUp += (s, e) =>
            {
                if (!_achievementRevealed) RevealAchievement();
                e.Handled = true;
            };
            _achievementOverlay.MouseLeftButtonUp += (s, e) => { if (_achievementRevealed) HideAchievementAnimation(); };
            _achievementOverlay.MouseMove += (s, e) =>
                MoveAchievementHologram(e.GetPosition(_achievementCard));
            _toggleAchievements.Click += (s, e) => ToggleAchievements();
            _resetAchievements.Click += (s, e) => ResetAchievements();
            _installVersion.Click += (s, e) => InstallSelectedVersion();
            // Settings are saved before closing, and the interactive check then runs against the
            // host handle, because this window is gone by then.
            _check.Click += (s, e) => { Save(); Close(); UpdateCommand.StartInteractiveCheck(_owner); };
            _close.Click += (s, e) => { Save(); Close(); };
            // The overlay is pre-laid out as soon as the window loads. The animated logo is
            // deferred to ContextIdle so GIF decoding waits until the window has rendered.
            Loaded += (s, e) =>
            {
                PrepareAchievementAnimation();
                Dispatcher.BeginInvoke(new Action(InitializeLogo), DispatcherPriority.ContextIdle);
            };
            // LoadVersionsAsync catches its own exceptions, so this async void handler cannot
            // fault.
            Loaded += async (s, e) => await LoadVersionsAsync();
            // Cancel stops an unfinished version search before its source is disposed. Save here
            // also covers closing from the title bar.
            Closed += (s, e) => { _versionLoading.Cancel(); _versionLoading.Dispose(); Save(); };
        }

        /// <summary>
        /// Runs its body only on the first switch to the achievements tab. When achievements are
        /// enabled, it checks the document's warnings and awaits the journal refresh, then rebinds
        /// the list if the window is still loaded. A failure is logged at info level and, since the
        /// flag is already set, not retried in this window.
        /// </summary>
        private async void AchievementTabChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_tabs.SelectedItem != _achievementsTab || _achievementCheckStarted) return;
            _achievementCheckStarted = true;
            try
            {
                if (AchievementPreferences.Enabled)
                {
                    RevitAchievementTracker.CheckWarnings(_achievementDocument);
                    await RevitAchievementTracker.RefreshCompletedJournalsAsync();
                }
                if (IsLoaded) _achievements.ItemsSource = EvdefenUsageTracker.Achievements();
            }
            catch (Exception ex) { EvdefenLogger.Info("Фоновая проверка достижений пропущена: " + ex.Message); }
        }

        /// <summary>
        /// Refreshes the extra status line and reloads devices only if the sync tab is the visible
        /// one.
        /// </summary>
        internal void RefreshExtraStatus()
        {
            UpdateExtraStatus();
            if (_tabs.SelectedItem == _syncTab) LoadDevicesAsync();
        }

        /// <summary>
        /// Parses the text with the invariant culture. AssumeUniversal treats a value without an
        /// offset as UTC, and AdjustToUniversal keeps the result in UTC, so ToLocalTime shifts it
        /// exactly once. The result is formatted day.month.year hour:minute in the current culture.
        /// Null or unparsable text yields a dash.
        /// </summary>
        private static string DeviceDate(string iso)
        {
            DateTime t;
            return DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out t)
                ? t.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture) : "—";
        }

        /// <summary>
        /// Clears the list and shows the note line before anything else, so stale rows never stay
        /// visible. Returns the sign-in prompt when there is no connection or the service returns
        /// null. A 15 second token bounds the request. Any exception, including that timeout, ends
        /// with the network error note.
        /// </summary>
        private async System.Threading.Tasks.Task LoadDevicesAsync()
        {
            _devices.ItemsSource = null;
            _devicesNote.Visibility = Visibility.Visible;
            if (!Evdefen.Cloud.EvdefenCloudService.IsConnected)
            {
                _devicesNote.Text = "Войдите в профиль, чтобы увидеть компьютеры.";
                return;
            }
            _devicesNote.Text = "Загружаем список…";
            try
            {
                using (var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    var devices = await Evdefen.Cloud.EvdefenCloudService.GetDevicesAsync(timeout.Token);
                    if (devices == null) { _devicesNote.Text = "Войдите в профиль, чтобы увидеть компьютеры."; return; }
                    // A blank or whitespace name gets a placeholder title. Both timestamps go
                    // through DeviceDate. The Current flag turns into the badge visibility for the
                    // row of this machine.
                    var rows = devices.Select(d => new DeviceRow
                    {
                        Title = string.IsNullOrWhiteSpace(d.Name) ? "Компьютер без названия" : d.Name,
                        Detail = "Вход: " + DeviceDate(d.CreatedAt) + " · был в сети: " + DeviceDate(d.LastSeenAt),
                        ThisBadge = d.Current ? Visibility.Visible : Visibility.Collapsed
                    }).ToList();
                    _devices.ItemsSource = rows;
                    // The note is hidden only when there are rows; an empty list keeps it visible
                    // with the empty-list text.
                    _devicesNote.Visibility = rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
                    if (rows.Count == 0) _devicesNote.Text = "Список пока пуст.";
                }
            }
            catch (Exception)
            {
                _devicesNote.Text = "Не удалось загрузить список. Проверьте интернет.";
            }
        }

        void UpdateExtraStatus()
        {
            // A missing delegate or a null result both give an empty status. An exception is
            // logged and also clears the text.
            try { _extraStatus.Text = EvdefenProduct.Shell.ExtraActionStatus?.Invoke() ?? ""; }
            catch (Exception ex) { _extraStatus.Text = ""; EvdefenLogger.Info("Статус в окне обновления: " + ex.Message); }
            // Blank text collapses the line instead of leaving an empty gap.
            _extraStatus.Visibility = string.IsNullOrWhiteSpace(_extraStatus.Text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The close is queued through BeginInvoke so the selection or click handler that called
        /// this finishes before the window closes. Save runs first so the update flags are not
        /// lost.
        /// </summary>
        void RequestReopen()
        {
            ReopenRequested = true;
            Dispatcher.BeginInvoke(new Action(() => { Save(); Close(); }));
        }

        void InitializeCustomTheme()
        {
            // The custom panel is visible only while the palette id is "custom". Index 1 of the
            // base combo means dark and 0 means light.
            _customPanel.Visibility = EvdefenPalette.Current.Id == "custom" ? Visibility.Visible : Visibility.Collapsed;
            _customBase.SelectedIndex = EvdefenPalette.CustomIsDark == true ? 1 : 0;
            var color = EvdefenPalette.CustomPrimary;
            _customSwatch.Background = new SolidColorBrush(color);
            _customHex.Text = EvdefenPalette.Hex(color);
            // Attached after the initial index is set, so setup does not fire it. An index of -1,
            // or one matching the stored base, returns early. E.g. stored dark, user picks index
            // 0: false differs from true, so the palette becomes light with the same primary
            // colour.
            _customBase.SelectionChanged += (s, e) =>
            {
                if (_customBase.SelectedIndex < 0 || (_customBase.SelectedIndex == 1) == EvdefenPalette.CustomIsDark) return;
                EvdefenPalette.SetCustom(_customBase.SelectedIndex == 1, EvdefenPalette.CustomPrimary);
                RequestReopen();
            };
            _customColor.Click += (s, e) =>
            {
                var current = EvdefenPalette.CustomPrimary;
                // WinForms colour dialog opened fully expanded and seeded with the current primary
                // colour's RGB channels.
                using (var dialog = new System.Windows.Forms.ColorDialog())
                {
                    dialog.AllowFullOpen = true; dialog.FullOpen = true; dialog.AnyColor = true;
                    dialog.Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B);
                    // Wrapping this window's handle in a NativeWindow gives the WinForms dialog an
                    // owner, so it opens modal to this window. The handle is released in finally
                    // even when the dialog is cancelled.
                    var owner = new System.Windows.Forms.NativeWindow();
                    owner.AssignHandle(new WindowInteropHelper(this).Handle);
                    // Cancelling returns before any palette change; the using block still disposes
                    // the dialog.
                    try { if (dialog.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return; }
                    finally { owner.ReleaseHandle(); }
                    // Keeps the current light or dark base and replaces only the primary colour,
                    // converting back from the WinForms colour.
                    EvdefenPalette.SetCustom(EvdefenPalette.CustomIsDark, Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B));
                    RequestReopen();
                }
            };
        }

        /// <summary>
        /// Picks the dark GIF when the palette is dark and a dark path exists, otherwise the normal
        /// one. An empty path falls back to the still logo. The GIF is decoded, shown from its
        /// first frame and advanced by a timer that plays it once. Any exception along the way,
        /// including the two thrown here, ends in the still logo.
        /// </summary>
        void InitializeLogo()
        {
            try
            {
                string logoPath = EvdefenPalette.IsDark && !string.IsNullOrEmpty(EvdefenProduct.Shell.AnimatedLogoDark)
                    ? EvdefenProduct.Shell.AnimatedLogoDark : EvdefenProduct.Shell.AnimatedLogo;
                if (string.IsNullOrEmpty(logoPath))
                {
                    InitializeStaticLogo();
                    return;
                }
                var resource = Application.GetResourceStream(new Uri(logoPath, UriKind.Absolute));
                if (resource == null)
                    throw new InvalidOperationException("Не найден ресурс анимации " + EvdefenProduct.Name + ".");
                GifBitmapDecoder decoder;
                // BitmapCacheOption.OnLoad decodes all frames while the stream is open, so
                // disposing the stream here leaves the frames usable.
                using (resource.Stream)
                {
                    decoder = new GifBitmapDecoder(
                        resource.Stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                }
                if (decoder.Frames.Count == 0)
                    throw new InvalidOperationException("Анимация " + EvdefenProduct.Name + " не содержит кадров.");

                var control = _logo;
                control.Source = decoder.Frames[0];
                // One frame every 55 ms at render priority; e.g. a 20-frame GIF needs 19 ticks,
                // about 1.05 s.
                var timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(55) };
                int frame = 0;
                bool started = false;
                timer.Tick += (sender, args) =>
                {
                    // Stops on the last frame rather than looping; a one-frame GIF stops on the
                    // first tick.
                    if (frame >= decoder.Frames.Count - 1)
                    {
                        timer.Stop();
                        return;
                    }
                    control.Source = decoder.Frames[++frame];
                };
                // The started flag keeps a later Loaded from restarting playback, so the animation
                // plays only once. Unloaded stops the timer.
                control.Loaded += (sender, args) => { if (!started) { started = true; timer.Start(); } };
                control.Unloaded += (sender, args) => timer.Stop();
                // This method runs after the window has loaded, so the logo is usually loaded
                // already and starts here.
                if (control.IsLoaded && !started) { started = true; timer.Start(); }
            }
            catch { InitializeStaticLogo(); }
        }

        /// <summary>
        /// Same dark or normal choice as the animated logo. Errors are swallowed, so a bad path
        /// leaves the current image unchanged.
        /// </summary>
        void InitializeStaticLogo()
        {
            try
            {
                string path = EvdefenPalette.IsDark && !string.IsNullOrEmpty(EvdefenProduct.Shell.LogoDark)
                    ? EvdefenProduct.Shell.LogoDark : EvdefenProduct.Shell.Logo;
                if (!string.IsNullOrEmpty(path))
                    _logo.Source = new BitmapImage(new Uri(path, UriKind.Absolute));
            }
            catch { }
        }

        /// <summary>
        /// Persists only the two update-check flags; the other preferences in this window are
        /// stored when they change.
        /// </summary>
        void Save()
        {
            new UpdateCheckSettings
            {
                CheckAtStartup = _startup.IsChecked == true,
                CheckAtShutdown = _shutdown.IsChecked == true
            }.Save();
        }

        /// <summary>
        /// Asks for confirmation first. The UTC time is taken before either reset and passed to the
        /// Revit tracker. The list is then rebound so it shows the cleared state.
        /// </summary>
        void ResetAchievements()
        {
            if (MessageBox.Show(this, "Удалить локальную статистику запусков и сбросить достижения?",
                "Достижения " + EvdefenProduct.Name, MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes) return;
            var since = DateTime.UtcNow;
            EvdefenUsageTracker.Reset();
            RevitAchievementTracker.Reset(since);
            _achievements.ItemsSource = EvdefenUsageTracker.Achievements();
        }

        /// <summary>
        /// Flips the stored preference, then updates the button text and rebinds the rows so both
        /// reflect the new state.
        /// </summary>
        void ToggleAchievements()
        {
            AchievementPreferences.SetEnabled(!AchievementPreferences.Enabled);
            UpdateAchievementToggle();
            _achievements.ItemsSource = EvdefenUsageTracker.Achievements();
        }

        /// <summary>
        /// Button text and tooltip describe the action that the next click would take.
        /// </summary>
        void UpdateAchievementToggle()
        {
            _toggleAchievements.Content = AchievementPreferences.Enabled ? "Отключить достижения" : "Включить достижения";
            _toggleAchievements.ToolTip = AchievementPreferences.Enabled
                ? "Остановить учёт действий Revit и " + EvdefenProduct.Name + ". Накопленная статистика сохранится."
                : "Возобновить учёт достижений с текущего сеанса.";
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element to the first element whose DataContext
        /// is an achievement row. The walk stops at that row either way, but only earned rows play
        /// the card animation.
        /// </summary>
        void AchievementRowClick(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            while (source != null)
            {
                if (source is FrameworkElement element && element.DataContext is AchievementRow row)
                {
                    if (row.Earned) PlayAchievementAnimation(row);
                    return;
                }
                source = System.Windows.Media.VisualTreeHelper.GetParent(source);
            }
        }

        /// <summary>
        /// TextBlock sparkles get the colour as foreground and Shape sparkles as fill. Other
        /// element types are left unchanged.
        /// </summary>
        static void SetSparkleColor(FrameworkElement sparkle, Color color)
        {
            var brush = new SolidColorBrush(color);
            if (sparkle is TextBlock text) text.Foreground = brush;
            if (sparkle is Shape shape) shape.Fill = brush;
        }

        /// <summary>
        /// Parses the row's rarity and medal colour strings and paints the face, back, glows, flash
        /// gradient, shine and sparkles with them and with two tints derived by Mix. It then resets
        /// the card to its hidden back side, slightly shrunk, and starts the fade-in, breathing
        /// scale and wobble. These idle animations run until RevealAchievement replaces them.
        /// </summary>
        void PlayAchievementAnimation(AchievementRow row)
        {
            var rarityColor = (Color)System.Windows.Media.ColorConverter.ConvertFromString(row.RarityColor);
            var medalColor = (Color)System.Windows.Media.ColorConverter.ConvertFromString(row.RarityBackground);
            _achievementRarity.Text = "✦  " + row.RarityName + "  ✦";
            _achievementRarity.Foreground = new SolidColorBrush(rarityColor);
            _achievementTitle.Text = row.DisplayName;
            _achievementDescription.Text = row.DisplayDescription;
            _achievementGlyph.Text = row.DisplayIconGlyph;
            _achievementGlyph.Foreground = new SolidColorBrush(rarityColor);
            _achievementObtained.Foreground = new SolidColorBrush(rarityColor);
            _achievementMedal.Background = new SolidColorBrush(medalColor);
            _achievementMedal.BorderBrush = new SolidColorBrush(rarityColor);
            _achievementCard.BorderBrush = new SolidColorBrush(rarityColor);
            // Alphas of 88 and 160 out of 255 make the outer glow fainter than the inner one.
            _achievementGlow.BorderBrush = new SolidColorBrush(Color.FromArgb(88, rarityColor.R, rarityColor.G, rarityColor.B));
            _achievementInnerGlow.BorderBrush = new SolidColorBrush(Color.FromArgb(160, rarityColor.R, rarityColor.G, rarityColor.B));
            // 62% toward white or black; e.g. rarity colour (200,100,0) gives bright (234,196,158)
            // and deep (76,38,0).
            var bright = Mix(rarityColor, Colors.White, 0.62);
            var deep = Mix(rarityColor, Colors.Black, 0.62);
            // The flash gradient runs from an opaque bright core through a semi-opaque middle to a
            // transparent edge.
            _achievementFlashCore.Color = Color.FromArgb(255, bright.R, bright.G, bright.B);
            _achievementFlashMid.Color = Color.FromArgb(190, rarityColor.R, rarityColor.G, rarityColor.B);
            _achievementFlashEdge.Color = Color.FromArgb(0, rarityColor.R, rarityColor.G, rarityColor.B);
            SetSparkleColor(_sparkle1, rarityColor);
            SetSparkleColor(_sparkle2, bright);
            SetSparkleColor(_sparkle3, rarityColor);
            SetSparkleColor(_sparkle4, bright);
            SetSparkleColor(_sparkle5, medalColor);
            SetSparkleColor(_sparkle6, rarityColor);
            SetSparkleColor(_sparkle7, bright);
            SetSparkleColor(_sparkle8, rarityColor);
            _achievementShineStart.Color = Color.FromArgb(0, bright.R, bright.G, bright.B);
            _achievementShineCenter.Color = Color.FromArgb(220, bright.R, bright.G, bright.B);
            _achievementShineEnd.Color = Color.FromArgb(0, rarityColor.R, rarityColor.G, rarityColor.B);
            _achievementCardBack.Background = new SolidColorBrush(deep);
            _achievementCardBack.BorderBrush = new SolidColorBrush(rarityColor);
            _achievementBackInnerBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(150, bright.R, bright.G, bright.B));
            _achievementBackGlyph.Foreground = new SolidColorBrush(rarityColor);
            _achievementBackRarity.Text = row.RarityName + " ДОСТИЖЕНИЕ";
            _achievementBackRarity.Foreground = new SolidColorBrush(bright);
            // Clearing the flag makes the next card click reveal. Hit testing lets the overlay
            // catch clicks. The back side shows while the face stays hidden.
            _achievementRevealed = false;
            _achievementOverlay.Visibility = Visibility.Visible;
            _achievementOverlay.IsHitTestVisible = true;
            _achievementOverlay.Opacity = 0;
            _achievementCardBack.Opacity = 1;
            _achievementFace.Opacity = 0;
            _achievementFlip.ScaleX = 1;
            _achievementScale.ScaleX = _achievementScale.ScaleY = 0.82;
            _achievementTilt.AngleX = _achievementTilt.AngleY = 0;
            _achievementShine.Opacity = 0;
            _achievementShineOffset.X = -140;
            _achievementOverlay.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
            // Breathes between 0.82 and 0.88, 820 ms each way, forever, until RevealAchievement
            // removes these animations.
            _achievementScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.82, 0.88, TimeSpan.FromMilliseconds(820))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase()
            });
            _achievementScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.82, 0.88, TimeSpan.FromMilliseconds(820))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase()
            });
            // Shakes -0.7, 0.7, -0.4, 0 degrees within 270 ms, then holds 0 until 1250 ms, so the
            // short shake repeats about every 1.25 s.
            var wobble = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
            wobble.KeyFrames.Add(new LinearDoubleKeyFrame(-0.7, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            wobble.KeyFrames.Add(new LinearDoubleKeyFrame(0.7, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))));
            wobble.KeyFrames.Add(new LinearDoubleKeyFrame(-0.4, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180))));
            wobble.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(270))));
            wobble.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1250))));
            _achievementRotation.BeginAnimation(RotateTransform.AngleProperty, wobble);
            _achievementGlow.Opacity = 0.68;
        }

        /// <summary>
        /// Replaces the idle animations with a one-shot sequence measured from the click: flash 0
        /// to 720 ms, flip and grow from 650 ms, shine from 980 ms, and sparkles starting between
        /// 120 and 570 ms. The flip narrows to 0.03 at 650+520 = 1170 ms, and the swap timer fires
        /// at 1160 ms, so the back-to-face swap happens while the card is nearly edge-on.
        /// </summary>
        private void RevealAchievement()
        {
            _achievementRevealed = true;
            // A null animation removes the running one, so the local values set next take effect.
            _achievementScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            _achievementScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            _achievementRotation.BeginAnimation(RotateTransform.AngleProperty, null);
            _achievementScale.ScaleX = _achievementScale.ScaleY = 0.88;
            _achievementRotation.Angle = 0;
            _achievementFlashScale.ScaleX = _achievementFlashScale.ScaleY = 0.2;
            // Opacity rises to 0.95 in 140 ms, holds until 520 ms, then fades out by 720 ms.
            var flash = new DoubleAnimationUsingKeyFrames();
            flash.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            flash.KeyFrames.Add(new EasingDoubleKeyFrame(0.95, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(140)),
                new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            flash.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.95, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520))));
            flash.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(720)),
                new QuadraticEase { EasingMode = EasingMode.EaseIn }));
            _achievementFlash.BeginAnimation(OpacityProperty, flash);
            // The flash grows from 0.2 to 8 times its size in 420 ms while it fades.
            _achievementFlashScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(0.2, 8, TimeSpan.FromMilliseconds(420)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            _achievementFlashScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(0.2, 8, TimeSpan.FromMilliseconds(420)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            // After the 650 ms begin time, ScaleX squeezes to 0.03 in 520 ms and opens back to 1
            // by 1080 ms.
            var flip = new DoubleAnimationUsingKeyFrames();
            flip.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            flip.KeyFrames.Add(new EasingDoubleKeyFrame(0.03, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520)),
                new CubicEase { EasingMode = EasingMode.EaseIn }));
            flip.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1080)),
                new CubicEase { EasingMode = EasingMode.EaseOut }));
            flip.BeginTime = System.TimeSpan.FromMilliseconds(650);
            _achievementFlip.BeginAnimation(ScaleTransform.ScaleXProperty, flip);
            // Grows from 0.88 to 1 with a slight BackEase overshoot over the same span as the
            // flip.
            _achievementScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(0.88, 1, TimeSpan.FromMilliseconds(1080))
                { BeginTime = System.TimeSpan.FromMilliseconds(650),
                  EasingFunction = new BackEase { Amplitude = 0.35, EasingMode = EasingMode.EaseOut } });
            _achievementScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(0.88, 1, TimeSpan.FromMilliseconds(1080))
                { BeginTime = System.TimeSpan.FromMilliseconds(650),
                  EasingFunction = new BackEase { Amplitude = 0.35, EasingMode = EasingMode.EaseOut } });
            // A one-shot timer that stops itself on its first tick, then hides the back and shows
            // the face.
            var swap = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1160) };
            swap.Tick += (s, e) =>
            {
                swap.Stop();
                _achievementCardBack.Opacity = 0;
                _achievementFace.Opacity = 1;
            };
            swap.Start();
            // The shine brightens to 0.85 in 160 ms and fades back. Its sweep runs from -140 to
            // 360 over 620 ms, starting at 980 ms.
            _achievementShine.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 0.85, TimeSpan.FromMilliseconds(160))
            { BeginTime = System.TimeSpan.FromMilliseconds(1050), AutoReverse = true });
            _achievementShineOffset.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                new DoubleAnimation(-140, 360, TimeSpan.FromMilliseconds(620))
                { BeginTime = System.TimeSpan.FromMilliseconds(980),
                  EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            _achievementGlow.Opacity = 0.82;
            // Arguments are the start delay in ms and the final x and y offsets of each sparkle.
            AnimateSparkle(_sparkle1, _sparkleMove1, 120, -24, -32);
            AnimateSparkle(_sparkle2, _sparkleMove2, 230, 28, -24);
            AnimateSparkle(_sparkle3, _sparkleMove3, 370, -30, 22);
            AnimateSparkle(_sparkle4, _sparkleMove4, 480, 30, 28);
            AnimateSparkle(_sparkle5, _sparkleMove5, 190, -38, 2);
            AnimateSparkle(_sparkle6, _sparkleMove6, 320, 40, -4);
            AnimateSparkle(_sparkle7, _sparkleMove7, 450, -12, -35);
            AnimateSparkle(_sparkle8, _sparkleMove8, 570, 15, 34);
        }

        /// <summary>
        /// Works only after the reveal and while the pointer is inside the card. It stops the shine
        /// sweep and pins a faint shine 48 px left of the pointer. The pointer position is
        /// normalised to -0.5 to 0.5 on each axis and turned into small skews and a rotation. E.g.
        /// right edge at mid-height gives x=0.5, y=0: skew Y 1.2°, rotation 0.8°, skew X 0. Each
        /// animation starts from the current animated value, so quick moves chain smoothly.
        /// </summary>
        void MoveAchievementHologram(Point point)
        {
            if (!_achievementRevealed || point.X < 0 || point.Y < 0 ||
                point.X > _achievementCard.ActualWidth || point.Y > _achievementCard.ActualHeight) return;
            _achievementShine.BeginAnimation(OpacityProperty, null);
            _achievementShineOffset.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            _achievementShine.Opacity = 0.32;
            _achievementShineOffset.X = point.X - 48;
            var x = point.X / _achievementCard.ActualWidth - 0.5;
            var y = point.Y / _achievementCard.ActualHeight - 0.5;
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            _achievementTilt.BeginAnimation(SkewTransform.AngleXProperty,
                new DoubleAnimation(_achievementTilt.AngleX, -y * 3.2, TimeSpan.FromMilliseconds(120)) { EasingFunction = ease });
            _achievementTilt.BeginAnimation(SkewTransform.AngleYProperty,
                new DoubleAnimation(_achievementTilt.AngleY, x * 2.4, TimeSpan.FromMilliseconds(120)) { EasingFunction = ease });
            _achievementRotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(_achievementRotation.Angle, x * 1.6, TimeSpan.FromMilliseconds(120)) { EasingFunction = ease });
        }

        /// <summary>
        /// Hit testing is switched off at once so clicks pass through during the 220 ms fade. The
        /// overlay collapses only when the fade completes.
        /// </summary>
        void HideAchievementAnimation()
        {
            _achievementOverlay.IsHitTestVisible = false;
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
            fade.Completed += (s, e) => _achievementOverlay.Visibility = Visibility.Collapsed;
            _achievementOverlay.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// Shows the overlay almost transparent and without hit testing, and forces a layout pass
        /// so its contents are measured before first use. At ContextIdle it collapses it again,
        /// unless PlayAchievementAnimation has already switched hit testing on.
        /// </summary>
        private void PrepareAchievementAnimation()
        {
            _achievementOverlay.IsHitTestVisible = false;
            _achievementOverlay.Opacity = 0.001;
            _achievementOverlay.Visibility = Visibility.Visible;
            UpdateLayout();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_achievementOverlay.IsHitTestVisible) return;
                _achievementOverlay.Visibility = Visibility.Collapsed;
                _achievementOverlay.Opacity = 0;
            }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Opacity is 0 at time zero, peaks at delay+140 ms and returns to 0 at delay+900 ms. The
        /// movement to (x, y) runs 900 ms from the delay. E.g. delay 120 peaks at 260 ms and ends
        /// at 1020 ms for both opacity and movement.
        /// </summary>
        private static void AnimateSparkle(UIElement sparkle, TranslateTransform movement, int delayMs, double x, double y)
        {
            movement.X = movement.Y = 0;
            var appear = new DoubleAnimationUsingKeyFrames();
            appear.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            appear.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delayMs + 140)),
                new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            appear.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delayMs + 900)),
                new QuadraticEase { EasingMode = EasingMode.EaseIn }));
            sparkle.BeginAnimation(OpacityProperty, appear);
            movement.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(0, x, TimeSpan.FromMilliseconds(900))
                { BeginTime = TimeSpan.FromMilliseconds(delayMs), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            movement.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, y, TimeSpan.FromMilliseconds(900))
                { BeginTime = TimeSpan.FromMilliseconds(delayMs), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        }

        /// <summary>
        /// Clamps the amount to the 0 to 1 range and blends each channel linearly with rounding.
        /// E.g. channel 200 toward 255 at 0.62 gives 200*0.38 + 255*0.62 = 234.1, rounded to 234.
        /// FromRgb makes the result fully opaque.
        /// </summary>
        private static Color Mix(Color source, Color target, double targetAmount)
        {
            targetAmount = Math.Max(0, Math.Min(1, targetAmount)); var sourceAmount = 1 - targetAmount;
            return Color.FromRgb((byte)Math.Round(source.R * sourceAmount + target.R * targetAmount),
                (byte)Math.Round(source.G * sourceAmount + target.G * targetAmount),
                (byte)Math.Round(source.B * sourceAmount + target.B * targetAmount));
        }
        /// <summary>
        /// The search is linked to _versionLoading and given a 15 second timeout, so either closing
        /// the window or the timeout cancels it. After the await, the IsLoaded check skips UI
        /// updates once the window has closed. The first package is preselected, and both controls
        /// are disabled when none are found. Cancellation and other errors show different tooltips.
        /// </summary>
        async Task LoadVersionsAsync()
        {
            try
            {
                _versions.ToolTip = "Загрузка доступных версий…";
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_versionLoading.Token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    var packages = await PluginUpdateService.FindAvailablePackagesAsync(timeout.Token);
                    if (!IsLoaded) return;
                    _versions.ItemsSource = packages;
                    if (packages.Count > 0) _versions.SelectedIndex = 0;
                    _versions.IsEnabled = packages.Count > 0;
                    _installVersion.IsEnabled = packages.Count > 0;
                    _versions.ToolTip = packages.Count > 0
                        ? "Доступные локальные и опубликованные версии"
                        : "Доступные версии не найдены";
                }
            }
            catch (OperationCanceledException)
            {
                if (IsLoaded) _versions.ToolTip = "Проверка версий прервана";
            }
            catch (Exception ex)
            {
                if (IsLoaded) _versions.ToolTip = "Не удалось загрузить версии: " + ex.Message;
            }
        }

        /// <summary>
        /// Without a selected package it shows an information message and stops. After
        /// confirmation, TrySchedule is called synchronously on the UI thread with a two-minute
        /// token. Its result and any error text are then reported in a message box.
        /// </summary>
        void InstallSelectedVersion()
        {
            if (!(_versions.SelectedItem is PluginUpdateInfo selected))
            {
                MessageBox.Show(this, "Локальные архивы " + EvdefenProduct.Name + " не найдены.",
                    "Обновление " + EvdefenProduct.Name, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string displayVersion = PluginUpdateService.DisplayVersion(selected.Version);
            if (MessageBox.Show(this, "Подготовить установку версии " + displayVersion + " после закрытия Revit?",
                "Обновление " + EvdefenProduct.Name, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            using (var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(2)))
            {
                bool ok = PluginUpdateService.TrySchedule(selected, out var error, timeout.Token);
                MessageBox.Show(this, ok
                        ? "Версия " + displayVersion + " будет установлена после закрытия Revit."
                        : "Не удалось подготовить версию:\n\n" + error,
                    "Обновление " + EvdefenProduct.Name, MessageBoxButton.OK,
                    ok ? MessageBoxImage.Information : MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Display row bound by the device list; ThisBadge shows the marker on the current
        /// machine's row.
        /// </summary>
        private sealed class DeviceRow
        {
            public string Title { get; set; }
            public string Detail { get; set; }
            public Visibility ThisBadge { get; set; }
        }
    }
}
