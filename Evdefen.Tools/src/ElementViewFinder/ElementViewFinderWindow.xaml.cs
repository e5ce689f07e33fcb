/*
 * Hosts the search UI and drives the handler: each button builds a FinderRequest, hands it to the
 * handler and raises the external event. Each Completed response is marshalled onto the UI thread
 * and merged into the result list and progress bar. A running search keeps itself going by queuing
 * a ContinueSearch request after each response that reports more work, until it finishes or is
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.ElementViewFinder
{
    internal sealed partial class ElementViewFinderWindow : Window
    {
        private readonly Autodesk.Revit.UI.ExternalEvent _event;
        /// <summary>
        /// One handler per window, so its search session lives as long as this window does.
        /// </summary>
        private readonly ElementViewFinderHandler _handler = new ElementViewFinderHandler();
        /// <summary>
        /// Maps group keys the handler understands to their check boxes; only these three groups
        /// can be requested from this window.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _groups = new Dictionary<string, CheckBox>();
        private readonly System.Collections.ObjectModel.ObservableCollection<FoundView> _found = new System.Collections.ObjectModel.ObservableCollection<FoundView>();
        private bool _running;
        private bool _cancelRequested;

        public ElementViewFinderWindow()
        {
            InitializeComponent();
            _groups["Plans"] = _plans;
            _groups["Sections"] = _sections;
            _groups["3D"] = _threeD;
            _results.ItemsSource = _found;
            _results.MouseDoubleClick += delegate { OpenSelected(); };
            _find.Click += delegate { Search(); };
            _cancel.Click += delegate { CancelSearch(); };
            // Completed is raised during Revit's call to Execute, so the response is applied
            // through this window's dispatcher.
            _handler.Completed += delegate(FinderResponse r) { Dispatcher.Invoke(new Action(delegate { Apply(r); })); };
            _event = Autodesk.Revit.UI.ExternalEvent.Create(_handler);
            Closed += delegate { _event.Dispose(); };
        }

        private void Search()
        {
            var groups = new HashSet<string>(_groups.Where(x => x.Value.IsChecked == true).Select(x => x.Key));
            if (groups.Count == 0) { _status.Text = "Выберите хотя бы один тип вида."; return; }
            _cancelRequested = false; _running = true; _found.Clear(); _progress.Value = 0;
            // Placement is cast from the combo box index, so the item order must match the
            // PlacementMode values.
            Queue(new FinderRequest { Action = FinderAction.StartSearch, Groups = groups, Placement = (PlacementMode)_placement.SelectedIndex });
        }

        private void CancelSearch()
        {
            if (!_running) { _status.Text = "Нет активного поиска."; return; }
            // Cancellation is cooperative: the batch already queued still runs, and Apply then
            // stops queuing further batches.
            _cancelRequested = true;
            _status.Text = "Прерывание после текущей порции…";
        }

        private void OpenSelected()
        {
            FoundView view = _results.SelectedItem as FoundView;
            if (view == null) { _status.Text = "Выберите вид в списке."; return; }
            Queue(new FinderRequest { Action = FinderAction.OpenView, ViewId = view.Id });
        }

        private void Queue(FinderRequest request)
        {
            // Request is overwritten, so a second Queue before Revit runs the event replaces the
            // first request.
            _handler.Request = request; _status.Text = "Выполняется…";
            if (_event.Raise() == ExternalEventRequest.Denied) _status.Text = "Revit пока занят. Повторите действие.";
        }

        private void Apply(FinderResponse response)
        {
            if (!string.IsNullOrWhiteSpace(response.ElementDescription)) _element.Text = response.ElementDescription;
            foreach (FoundView view in response.Views) _found.Add(view);
            // Math.Max(1, …) keeps the maximum above zero when there are no candidates.
            _progress.Maximum = Math.Max(1, response.Total);
            _progress.Value = response.Processed;
            if (_cancelRequested)
            {
                _running = false;
                _status.Text = "Поиск прерван. Проверено: " + response.Processed + " из " + response.Total + ". Найдено: " + _found.Count + ".";
                return;
            }
            _status.Text = response.Message;
            if (response.HasMore)
                Dispatcher.BeginInvoke(new Action(delegate { Queue(new FinderRequest { Action = FinderAction.ContinueSearch }); }));
            else _running = false;
        }
    }
}
