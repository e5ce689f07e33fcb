/*
 * Shows a rotating loading phrase through a callback supplied by the caller. Start writes the
 * given text at once, then a DispatcherTimer replaces it every 1.7 seconds with a randomly chosen
 * phrase until Stop or Dispose. Each phrase is picked independently, so the same one can appear
 * twice in a row.
 */
using System;
using System.Windows.Threading;

namespace Evdefen.Commands.Collisions.Views.Pages
{
    internal sealed class LoadingPhraseAnimator : IDisposable
    {
        private static readonly string[] Phrases = new[]
        {
            "Сводим цифры и делаем серьёзный вид…",
            "Пересчитываем трубы, стены и немного терпения…",
            "Наводим порядок в строительной статистике…",
            "Уговариваем отчёты договориться между собой…",
            "Проверяем, не спряталась ли ещё одна коллизия…",
            "Поднимаем аналитику виртуальным краном…",
            "Раскладываем конфликты по красивым столбикам…",
            "Navisworks считает, " + Evdefen.EvdefenProduct.Name + " записывает…"
        };

        private readonly Action<string> _setText;
        private readonly DispatcherTimer _timer;
        private readonly Random _random = new Random();

        public LoadingPhraseAnimator(Action<string> setText)
        {
            _setText = setText;
            // A DispatcherTimer ticks on the dispatcher of the thread that creates it, so the
            // callback runs there.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1700) };
            _timer.Tick += OnTick;
        }

        public void Start(string initialText)
        {
            _setText(initialText);
            // Stopping first restarts the interval, so a repeated Start waits a full 1.7 seconds
            // before the first phrase.
            _timer.Stop();
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
        }

        private void OnTick(object sender, EventArgs e)
        {
            _setText(Phrases[_random.Next(Phrases.Length)]);
        }

        public void Dispose()
        {
            _timer.Stop();
            // Once the handler is unhooked, the timer no longer calls the callback even if it is
            // started again.
            _timer.Tick -= OnTick;
        }
    }
}
