/*
 * Builds a WPF dialog in code that lists Revit floor plans with checkboxes and gathers
 * masonry-plan settings: a view template, a name prefix and seven on/off switches for dimensions
 * and tags. The constructor seeds the controls from the given project style and prefix, and
 * pre-checks only the active plan. It lays out a DockPanel whose buttons and settings stay fixed
 * at the bottom while the plan list scrolls. Pressing Create runs Accept, which copies the checked
 * plan ids and control states into Options and closes the dialog with DialogResult true, so
 * callers read Options after ShowDialog returns true.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Evdefen.Commands.PlanPreparation
{
    /// <summary>
    /// Окно «Создать кладочный план»: список планов и параметры оформления.
    /// </summary>
    internal sealed class MasonryPlanWindow : Window
    {
        /// <summary>
        /// Pairs each plan checkbox with its ViewPlan, so Accept can turn checked boxes back into
        /// element ids without any lookup by name.
        /// </summary>
        private readonly List<Tuple<CheckBox, ViewPlan>> _plans = new List<Tuple<CheckBox, ViewPlan>>();
        private readonly ComboBox _template = new ComboBox { Margin = new Thickness(0, 4, 0, 10) };
        private readonly TextBox _prefix = new TextBox { Text = "К_", Margin = new Thickness(0, 4, 0, 10) };

        /// <summary>
        /// Unlike the other switches, this one is never restored from the project style, so it
        /// always starts checked.
        /// </summary>
        private readonly CheckBox _dimensions = new CheckBox
        {
            Content = "Размеры помещений (как «Размеры по линии»: толщины стен и чистые размеры)",
            IsChecked = true,
            Margin = new Thickness(0, 4, 0, 4)
        };
        private readonly CheckBox _tags = new CheckBox
        {
            Content = "Марки стен: одна на тип стены в помещении, фасадные слои — одна на фасад",
            IsChecked = true,
            Margin = new Thickness(0, 4, 0, 4)
        };
        private readonly CheckBox _axes = new CheckBox
        {
            Content = "Осевые размеры по фасадам",
            IsChecked = true,
            Margin = new Thickness(0, 4, 0, 4)
        };
        private readonly CheckBox _rooms = new CheckBox
        {
            Content = "Марки помещений: номер, площадь, марка номера",
            IsChecked = true,
            Margin = new Thickness(0, 4, 0, 4)
        };
        private readonly CheckBox _lintels = new CheckBox
        {
            Content = "Марки перемычек (ПР)",
            IsChecked = true,
            Margin = new Thickness(0, 4, 0, 4)
        };
        private readonly CheckBox _doors = new CheckBox
        {
            Content = "Марки проёмов дверей",
            IsChecked = true,
            Margin = new Thickness(0, 4, 0, 4)
        };
        private readonly CheckBox _openings = new CheckBox
        {
            Content = "Марки отверстий в стенах",
            IsChecked = true,
            Margin = new Thickness(0, 4, 0, 4)
        };

        /// <summary>
        /// Accept fills this object; Style is already set in the constructor, before any user
        /// input.
        /// </summary>
        public MasonryPlanOptions Options { get; } = new MasonryPlanOptions();

        public MasonryPlanWindow(IEnumerable<ViewPlan> plans, IEnumerable<View> templates,
                                  MasonryPlanStyle projectStyle, string prefix, ViewPlan active)
        {
            var usualTemplate = projectStyle.TemplateId;
            Options.Style = projectStyle;
            _prefix.Text = prefix;
            // Style flags override the default ticks only when Samples is above zero; with zero
            // samples every tag and axis box keeps its initial true.
            if (projectStyle.Samples > 0)
            {
                _rooms.IsChecked = projectStyle.TagsRooms;
                _tags.IsChecked = projectStyle.TagsWalls;
                _lintels.IsChecked = projectStyle.TagsLintels;
                _doors.IsChecked = projectStyle.TagsDoors;
                _openings.IsChecked = projectStyle.TagsOpenings;
                _axes.IsChecked = projectStyle.DimensionsAxes;
            }
            Title = "Evdefen — Создать кладочный план";
            Width = 660;
            Height = 760;
            MinWidth = 520;
            MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Any exception while loading the theme dictionary is ignored, and the window then
            // keeps the default WPF look.
            try
            {
                Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("/Evdefen.Core;component/UI/EvdefenTheme.xaml", UriKind.Relative)
                });
                if (TryFindResource("EvdefenWindowStyle") is Style style) Style = style;
            }
            catch
            {
            }

            var root = new DockPanel { Margin = new Thickness(16) };

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            var create = new Button
            {
                Content = "Создать",
                IsDefault = true,
                Padding = new Thickness(18, 6, 18, 6),
                Margin = new Thickness(4)
            };
            var cancel = new Button
            {
                Content = "Отмена",
                IsCancel = true,
                Padding = new Thickness(18, 6, 18, 6),
                Margin = new Thickness(4)
            };
            // Only Create has a handler. IsDefault lets Enter trigger it, and IsCancel on the
            // cancel button closes the dialog with a false result on click or Esc.
            create.Click += (s, e) => Accept();
            actions.Children.Add(create);
            actions.Children.Add(cancel);
            // Bottom-docked children stack upward in the order they are added, so this button row
            // ends up below the settings block added next.
            DockPanel.SetDock(actions, Dock.Bottom);
            root.Children.Add(actions);

            // что создаётся и какой шаблон — блок фиксирован снизу, не уезжает со списком
            var bottom = new StackPanel();
            DockPanel.SetDock(bottom, Dock.Bottom);
            bottom.Children.Add(new TextBlock { Text = "Шаблон вида", Margin = new Thickness(0, 12, 0, 0) });
            // The "no template" entry carries InvalidElementId, so every item's Tag holds an
            // ElementId for the cast in Accept.
            _template.Items.Add(new ComboBoxItem { Content = "Без шаблона", Tag = ElementId.InvalidElementId });
            foreach (View template in templates)
                _template.Items.Add(new ComboBoxItem { Content = template.Name, Tag = template.Id });
            // Selects the entry whose id matches the style's template; if none matches, for
            // example because that template is not in the list, the first entry ("no template") is
            // chosen.
            _template.SelectedItem = _template.Items.Cast<ComboBoxItem>().FirstOrDefault(
                                         x => (ElementId)x.Tag == usualTemplate)
                                     ?? _template.Items[0];
            bottom.Children.Add(_template);
            bottom.Children.Add(new TextBlock { Text = "Имя: префикс + имя уровня" });
            bottom.Children.Add(_prefix);
            bottom.Children.Add(_dimensions);
            bottom.Children.Add(_axes);
            bottom.Children.Add(_rooms);
            bottom.Children.Add(_tags);
            bottom.Children.Add(_lintels);
            bottom.Children.Add(_doors);
            bottom.Children.Add(_openings);
            root.Children.Add(bottom);

            var plansList = new StackPanel();
            foreach (ViewPlan plan in plans)
            {
                var cb = new CheckBox
                {
                    Content = plan.Name + "   (" + plan.GenLevel.Name + ")",
                    IsChecked = active != null && plan.Id == active.Id,
                    Margin = new Thickness(2)
                };
                _plans.Add(Tuple.Create(cb, plan));
                plansList.Children.Add(cb);
            }
            var placeholder = new TextBlock
            {
                Text = "Исходные планы (по одному кладочному плану на каждый)",
                Margin = new Thickness(0, 0, 0, 6)
            };
            // The ScrollViewer added after this is the last, undocked child, so it fills whatever
            // space is left between the header and the bottom blocks.
            DockPanel.SetDock(placeholder, Dock.Top);
            root.Children.Add(placeholder);
            root.Children.Add(new ScrollViewer
            {
                Content = plansList,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });

            Content = root;
        }

        private void Accept()
        {
            Options.SourceViewIds.Clear();
            // IsChecked is a nullable bool, and comparing with true counts an indeterminate (null)
            // state as unchecked.
            Options.SourceViewIds.AddRange(_plans.Where(x => x.Item1.IsChecked == true).Select(x => x.Item2.Id));
            // With nothing checked, the message is shown and DialogResult stays unset, so the
            // window stays open with SourceViewIds empty.
            if (Options.SourceViewIds.Count == 0)
            {
                MessageBox.Show(this, "Отметьте хотя бы один план.", Title);
                return;
            }
            // The constructor always sets SelectedItem, and every item's Tag is an ElementId, so
            // this reads the chosen template id.
            Options.TemplateId = (ElementId)((ComboBoxItem)_template.SelectedItem).Tag;
            // The null-coalescing fallback ensures Prefix is never null; an empty prefix is kept
            // as is.
            Options.Prefix = _prefix.Text ?? "";
            Options.Dimensions = _dimensions.IsChecked == true;
            Options.Tags = _tags.IsChecked == true;
            Options.AxisDimensions = _axes.IsChecked == true;
            Options.RoomTags = _rooms.IsChecked == true;
            Options.LintelTags = _lintels.IsChecked == true;
            Options.DoorTags = _doors.IsChecked == true;
            Options.OpeningTags = _openings.IsChecked == true;
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
