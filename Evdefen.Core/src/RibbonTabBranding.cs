/*
 * Puts a small filled vector icon at the front of the header of one ribbon tab, found by name, and
 * puts it back whenever the ribbon rebuilds that header. Start records the tab name and makes a
 * first attempt; each attempt finds the tab, walks the visual tree breadth-first to its header
 * button, finds the panel holding the caption and inserts the icon at index 0. When the tab or
 * header is not ready, Schedule retries on the ribbon dispatcher with at most one retry pending.
 * Icon and ribbon are held through weak references, and the ribbon SizeChanged and icon Unloaded
 * events start new attempts once the icon has left the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using Autodesk.Windows;
using Evdefen.Commands.Collisions;
using Evdefen.UI;

namespace Evdefen
{
    /// <summary>
    /// Вставляет значок в заголовок вкладки Ribbon с заданным именем и восстанавливает его,
    /// если лента перестроила заголовок.
    /// </summary>
    public static class RibbonTabBranding
    {
        /// <summary>
        /// Wait before each timer-driven retry, used from attempt 2 on.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(120);
        /// <summary>
        /// Tag set on the inserted Path, used to recognise an icon already present in a header
        /// panel.
        /// </summary>
        private const string Marker = "Evdefen.RibbonTabIcon";
        /// <summary>
        /// Schedule drops any attempt numbered above this, so a chain started by Start runs at most
        /// 13 attempts, numbered 0 through 12.
        /// </summary>
        private const int MaxAttempts = 12;

        private static System.WeakReference<Path> _icon;
        private static System.WeakReference<RibbonControl> _watchedRibbon;
        /// <summary>
        /// Set while a retry is queued, so failures and events arriving meanwhile do not queue a
        /// second one.
        /// </summary>
        private static bool _retryPending;
        /// <summary>
        /// Parsed once, frozen and then shared by every icon instance.
        /// </summary>
        private static Geometry _geometry;
        private static string _tabName;

        private static System.Windows.Media.Color Accent => EvdefenPalette.Primary;

        public static void Start(string tabName)
        {
            _tabName = tabName;
            // The first attempt runs synchronously on the calling thread; if it cannot finish, it
            // hands over to Schedule.
            TryInsert(0);
        }

        public static void Stop()
        {
            // Errors while unhooking are swallowed so that the fields below are reset in every
            // case.
            try
            {
                if (_icon != null && _icon.TryGetTarget(out var icon)) Detach(icon);
                if (_watchedRibbon != null && _watchedRibbon.TryGetTarget(out var ribbon))
                    ((FrameworkElement)ribbon).SizeChanged -= RibbonSizeChanged;
            }
            catch { }
            _icon = null;
            _watchedRibbon = null;
            _retryPending = false;
        }

        private static void TryInsert(int attempt)
        {
            try
            {
                // An icon still attached to a presentation source means there is nothing to do.
                if (IsIconAlive()) return;
                var ribbon = ComponentManager.Ribbon;
                if (ribbon == null) return;
                // Hooks SizeChanged before looking for the tab, so later layout changes can start
                // a retry even when this attempt fails.
                Watch(ribbon);

                // The tab name must match exactly, including case.
                var tab = ribbon.Tabs.FirstOrDefault(item => string.Equals(item.Name, _tabName, StringComparison.Ordinal));
                if (tab == null)
                {
                    Schedule(ribbon.Dispatcher, attempt + 1);
                    return;
                }

                // If either the header button or its content panel is not found, another attempt
                // with the next number is scheduled.
                var panel = FindTabButton(ribbon, tab, _tabName) is FrameworkElement element
                    ? FindContentPanel(element)
                    : null;
                if (panel == null)
                {
                    Schedule(ribbon.Dispatcher, attempt + 1);
                    return;
                }

                InsertInto(panel);
            }
            catch (Exception ex)
            {
                // An exception ends this chain of attempts: it is only logged and no retry is
                // scheduled here.
                EvdefenLogger.Info("Оформление вкладки " + EvdefenProduct.Name + " пропущено: " + ex.Message);
            }
        }

        private static void InsertInto(Panel panel)
        {
            // An icon carrying the marker tag already in this panel is adopted instead of
            // inserting a second one.
            var existing = panel.Children.OfType<Path>().FirstOrDefault(item => Equals(item.Tag, Marker));
            if (existing != null)
            {
                Track(existing);
                return;
            }

            // Lays the caption out in a row so the icon sits left of the text; vertical centering
            // keeps icon and text on one line.
            if (panel is StackPanel stack) stack.Orientation = Orientation.Horizontal;
            foreach (var child in panel.Children.OfType<FrameworkElement>())
            {
                child.VerticalAlignment = VerticalAlignment.Center;
            }

            // A frozen brush can be shared and is not bound to the thread that created it.
            var fill = new SolidColorBrush(Accent);
            fill.Freeze();
            var icon = new Path
            {
                Data = GetGeometry(),
                Stretch = Stretch.Uniform,
                Width = 16,
                Height = 14,
                Fill = fill,
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Focusable = false,
                IsHitTestVisible = false,
                Tag = Marker
            };
            panel.Children.Insert(0, icon);
            Track(icon);
        }

        private static Geometry GetGeometry()
        {
            if (_geometry != null) return _geometry;
            _geometry = Geometry.Parse(
                "F1 M 0.8,0.8 L 10.9,6.2 L 12.0,8.9 L 15.2,9.7 L 12.6,12.0 " +
                "L 10.0,10.5 L 8.8,7.5 L 2.2,4.6 Z M 3.0,6.0 L 7.8,8.7 L 9.0,12.0 L 6.0,10.4 Z " +
                "M 4.8,11.0 L 7.0,12.2 L 5.8,13.5 Z");
            _geometry.Freeze();
            return _geometry;
        }

        /// <summary>
        /// Breadth-first search for an element whose type is named RibbonTabButton. A button whose
        /// DataContext is the tab itself is returned at once; otherwise the first button whose
        /// "mContent" TextBlock shows the tab name is remembered and returned after the whole tree
        /// is visited, or null if none matched.
        /// </summary>
        private static FrameworkElement FindTabButton(DependencyObject root, RibbonTab tab, string tabName)
        {
            FrameworkElement byName = null;
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (current is FrameworkElement element &&
                    string.Equals(element.GetType().Name, "RibbonTabButton", StringComparison.Ordinal))
                {
                    if (ReferenceEquals(element.DataContext, tab)) return element;
                    if (byName == null)
                    {
                        var text = FindDescendant<TextBlock>(element, "mContent");
                        if (text != null && string.Equals(text.Text, tabName, StringComparison.Ordinal)) byName = element;
                    }
                }
                // VisualTreeHelper only walks Visual and Visual3D nodes, so any other node is
                // treated as a leaf.
                if (current is Visual || current is Visual3D)
                {
                    var count = VisualTreeHelper.GetChildrenCount(current);
                    for (var i = 0; i < count; i++) queue.Enqueue(VisualTreeHelper.GetChild(current, i));
                }
            }
            return byName;
        }

        /// <summary>
        /// Prefers the "mStackPanel" StackPanel; failing that, takes the parent of the "mContent"
        /// TextBlock, or of the first TextBlock found, when that parent is a Panel.
        /// </summary>
        private static Panel FindContentPanel(DependencyObject button)
        {
            var stack = FindDescendant<StackPanel>(button, "mStackPanel");
            if (stack != null) return stack;
            var text = FindDescendant<TextBlock>(button, "mContent") ?? FindDescendant<TextBlock>(button, null);
            return text != null ? VisualTreeHelper.GetParent(text) as Panel : null;
        }

        /// <summary>
        /// Depth-first, pre-order search that may return root itself; a null name accepts any
        /// element of type T.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject root, string name) where T : FrameworkElement
        {
            if (root == null) return null;
            if (root is T typed && (name == null || typed.Name == name)) return typed;
            if (!(root is Visual) && !(root is Visual3D)) return null;

            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var found = FindDescendant<T>(VisualTreeHelper.GetChild(root, i), name);
                if (found != null) return found;
            }
            return null;
        }

        private static void Schedule(Dispatcher dispatcher, int attempt)
        {
            // Does nothing without a dispatcher, past the attempt limit, or when a retry is
            // already queued.
            if (dispatcher == null || attempt > MaxAttempts || _retryPending) return;
            _retryPending = true;
            // Первые попытки выполняются сразу через диспетчер, последующие — с задержкой по таймеру.
            if (attempt < 2)
            {
                // Background priority lets the ribbon finish pending layout work before the
                // attempt runs.
                dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    _retryPending = false;
                    TryInsert(attempt);
                }));
                return;
            }
            // A new one-shot timer for each retry; its Tick handler stops it before doing anything
            // else.
            var timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = RetryDelay };
            timer.Tick += (sender, args) =>
            {
                timer.Stop();
                _retryPending = false;
                // Skips the attempt if the icon came back during the delay.
                if (!IsIconAlive()) TryInsert(attempt);
            };
            timer.Start();
        }

        private static void Watch(RibbonControl ribbon)
        {
            // If this ribbon is already being watched, the existing subscription is kept; the
            // remove before add keeps a single handler otherwise.
            if (_watchedRibbon != null && _watchedRibbon.TryGetTarget(out var old) && ReferenceEquals(old, ribbon)) return;
            ((FrameworkElement)ribbon).SizeChanged -= RibbonSizeChanged;
            ((FrameworkElement)ribbon).SizeChanged += RibbonSizeChanged;
            _watchedRibbon = new System.WeakReference<RibbonControl>(ribbon);
        }

        private static void RibbonSizeChanged(object sender, SizeChangedEventArgs args)
        {
            // Starts at attempt 2, so these retries go straight to the delayed timer path.
            if (!IsIconAlive() && sender is RibbonControl ribbon) Schedule(ribbon.Dispatcher, 2);
        }

        private static void Track(Path icon)
        {
            _icon = new System.WeakReference<Path>(icon);
            // Remove before add keeps exactly one handler when the same element is tracked again.
            icon.Unloaded -= IconUnloaded;
            icon.Unloaded += IconUnloaded;
        }

        private static void IconUnloaded(object sender, RoutedEventArgs args)
        {
            if (!(sender is Path icon)) return;
            icon.Unloaded -= IconUnloaded;
            _icon = null;
            // The header was unloaded, so a delayed retry is scheduled to insert a new icon.
            Schedule(icon.Dispatcher, 2);
        }

        private static bool IsIconAlive()
        {
            // A Path that still exists but has no presentation source counts as gone, and its weak
            // reference is dropped.
            if (_icon != null && _icon.TryGetTarget(out var icon))
                if (PresentationSource.FromVisual(icon) != null) return true;
                else _icon = null;
            return false;
        }

        private static void Detach(Path icon)
        {
            icon.Unloaded -= IconUnloaded;
            if (icon.Parent is Panel panel) panel.Children.Remove(icon);
        }
    }
}
