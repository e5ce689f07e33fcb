using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Evdefen.Cloud;
using Evdefen.Commands.Collisions;
using Evdefen.UI;

namespace Evdefen.Licensing
{
    /// <summary>Окно лицензии: состояние Pro, профиль сайта и ключ — на языке, понятном
    /// неспециалисту: одно состояние, одна понятная кнопка рядом.</summary>
    internal partial class LicenseWindow : Window
    {
        /// <summary>
        /// Set only by RunAsync while a background action runs. It stops a second action from
        /// starting and keeps the inputs disabled when Render runs in the middle of that action.
        /// </summary>
        private bool _busy;

        public LicenseWindow()
        {
            InitializeComponent();
            Title = EvdefenProduct.Name + " — лицензия";
            _frame.Heading = "Лицензия " + EvdefenProduct.Name;
            _connect.Click += async (s, e) => await ConnectAsync();
            _code.KeyDown += async (s, e) => { if (e.Key == Key.Return) await ConnectAsync(); };
            _disconnect.Click += (s, e) => Disconnect();
            _applyKey.Click += async (s, e) => await ApplyKeyAsync();
            // Activate and StartTrial are passed as method groups, so they run on a worker thread
            // inside RunAsync, like the connect and key actions.
            _activate.Click += async (s, e) => await RunAsync(LicenseService.Activate, "Активация…");
            _trial.Click += async (s, e) => await RunAsync(LicenseService.StartTrial, "Запуск пробного периода…");
            _cabinet.Click += (s, e) => OpenCabinet();
            _close.Click += (s, e) => Close();
            // Fills every text and visibility from the current state before the first show.
            // Because _busy is still false here, this also enables the inputs.
            Render();
        }

        /// <summary>Открыть окно из вкладки/команды. True — если после закрытия Pro есть.
        /// Владелец — переданное окно или главное окно Revit.</summary>
        public static bool ShowFor(IntPtr revitWindow, Window owner = null)
        {
            LicenseWindow window = new LicenseWindow();

            // A WPF owner wins over the native handle. With neither one, the dialog has no owner.
            if (owner != null)
                window.Owner = owner;
            else if (revitWindow != IntPtr.Zero)
                new WindowInteropHelper(window).Owner = revitWindow;
            window.ShowDialog();
            // Reads the status after the modal dialog closes, so any change made inside the window
            // counts toward the result.
            return LicenseService.Status.IsPro;
        }

