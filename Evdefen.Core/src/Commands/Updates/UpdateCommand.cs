/*
 * Checks for, downloads and schedules plugin updates, and persists the startup and shutdown
 * auto-check options. The Revit command shows the settings dialog. Updates also start from an
 * interactive check with a progress window, a background check at startup and a blocking check at
 * shutdown. Every update path claims one shared static flag with Interlocked.Exchange before
 * working and clears it in a finally block, so no two checks or downloads overlap. Each check is
 * bounded at 15 seconds and each download gets its own 5-minute limit.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evdefen.Commands.Collisions;

namespace Evdefen.Commands.Updates
{
    [Transaction(TransactionMode.Manual)]
    public sealed class UpdateCommand : IExternalCommand
    {
        /// <summary>
        /// 0 means idle and 1 means an update operation is running; Interlocked.Exchange returns
        /// the previous value, so only the caller that sees 0 owns the operation and must reset it.
        /// </summary>
        private static int _operationRunning;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UpdateSettingsWindow window;
            // A fresh window is built on every pass because a closed WPF window cannot be shown
            // again; the loop repeats while the dialog asks to be reopened.
            do
            {
                window = new UpdateSettingsWindow(
                    commandData.Application.MainWindowHandle,
                    commandData.Application.ActiveUIDocument?.Document);
                window.ShowDialog();
            } while (window.ReopenRequested);

            // Succeeded is returned whatever the user did in the dialog.
            return Result.Succeeded;
        }

        internal static void StartInteractiveCheck(IntPtr owner)
        {
            // A nonzero previous value means another operation owns the flag, so this call leaves
            // the flag untouched and only tells the user.
            if (Interlocked.Exchange(ref _operationRunning, 1) != 0)
            {
                MessageBox.Show("Проверка обновления уже выполняется.", EvdefenProduct.Name);
                return;
            }

            // This token bounds the whole interactive run, including the download, and also
            // receives the user's cancel.
            var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            var progress = new UpdateProgressWindow();
            if (owner != IntPtr.Zero)
            {
                // Setting the native owner keeps the progress window above Revit's main window.
                var helper = new WindowInteropHelper(progress);
                helper.Owner = owner;
            }

            progress.CancelRequested += cancellation.Cancel;
            progress.Show();
            // Not awaited: RunUpdateAsync takes ownership of the window and the token source,
            // closing one, disposing the other and releasing the flag when it finishes.
            RunUpdateAsync(progress, cancellation);
        }

        public static void StartAutomaticAtStartup()
        {
            if (EvdefenProduct.Updates == null) return;
            // Settings are re-read on each call, so a saved change applies at the next start.
            if (!UpdateCheckSettings.Load().CheckAtStartup) return;
            // When the flag is already held the check is skipped silently and the flag is not
            // reset here.
            if (Interlocked.Exchange(ref _operationRunning, 1) != 0) return;
            // The dispatcher of the calling thread is captured because, after
            // ConfigureAwait(false), the continuation runs off that thread but the prompt must be
            // shown on it.
            RunAutomaticAsync(System.Windows.Threading.Dispatcher.CurrentDispatcher);
        }

        private static async void RunAutomaticAsync(System.Windows.Threading.Dispatcher dispatcher)
        {
            try
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    var update = await PluginUpdateService
                        .CheckAsync(timeout.Token)
                        .ConfigureAwait(false);
                    // An equal or older published version counts as no update; the finally block
                    // still clears the flag.
                    if (update == null || update.Version <= PluginUpdateService.CurrentVersion) return;

                    bool install = false;
                    // Invoke blocks this background thread until the user answers, and the answer
                    // comes back through the captured variable.
                    dispatcher.Invoke(() => install = AskToInstall(update));
                    if (install)
                        using (var download = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                            PluginUpdateService.TrySchedule(update, out _, download.Token);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a timeout cancellation, is only logged so startup is
                // never interrupted by a dialog.
                EvdefenLogger.Info("Автопроверка Evdefen при запуске: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _operationRunning, 0);
            }
        }

        /// <summary>
        /// Runs synchronously on the calling thread and does not return until the check and any
        /// accepted download end.
        /// </summary>
        public static void CheckAutomaticallyAtShutdown()
        {
            if (EvdefenProduct.Updates == null) return;
            if (!UpdateCheckSettings.Load().CheckAtShutdown) return;
            if (Interlocked.Exchange(ref _operationRunning, 1) != 0) return;
            try
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    // Blocking wait: at shutdown the check must finish before returning, bounded
                    // by the 15-second token; the download agreed to gets its own limit.
                    var update = PluginUpdateService
                        .CheckAsync(timeout.Token)
                        .GetAwaiter()
                        .GetResult();
                    // Because && short-circuits, the user is asked only when a newer version
                    // exists.
                    if (update != null
                        && update.Version > PluginUpdateService.CurrentVersion
                        && AskToInstall(update))
                    {
                        using (var download = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                            PluginUpdateService.TrySchedule(update, out _, download.Token);
                    }
                }
            }
            catch (Exception ex)
            {
                EvdefenLogger.Info("Автопроверка Evdefen при закрытии: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _operationRunning, 0);
            }
        }

        private static bool AskToInstall(PluginUpdateInfo update)
        {
            // Yes is the default button, and only a Yes answer returns true.
            return MessageBox.Show(
                "Доступна новая версия "
                    + PluginUpdateService.DisplayVersion(update.Version)
                    + ".\n\nСкачать её сейчас? Она будет установлена после закрытия Revit.",
                "Обновление " + EvdefenProduct.Name,
                MessageBoxButton.YesNo,
                MessageBoxImage.Information,
                MessageBoxResult.Yes) == MessageBoxResult.Yes;
        }

        private static async void RunUpdateAsync(
            UpdateProgressWindow progress,
            CancellationTokenSource cancellation)
        {
            try
            {
                // The linked source cancels on the user's cancel, on the 5-minute overall limit,
                // or after 15 seconds from CancelAfter, whichever comes first.
                using (var checkTimeout = CancellationTokenSource
                    .CreateLinkedTokenSource(cancellation.Token))
                {
                    checkTimeout.CancelAfter(TimeSpan.FromSeconds(15));
                    var update = await PluginUpdateService
                        .CheckAsync(checkTimeout.Token)
                        .ConfigureAwait(false);
                    // If the user cancelled while the check still returned a result, the result is
                    // dropped and control goes to the catch, which stays silent.
                    cancellation.Token.ThrowIfCancellationRequested();

                    string currentText = PluginUpdateService.DisplayVersion(
                        PluginUpdateService.CurrentVersion);
                    // A null result means no package was found; the message shows the expected
                    // archive name using 1.2.3 as a sample version.
                    if (update == null)
                    {
                        ShowMessage(
                            progress,
                            "Установленная версия: " + currentText
                                + "\n\nВ публичной папке не найдено архивов вида "
                                + PluginUpdateService.PackagePrefix + "1.2.3.zip.",
                            MessageBoxImage.Information);
                        return;
                    }

                    var latestText = PluginUpdateService.DisplayVersion(update.Version);
                    if (update.Version <= PluginUpdateService.CurrentVersion)
                    {
                        ShowMessage(
                            progress,
                            "Установленная версия: " + currentText
                                + "\nПоследняя опубликованная версия: " + latestText
                                + "\n\nУстановлена актуальная версия.",
                            MessageBoxImage.Information);
                        return;
                    }

                    bool install = false;
                    // After ConfigureAwait(false) this code is off the UI thread, so the status
                    // change and the prompt are marshalled to the window's dispatcher, and Invoke
                    // waits for the answer.
                    progress.Dispatcher.Invoke(() =>
                    {
                        progress.SetStatus("Найдена версия " + latestText + ".");
                        install = MessageBox.Show(
                            progress,
                            "Доступна новая версия " + latestText + ".\n\n" 
                            + "Скачать её сейчас? Файлы будут заменены автоматически после закрытия Revit.",
                            "Обновление " + EvdefenProduct.Name,
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information,
                            MessageBoxResult.Yes) == MessageBoxResult.Yes;
                    });
                    if (!install) return;

                    progress.Dispatcher.Invoke(() =>
                        progress.SetStatus("Скачивается и проверяется версия " + latestText + "…"));
                    // The download runs synchronously on this background thread and is bounded
                    // only by the overall token, not by the 15-second check limit.
                    bool scheduled = PluginUpdateService.TrySchedule(
                        update,
                        out string scheduleMessage,
                        cancellation.Token);
                    // A cancel during the download suppresses the result message.
                    cancellation.Token.ThrowIfCancellationRequested();
                    ShowMessage(
                        progress,
                        scheduled
                            ? "Обновление загружено и будет установлено после закрытия Revit."
                            : "Не удалось подготовить обновление:\n\n" + scheduleMessage,
                        scheduled ? MessageBoxImage.Information : MessageBoxImage.Error);
                }
            }
            catch (OperationCanceledException)
            {
                // When the outer token is not cancelled, the cancellation came from the 15-second
                // CancelAfter, so it is reported as a timeout; a user cancel or the 5-minute limit
                // stays silent.
                if (!cancellation.IsCancellationRequested)
                    ShowMessage(
                        progress,
                        "Сервер обновлений не ответил за 15 секунд.",
                        MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                ShowMessage(
                    progress,
                    "Не удалось проверить обновления.\n\n" + ex.Message,
                    MessageBoxImage.Error);
            }
            finally
            {
                // The window or its dispatcher may already be gone, so any failure is swallowed
                // and the cleanup below always runs.
                try { progress.Dispatcher.Invoke(progress.CompleteAndClose); }
                catch { }
                cancellation.Dispose();
                // The flag is released last, so a new check cannot start until the token source is
                // disposed.
                Interlocked.Exchange(ref _operationRunning, 0);
            }
        }

        private static void ShowMessage(
            UpdateProgressWindow progress,
            string text,
            MessageBoxImage image)
        {
            try
            {
                // Blocks until the user dismisses the box; failures such as a closed window are
                // swallowed.
                progress.Dispatcher.Invoke(() => MessageBox.Show(
                    progress,
                    text,
                    "Обновление " + EvdefenProduct.Name,
                    MessageBoxButton.OK,
                    image));
            }
            catch { }
        }
    }

    /// <summary>
    /// Holds two flags stored as the startup and shutdown attributes on the root element of an XML
    /// file.
    /// </summary>
    internal sealed class UpdateCheckSettings
    {
        private const string FileName = "update-check.xml";

        public bool CheckAtStartup { get; set; }
        public bool CheckAtShutdown { get; set; }

        /// <summary>
        /// A missing file, a missing attribute, an unparsable value or any read error yields false.
        /// For example, startup="True" loads as true, but startup="yes" loads as false.
        /// </summary>
        public static UpdateCheckSettings Load()
        {
            try
            {
                string path = EvdefenStoragePaths.ResolveForRead(FileName);
                if (!File.Exists(path)) return new UpdateCheckSettings();
                var root = System.Xml.Linq.XDocument.Load(path).Root;
                return new UpdateCheckSettings
                {
                    CheckAtStartup = bool.TryParse(
                        root?.Attribute("startup")?.Value, out bool startup)
                        && startup,
                    CheckAtShutdown = bool.TryParse(
                        root?.Attribute("shutdown")?.Value, out bool shutdown)
                        && shutdown
                };
            }
            catch { return new UpdateCheckSettings(); }
        }

        /// <summary>
        /// Unlike Load, Save lets I/O errors reach the caller; bool attributes are written as true
        /// or false, which bool.TryParse reads back.
        /// </summary>
        public void Save()
        {
            string path = EvdefenStoragePaths.GetWritablePath(FileName);
            // The target folder may not exist yet, so it is created before saving.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new System.Xml.Linq.XDocument(
                new System.Xml.Linq.XElement(
                    "UpdateCheck",
                    new System.Xml.Linq.XAttribute("startup", CheckAtStartup),
                    new System.Xml.Linq.XAttribute("shutdown", CheckAtShutdown))
            ).Save(path);
        }
    }
}
