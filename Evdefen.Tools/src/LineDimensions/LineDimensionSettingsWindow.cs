using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.LineDimensions
{
    /// <summary>
    /// Окно «Настройки размеров»: что образмеривает «Размеры по линии» и как.
    /// </summary>
    internal sealed class LineDimensionSettingsWindow : Window
    {
        private readonly LineDimensionSettings _settings;
        private readonly CheckBox _walls = Check("Стены");
        private readonly CheckBox _grids = Check("Оси");
        private readonly CheckBox _openings = Check("Семейства: проёмы, колонны");
        private readonly CheckBox _separate = Check("Отдельные размеры вместо цепочки");
        private readonly ComboBox _wallMode = Combo("По граням с толщиной стены", "По осям стен", "По граням без толщины стены");
        private readonly CheckBox _ignoreThin = Check("Не образмеривать грани стен тоньше, мм:");
        private readonly TextBox _ignoreThinMm = new TextBox { Margin = new Thickness(0, 2, 0, 6) };
        private readonly TextBox _skipMm = new TextBox { Margin = new Thickness(0, 2, 0, 6) };
        private readonly TextBox _proximityMm = new TextBox { Margin = new Thickness(0, 2, 0, 6) };
        private readonly ComboBox _sideMode = Combo("Только с внутренней стороны линии", "С обеих сторон линии");
        private readonly TextBox _skipWords = new TextBox { Margin = new Thickness(0, 2, 0, 6) };
        private readonly List<Tuple<int, CheckBox, ComboBox>> _categories = new List<Tuple<int, CheckBox, ComboBox>>();

        public LineDimensionSettingsWindow(LineDimensionSettings settings)
        {
            _settings = settings;
            Title = "Evdefen — настройки размеров по линии";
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
                if (TryFindResource("EvdefenWindowStyle") is Style style) Style = style;
            }
            catch
            {
            }

            _walls.IsChecked = settings.IncludeWalls;
            _grids.IsChecked = settings.IncludeGrids;
            _openings.IsChecked = settings.IncludeOpenings;
            _separate.IsChecked = settings.SeparateDimensions;
            _wallMode.SelectedIndex = (int)settings.WallMode;
            _ignoreThin.IsChecked = settings.IgnoreThinWalls;
            _ignoreThinMm.Text = settings.IgnoreWallsUpToMillimeters.ToString("0.##");
            _skipMm.Text = settings.SkipWallsUpToMillimeters.ToString("0.##");
            _proximityMm.Text = settings.OpeningProximityMillimeters.ToString("0.##");
            _sideMode.SelectedIndex = (int)settings.FamilySideMode;
            _skipWords.Text = string.Join(", ", settings.SkipFamilyWords);

            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(_walls);
            root.Children.Add(_grids);
            root.Children.Add(_openings);
            root.Children.Add(_separate);
            root.Children.Add(new TextBlock { Text = "Привязка к стенам", Margin = new Thickness(0, 8, 0, 0) });
            root.Children.Add(_wallMode);
            root.Children.Add(_ignoreThin);
            root.Children.Add(_ignoreThinMm);
            root.Children.Add(new TextBlock { Text = "Не учитывать стены толщиной до, мм" });
            root.Children.Add(_skipMm);
            root.Children.Add(new TextBlock { Text = "Категории семейств (ни одной — двери и окна)", Margin = new Thickness(0, 8, 0, 0) });
            // Walls, doors, windows, columns and structural columns, by their BuiltInCategory numbers.
            AddCategory(root, (int)BuiltInCategory.OST_Walls, "Стены рядом с линией");
            AddCategory(root, (int)BuiltInCategory.OST_Doors, "Двери");
            AddCategory(root, (int)BuiltInCategory.OST_Windows, "Окна");
            AddCategory(root, (int)BuiltInCategory.OST_Columns, "Колонны");
            AddCategory(root, (int)BuiltInCategory.OST_StructuralColumns, "Несущие колонны");
            root.Children.Add(new TextBlock { Text = "Расстояние от линии до проёма, мм" });
            root.Children.Add(_proximityMm);
            root.Children.Add(_sideMode);
            root.Children.Add(new TextBlock { Text = "Пропускать семейства, в имени которых есть (через запятую)" });
            root.Children.Add(_skipWords);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            var save = new Button { Content = "Сохранить", IsDefault = true, Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(4) };
            var cancel = new Button { Content = "Отмена", IsCancel = true, Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(4) };
            save.Click += (s, e) => Accept();
            actions.Children.Add(save);
            actions.Children.Add(cancel);
            root.Children.Add(actions);
            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 760 };
        }

        private static CheckBox Check(string text) => new CheckBox { Content = text, Margin = new Thickness(0, 4, 0, 4) };

        /// <summary>Items in the order of the enum's values, so SelectedIndex is the value.</summary>
        private static ComboBox Combo(params string[] items)
        {
            var box = new ComboBox { Margin = new Thickness(0, 4, 0, 6) };
            foreach (string item in items) box.Items.Add(item);
            return box;
        }

        private void AddCategory(Panel root, int category, string name)
        {
            var check = Check(name);
            check.IsChecked = _settings.FamilyCategories.TryGetValue(category, out FamilyDimensionMode mode);
            var combo = Combo("По граням", "По центру");
            combo.SelectedIndex = (int)mode;
            combo.Width = 140;
            combo.Margin = new Thickness(12, 0, 0, 0);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(check);
            row.Children.Add(combo);
            root.Children.Add(row);
            _categories.Add(Tuple.Create(category, check, combo));
        }

        /// <summary>A comma is read as a decimal point; unreadable text keeps the old value.</summary>
        private static double Parse(string text, double fallback) => double.TryParse((text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : fallback;

        private void Accept()
        {
            _settings.IncludeWalls = _walls.IsChecked == true;
            _settings.IncludeGrids = _grids.IsChecked == true;
            _settings.IncludeOpenings = _openings.IsChecked == true;
            _settings.SeparateDimensions = _separate.IsChecked == true;
            _settings.WallMode = (WallDimensionMode)_wallMode.SelectedIndex;
            _settings.IgnoreThinWalls = _ignoreThin.IsChecked == true;
            _settings.IgnoreWallsUpToMillimeters = Parse(_ignoreThinMm.Text, _settings.IgnoreWallsUpToMillimeters);
            _settings.SkipWallsUpToMillimeters = Parse(_skipMm.Text, _settings.SkipWallsUpToMillimeters);
            _settings.OpeningProximityMillimeters = Parse(_proximityMm.Text, _settings.OpeningProximityMillimeters);
            _settings.FamilySideMode = (OpeningSideMode)_sideMode.SelectedIndex;
            _settings.FamilyCategories.Clear();
            foreach (var row in _categories.Where(x => x.Item2.IsChecked == true))
                _settings.FamilyCategories[row.Item1] = (FamilyDimensionMode)row.Item3.SelectedIndex;
            _settings.SkipFamilyWords = _skipWords.Text.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            DialogResult = true;
        }
    }
}