        /// <summary>Сводит всё к одному из понятных состояний.</summary>
        private void Render()
        {
            LicenseStatus status = LicenseService.Status;
            CloudConnectionData profile = EvdefenCloudService.CachedConnection;
            // A cached profile that fails IsValid counts as not connected everywhere below.
            bool connected = profile != null && profile.IsValid;
            string key = LicenseService.StoredKey;
            LicenseData keyData = null;

            // --- Состояние лицензии ---
            if (status.IsPro)
            {
                _statusTitle.Text = EvdefenProduct.Name + " Pro" + (status.License.IsTrial ? " — пробный период" : "");
                _statusTitle.Foreground = EvdefenPalette.Brush(EvdefenPalette.Success);
                // Counts whole calendar days and ignores the time of day. For example, an expiry
                // on the 12th read on the 10th gives 2.
                int daysLeft = (status.License.Expires.Date - DateTime.Today).Days;
                _statusText.Text = status.License.IsTrial
                    ? "Бесплатно до " + status.License.Expires.ToString("dd.MM.yyyy") + " (осталось " + daysLeft + " дн.) · "
                      + status.License.Email + ". Потом останутся бесплатные инструменты, а Pro продолжит работать с купленным ключом."
                    : "Действует до " + status.License.Expires.ToString("dd.MM.yyyy") + " (осталось " + daysLeft + " дн.) · "
                      + status.License.Email + " · до " + status.License.MaxDevices + " " + Computers(status.License.MaxDevices);
            }
            else
            {
                _statusTitle.Text = "Бесплатная версия";
                _statusTitle.SetResourceReference(Control.ForegroundProperty, "EvdefenText");
                // A null Problem falls back to the generic hint. The next branch replaces the text
                // again when there is no license and no profile, to offer the trial.
                _statusText.Text = status.Problem ?? "Pro-инструменты откроются с ключом лицензии.";
                if (status.State == LicenseState.None && !connected)
                    _statusText.Text = "Подключите профиль сайта — Pro-инструменты откроются на "
                                       + 30 + " дней бесплатно.";
            }

            // --- Профиль и внешние действия ---
            _profileText.Text = connected
                ? "Подключён: " + (string.IsNullOrWhiteSpace(profile.Email) ? profile.DisplayName : profile.Email)
                : "Войдите на сайт под почтой, на которую выдан ключ. В личном кабинете нажмите «Подключить Revit» и введите код сюда.";
            _profileConnect.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
            _disconnect.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;

            // --- Ключ ---
            keyData = null;
            // Verifies the stored key again so the key line can show its email and expiry. A key
            // that fails verification leaves keyData null and is shown like a missing key, so the
            // trial button can appear for it.
            if (!string.IsNullOrWhiteSpace(key))
            {
                try { keyData = LicenseService.VerifyKey(key); }
                catch { /* Неверный сохранённый ключ — в статусе уже написано почему. */ }
            }
            _keyText.Text = keyData != null && keyData.IsTrial
                ? "Сейчас пробный период до " + keyData.Expires.ToString("dd.MM.yyyy") + ". Купленный ключ вставьте ниже."
                : keyData != null
                    ? "Введён ключ на " + keyData.Email + ", до " + keyData.Expires.ToString("dd.MM.yyyy")
                      + ". Новый ключ (например, после продления) можно вставить ниже."
                    : "Вставьте ключ из письма — он начинается с «RBIM1.».";
            // The trial is offered only to a connected profile with no usable key. Activation is
            // offered only when a valid key is present but not yet activated.
            _trial.Visibility = connected && keyData == null
                ? Visibility.Visible : Visibility.Collapsed;
            _activate.Visibility = connected && keyData != null
                                   && status.State == LicenseState.NotActivated
                ? Visibility.Visible : Visibility.Collapsed;

            // Render also runs while an action is in progress, through Disconnect or the finally
            // block of RunAsync, so enabling follows _busy rather than being set to true.
            SetEnabled(!_busy);
        }

