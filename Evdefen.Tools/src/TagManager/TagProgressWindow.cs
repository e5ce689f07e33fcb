using System;
using System.Windows;
using System.Windows.Threading;
using Evdefen.TagManager.Core.Models;

namespace Evdefen.Commands.TagManager
{
    /// <summary>Ход расстановки марок с кнопкой отмены.</summary>
    internal sealed partial class TagProgressWindow : Window
    {
        internal TagProgressWindow(Window owner)
        {
            InitializeComponent();
            Owner = owner;
        }

        public bool IsCancellationRequested { get; private set; }

        /// <summary>
        /// Called on the Revit thread while the engine runs; the dispatcher is let through once so
        /// the window repaints and a click on «Отмена» is seen.
        /// </summary>
        public void UpdateProgress(TagProgressInfo info)
        {
            _stage.Text = info.Stage;
            _bar.Maximum = Math.Max(1, info.Total);
            _bar.Value = Math.Min(info.Current, _bar.Maximum);
            _counts.Text = info.Current + " из " + info.Total + " · создано: " + info.Created + ", пропущено: " + info.Skipped + ", ошибок: " + info.Failed;
            Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            IsCancellationRequested = true;
            _cancel.IsEnabled = false;
            _stage.Text = "Отмена…";
        }
    }
}
