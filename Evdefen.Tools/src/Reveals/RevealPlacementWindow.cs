using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.Reveals
{
    /// <summary>
    /// Окно «Откосы»: типы наружного и внутреннего откоса, область и «Углубление».
    /// </summary>
    internal sealed class RevealPlacementWindow : Window
    {
        /// <summary>
        /// Each combo box gets at least the "Не размещать" item from Fill or the three scope items,
        /// so Accept always finds a selected item to cast.
        /// </summary>
        private readonly ComboBox _outer = new ComboBox { Margin = new Thickness(0, 4, 0, 10) };
        private readonly ComboBox _inner = new ComboBox { Margin = new Thickness(0, 4, 0, 10) };
        private readonly ComboBox _scope = new ComboBox { Margin = new Thickness(0, 4, 0, 10) };
        private readonly CheckBox _recess = new CheckBox
        {
            Content = "Углубление: крайний наружный слой уходит в молдинг и не входит в глубину наружного откоса",
            Margin = new Thickness(0, 4, 0, 4)
        };

        public RevealRunOptions Options { get; } = new RevealRunOptions();

        public RevealPlacementWindow(Document document)
        {
            Title = "Evdefen — откосы";
            Width = 520;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // If the theme fails to load, the window keeps the default WPF look.
            try
            {
                Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("/Evdefen.Core;component/UI/EvdefenTheme.xaml", UriKind.Relative)
                });
                // The style is applied only if the merged dictionary actually provides this key.
                if (TryFindResource("EvdefenWindowStyle") is Style style) Style = style;
            }
            catch
            {
            }

            Fill(_outer, RevealPlacementService.RevealTypes(document, RevealPlacementService.OuterKind));
            Fill(_inner, RevealPlacementService.RevealTypes(document, RevealPlacementService.InnerKind));
            _scope.Items.Add(new ComboBoxItem { Content = "Выбранные окна и двери", Tag = RevealScope.Selection });
            _scope.Items.Add(new ComboBoxItem { Content = "Окна и двери на активном виде", Tag = RevealScope.ActiveView });
            _scope.Items.Add(new ComboBoxItem { Content = "Все окна и двери проекта", Tag = RevealScope.Document });
            // Selection is the default scope. Accept casts SelectedItem, so some item must always
            // be selected.
            _scope.SelectedIndex = 0;

            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(new TextBlock { Text = "Наружный откос" });
            root.Children.Add(_outer);
            root.Children.Add(new TextBlock { Text = "Внутренний откос" });
            root.Children.Add(_inner);
            root.Children.Add(new TextBlock { Text = "Где разместить" });
            root.Children.Add(_scope);
            root.Children.Add(_recess);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            var place = new Button { Content = "Разместить", IsDefault = true, Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(4) };
            var cancel = new Button { Content = "Отмена", IsCancel = true, Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(4) };
            // Only the place button has a handler. Cancel closes through IsCancel, which leaves
            // DialogResult false and Options untouched.
            place.Click += (s, e) => Accept();
            actions.Children.Add(place);
            actions.Children.Add(cancel);
            root.Children.Add(actions);
            Content = root;
        }

        /// <summary>
        /// The first item, id 0, means the kind is not placed; the first found type is preselected.
        /// </summary>
        private static void Fill(ComboBox box, List<FamilySymbol> types)
        {
            // The tag is a boxed int, like the type ids below, so Accept's (int) unboxing works
            // for every item.
            box.Items.Add(new ComboBoxItem { Content = "Не размещать", Tag = 0 });
            foreach (var type in types)
                box.Items.Add(new ComboBoxItem { Content = type.FamilyName + " : " + type.Name, Tag = type.Id.IntegerValue });
            // With no types found, "Не размещать" stays selected and Accept reads id 0.
            box.SelectedIndex = types.Count > 0 ? 1 : 0;
        }

        private void Accept()
        {
            // With neither type chosen, Run refuses and the command shows its message.
            Options.OuterTypeId = (int)((ComboBoxItem)_outer.SelectedItem).Tag;
            Options.InnerTypeId = (int)((ComboBoxItem)_inner.SelectedItem).Tag;
            Options.Scope = (RevealScope)((ComboBoxItem)_scope.SelectedItem).Tag;
            Options.Recess = _recess.IsChecked == true;
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