        /// <summary>Вводит код сайта и сразу обновляет профиль и ключ аккаунта.
        /// Новый профиль без Pro не забирает ранее сохранённый trial на компьютере.</summary>
        private async Task ConnectAsync()
        {
            // Null input becomes empty, and spaces and case are normalized, so " ab12cd34 " is
            // accepted as "AB12CD34".
            string code = (_code.Text ?? "").Trim().ToUpperInvariant();
            if (code.Length != 8)
            {
                Show("Нужен восьмизначный код из личного кабинета.", true);
                return;
            }
            // The whole sequence runs on one worker thread. Blocking on the cloud call there does
            // not freeze the UI, and the 30-second token cancels a connection that hangs. The
            // failure text is used only when something throws.
            await RunAsync(() =>
            {
                using (var cancellation = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30)))
                    EvdefenCloudService.ConnectAsync(code, cancellation.Token).GetAwaiter().GetResult();
                // Refresh comes after connecting so the status is read with the new profile before
                // deciding what to install or start.
                LicenseService.Refresh();
                if (LicenseService.InstallAccountKey())
                    return LicenseService.Status;
                // Бесплатный аккаунт без Pro тоже становится лицензированным профилем,
                // но не продлевает ранее сохранённый trial на компьютере.
                if (string.IsNullOrWhiteSpace(LicenseService.StoredKey))
                    return LicenseService.StartTrial();
                // A stored key that only needs activation is passed to Check. Any other state is
                // reported as it is.
                if (LicenseService.Status.State != LicenseState.NotActivated)
                    return LicenseService.Status;
                return LicenseService.Check();
            }, "Подключение профиля…", "Профиль не подключён: проверьте код (он действует 10 минут) и интернет.");
            // Cleared once RunAsync returns, whatever the outcome.
            _code.Text = "";
        }

        private void Disconnect()
        {
            // The dialog defaults to No, so pressing Enter keeps the profile connected.
            if (MessageBox.Show(this,
                    "Отключить профиль сайта от этого компьютера? Pro-инструменты перестанут работать до нового подключения.",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            EvdefenCloudService.Disconnect();
            // Refresh runs before Render so the status no longer depends on the removed profile.
            LicenseService.Refresh();
            Show("Профиль отключён.", false);
            Render();
        }

        private async Task ApplyKeyAsync()
        {
            string key = _key.Text;
            if (string.IsNullOrWhiteSpace(key))
            {
                Show("Вставьте ключ в поле выше.", true);
                return;
            }
            // The raw text is passed on without trimming. The field is cleared only when the key
            // made Pro active, so a rejected key stays in the field and can be corrected.
            await RunAsync(() => LicenseService.EnterKey(key), "Проверка ключа…");
            if (LicenseService.Status.IsPro)
                _key.Text = "";
        }

        /// <summary>Выполняет действие на фоне, пишет результат и перерисовывает окно.</summary>
        private async Task RunAsync(Func<LicenseStatus> action, string progress, string failure = null)
        {
            // A click during a running action is ignored without any message.
            if (_busy)
                return;
            _busy = true;
            SetEnabled(false);
            Show(progress, false);
            try
            {
                // The await returns on the UI thread, so the control updates below and in finally
                // are allowed. When the result is not Pro, its Problem becomes the message, and a
                // null Problem hides the message line.
                LicenseStatus status = await Task.Run(action);
                Show(status.IsPro
                         ? "Готово: " + EvdefenProduct.Name + " Pro работает на этом компьютере."
                         : status.Problem, !status.IsPro);
            }
            catch (Exception ex)
            {
                // Сетевые и файловые сбои не должны выглядеть необработанной ошибкой.
                EvdefenLogger.Info("Окно лицензии: " + ex.Message);
                // The caller's failure text wins over the exception message. The exception text is
                // still written to the log.
                Show(failure ?? ex.Message, true);
            }
            finally
            {
                _busy = false;
                // Clearing _busy before Render lets Render enable the inputs again.
                Render();
            }
        }

        private void OpenCabinet()
        {
            // UseShellExecute makes the system open the profile URL with the default handler. Any
            // failure is shown in the message line and does not close the window.
            try { Process.Start(new ProcessStartInfo(EvdefenCloudService.ProfileUrl) { UseShellExecute = true }); }
            catch (Exception ex) { Show("Не удалось открыть сайт: " + ex.Message, true); }
        }

        private void Show(string text, bool problem)
        {
            _message.Text = text ?? "";
            // Empty or whitespace text hides the line, so Show("", false) clears the message.
            _message.Visibility = string.IsNullOrWhiteSpace(_message.Text) ? Visibility.Collapsed : Visibility.Visible;
            _message.Foreground = problem ? EvdefenPalette.Brush(EvdefenPalette.Danger) : (Brush)FindResource("EvdefenMuted");
        }

        private void SetEnabled(bool enabled)
        {
            // The site button and the close button are not listed, so they stay usable while an
            // action runs.
            _code.IsEnabled = _key.IsEnabled = _connect.IsEnabled = _disconnect.IsEnabled =
                _applyKey.IsEnabled = _activate.IsEnabled = _trial.IsEnabled = enabled;
        }

        private static string Computers(int count)
        {
            // Picks the Russian word form that goes after "до N": 1 and 21 give "компьютера",
            // while 11, 5 and 100 give "компьютеров".
            return count % 10 == 1 && count % 100 != 11 ? "компьютера" : "компьютеров";
        }
    }
}
