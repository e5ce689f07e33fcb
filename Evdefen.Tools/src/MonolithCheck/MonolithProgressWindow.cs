/*
 * Shows a modeless progress window while a caller's work runs on the calling thread, and closes it
 * even if that work throws. Run creates a MonolithProgress counter, points its Changed callback at
 * Update, and hands the counter to the work. Each Update refreshes the stage, counter, bar and
 * time texts, then lets the dispatcher process input so the window repaints and the cancel button
 * can respond mid-work.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Evdefen.Commands.MonolithCheck
{
    /// <summary>
    /// Сверка АР–КЖ: окно таймера и предварительной оценки остатка.
    /// </summary>
    internal sealed partial class MonolithProgressWindow : Window
    {
        private readonly MonolithProgress _progress;

        private MonolithProgressWindow(MonolithProgress progress)
        {
            InitializeComponent();
            _progress = progress;
            // Owning the window by the process main window handle keeps it above the host
            // application's window.
            new WindowInteropHelper(this).Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            _cancel.Click += (s, e) =>
            {
                _progress.Cancel();
                _cancel.IsEnabled = false;
                _stage.Text = "Отмена: завершается текущий элемент…";
            };
        }

        /// <summary>
        /// Сверка АР–КЖ: работа под немодальным окном индикатора.
        /// </summary>
        /// <typeparam name="T">Тип результата.</typeparam>
        /// <param name="work">Работа, получающая счётчик.</param>
        /// <returns>Результат работы.</returns>
        public static T Run<T>(Func<MonolithProgress, T> work)
        {
            var progress = new MonolithProgress();
            var window = new MonolithProgressWindow(progress);
            progress.Changed = window.Update;
            window.Show();
            try
            {
                return work(progress);
            }
            finally
            {
                window.Close();
            }
        }

        /// <summary>
        /// Сверка АР–КЖ: пересчёт окна после замкнутого этапа.
        /// </summary>
        /// <param name="info">Снимок.</param>
        private void Update(MonolithProgressInfo info)
        {
            // After cancelling, stage texts are ignored so the cancel notice set by the button
            // stays visible.
            if (!_progress.Cancelled)
            {
                _stage.Text = info.Stage;
            }

            // For example, Done 3 and Total 10 give "3 из 10"; Total 0 and Done 0 give an empty
            // text.
            _counter.Text = info.Total > 0
                ? string.Format("{0} из {1}", info.Done, info.Total)
                : (info.Done > 0 ? info.Done.ToString() : "");
            // A negative fraction leaves the bar's mode unchanged; once a fraction arrives, the
            // bar is determinate and stays so.
            if (info.Fraction >= 0)
            {
                _bar.IsIndeterminate = false;
                _bar.Value = info.Fraction * 100;
            }

            _time.Text = "Прошло " + Format(info.Elapsed) +
                         (info.Remaining.HasValue
                             ? " · осталось около " + Format(info.Remaining.Value)
                             : (info.Fraction >= 0 ? " · оценка остатка уточняется" : ""));
            // An empty action at Input priority runs only after queued render and input work,
            // which would otherwise wait for the work to finish.
            Dispatcher.Invoke(DispatcherPriority.Input, (Action)(() => { }));
        }

        /// <summary>
        /// Сверка АР–КЖ: естественный вид длительности.
        /// </summary>
        /// <param name="time">Длительность.</param>
        /// <returns>Строка.</returns>
        private static string Format(TimeSpan time)
        {
            if (time.TotalSeconds < 90)
            {
                // For example, 45.4 s gives "45 с", and 0.2 s gives "1 с" because of the minimum.
                return Math.Max(1, (int)Math.Round(time.TotalSeconds)) + " с";
            }

            if (time.TotalMinutes < 90)
            {
                // For example, 125 s gives "2 мин 5 с".
                return (int)time.TotalMinutes + " мин " + time.Seconds + " с";
            }

            return (int)time.TotalHours + " ч " + time.Minutes + " мин";
        }
    }
}
