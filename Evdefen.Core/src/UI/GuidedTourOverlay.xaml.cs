/*
 * Runs a step-by-step tour over a window: a pulsing highlight frame over the current step's
 * target, and a card with title, text, counter and Back/Next buttons. Configure supplies the owner
 * window, the toggle button, the steps and an optional default button, and subscribes to the
 * toggle and to the owner's size and close events. Start and Stop switch the overlay's visibility,
 * restyle the toggle and move the default-button role to Next and back. ShowCurrent runs the
 * step's activation, then defers Render to Loaded priority so layout has settled before bounds are
 * measured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Evdefen.UI
{
    /// <summary>
    /// One tour stop: texts for the card, the element to highlight, and an optional action that is
    /// run before the target is shown.
    /// </summary>
    internal sealed class GuidedTourStep
    {
        public GuidedTourStep(string title, string text, FrameworkElement target, Action activate = null)
        {
            Title = title;
            Text = text;
            Target = target;
            Activate = activate;
        }

        public string Title { get; }
        public string Text { get; }
        public FrameworkElement Target { get; }
        public Action Activate { get; }
    }

    public sealed partial class GuidedTourOverlay : UserControl
    {
        public GuidedTourOverlay()
        {
            InitializeComponent();
            // Back does nothing on the first step.
            _back.Click += (s, e) => { if (_index > 0) { _index--; ShowCurrent(); } };
            _next.Click += (s, e) =>
            {
                // Next on the last step ends the tour instead of advancing.
                if (_index >= _steps.Count - 1) Stop();
                else { _index++; ShowCurrent(); }
            };
        }

        private Window _owner;
        private Button _toggle;
        private Button _defaultButton;
        private readonly List<GuidedTourStep> _steps = new List<GuidedTourStep>();
        private int _index;

        /// <summary>
        /// Tour state is the overlay's own visibility; no separate flag is kept.
        /// </summary>
        public bool IsActive => Visibility == Visibility.Visible;

        internal void Configure(
            Window owner, Button toggle, IEnumerable<GuidedTourStep> steps, Button defaultButton = null)
        {
            _owner = owner;
            _toggle = toggle;
            _defaultButton = defaultButton;
            _steps.Clear();
            // Null steps and steps without a target are dropped, so every stored step has a
            // target.
            _steps.AddRange((steps ?? Enumerable.Empty<GuidedTourStep>()).Where(x => x?.Target != null));
            // Handlers added here are removed only when the owner window closes.
            if (_toggle != null) _toggle.Click += Toggle;
            if (_owner != null)
            {
                _owner.SizeChanged += OwnerSizeChanged;
                _owner.Closed += OwnerClosed;
            }
        }

        private void Toggle(object sender, RoutedEventArgs e)
        {
            if (IsActive) Stop(); else Start();
        }

        public void Start()
        {
            // With no steps the tour never becomes visible.
            if (_steps.Count == 0) return;
            _index = 0;
            Visibility = Visibility.Visible;
            if (_toggle != null)
            {
                _toggle.Content = "×";
                _toggle.Background = EvdefenPalette.PrimaryBrush;
                _toggle.Foreground = Brushes.White;
                _toggle.ToolTip = "Остановить обучение";
            }
            // Enter presses Next while the tour runs; Stop hands the default role back.
            if (_defaultButton != null) _defaultButton.IsDefault = false;
            _next.IsDefault = true;
            ShowCurrent();
        }

        public void Stop()
        {
            Visibility = Visibility.Collapsed;
            // Passing null removes the running opacity animation.
            _highlight.BeginAnimation(OpacityProperty, null);
            if (_toggle != null)
            {
                _toggle.Content = "?";
                _toggle.ClearValue(Control.BackgroundProperty);
                _toggle.ClearValue(Control.ForegroundProperty);
                _toggle.ToolTip = "Показать обучение";
            }
            _next.IsDefault = false;
            if (_defaultButton != null) _defaultButton.IsDefault = true;
        }

        private void ShowCurrent()
        {
            // Ignores calls made after Stop or with an index outside the step list.
            if (!IsActive || _index < 0 || _index >= _steps.Count) return;
            var step = _steps[_index];
            step.Activate?.Invoke();
            step.Target.BringIntoView();
            _owner?.UpdateLayout();
            // Deferred so the activation and BringIntoView have produced a layout before positions
            // are read.
            Dispatcher.BeginInvoke(new Action(() => Render(step)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void Render(GuidedTourStep step)
        {
            // Skips the render if the tour stopped, moved to another step, or the target became
            // hidden by the time this runs.
            if (!IsActive || !ReferenceEquals(step, _steps[_index]) || step.Target == null
                || !step.Target.IsVisible) return;
            UpdateLayout();
            step.Target.UpdateLayout();

            // Target rectangle in canvas coordinates, clipped to the overlay and then to every
            // enclosing ScrollViewer, so a scrolled-out part is not highlighted.
            var origin = step.Target.TranslatePoint(new Point(0, 0), _canvas);
            var bounds = new Rect(origin, new Size(step.Target.ActualWidth, step.Target.ActualHeight));
            bounds.Intersect(new Rect(0, 0, ActualWidth, ActualHeight));
            for (DependencyObject parent = VisualTreeHelper.GetParent(step.Target);
                 parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is ScrollViewer viewer)
                {
                    var viewerOrigin = viewer.TranslatePoint(new Point(0, 0), _canvas);
                    bounds.Intersect(new Rect(viewerOrigin, new Size(viewer.ActualWidth, viewer.ActualHeight)));
                }
            }
            // A fully clipped target hides the frame, but the card is still shown.
            _highlight.Visibility = bounds.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
            if (!bounds.IsEmpty)
            {
                // Pads 6 px on each side, so the frame is 12 px larger than the target, then trims
                // it at the overlay edges.
                Canvas.SetLeft(_highlight, Math.Max(0, bounds.Left - 6));
                Canvas.SetTop(_highlight, Math.Max(0, bounds.Top - 6));
                _highlight.Width = Math.Min(ActualWidth - Canvas.GetLeft(_highlight), bounds.Width + 12);
                _highlight.Height = Math.Min(ActualHeight - Canvas.GetTop(_highlight), bounds.Height + 12);
            }

            _title.Text = step.Title;
            _text.Text = step.Text;
            _counter.Text = (_index + 1) + " / " + _steps.Count;
            _back.IsEnabled = _index > 0;
            _next.Content = _index == _steps.Count - 1 ? "Готово" : "Далее";
            // Card width is clamped to 220..450: an overlay 300 wide gives 284, one 1000 wide
            // gives 450.
            _card.Width = Math.Min(450, Math.Max(220, ActualWidth - 16));
            _card.Measure(new Size(_card.Width, double.PositiveInfinity));
            var cardWidth = _card.Width;
            // At least 145 is reserved for the card height even if its content measures smaller.
            var cardHeight = Math.Max(145, _card.DesiredSize.Height);
            var left = Math.Max(8, Math.Min(bounds.IsEmpty ? 8 : bounds.Left, ActualWidth - cardWidth - 8));
            var below = (bounds.IsEmpty ? 0 : bounds.Bottom) + 16;
            var above = (bounds.IsEmpty ? 0 : bounds.Top) - cardHeight - 16;
            // Puts the card 16 px below the target if it fits above the 8 px bottom margin, else
            // 16 px above, then clamps it inside the margins. Example: overlay height 600, target
            // bottom 500, card 150 high: below is 516, and 666 exceeds 592, so the card goes 166
            // above the target's top.
            var top = below + cardHeight <= ActualHeight - 8 ? below : above;
            top = Math.Max(8, Math.Min(top, ActualHeight - cardHeight - 8));
            Canvas.SetLeft(_card, left);
            Canvas.SetTop(_card, top);
            _highlight.BeginAnimation(OpacityProperty, new DoubleAnimation(0.45, 1,
                TimeSpan.FromMilliseconds(650)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        }

        private void OwnerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Re-renders the current step so the frame follows the target after the window
            // resizes.
            if (IsActive) ShowCurrent();
        }

        private void OwnerClosed(object sender, EventArgs e)
        {
            // Undoes everything Configure attached, so the overlay stops reacting once the window
            // is closed.
            Stop();
            if (_toggle != null) _toggle.Click -= Toggle;
            if (_owner != null)
            {
                _owner.SizeChanged -= OwnerSizeChanged;
                _owner.Closed -= OwnerClosed;
            }
        }
    }
}
