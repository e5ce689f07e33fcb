/*
 * Holds the settings for the cube tools: which wall and floor elements qualify by parameter
 * values, the numeric gaps and tolerances, and the section and dimension layout. It checks these
 * settings and saves or loads them as XML by reflecting over the public properties. A WPF control
 * edits a list of tracked parameter rules and checks both binding errors and the settings model.
 * Two Revit commands pass a license check and then open the same window, differing only in the
 * flag they pass. A small item class feeds a link drop-down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Evdefen.Commands.Openings
{
    /// <summary>
    /// Parameter values are kept as semicolon-separated lists that Matches compares one entry at a
    /// time, and the numeric values are checked by Validate.
    /// </summary>
    public sealed class CubeToolsSettings
    {
        public string WallParameter { get; set; } = "Группа модели";
        public string WallValues { get; set; } = "Кладка;Монолит";
        public string MasonryValues { get; set; } = "Кладка";
        public string ConcreteValues { get; set; } = "Монолит";
        public string FloorParameter { get; set; } = "Группа модели";
        public string FloorValues { get; set; } = "Монолит";
        public string DisciplineParameter { get; set; } = "Раздел";
        public string StructuralRoleParameter { get; set; } = "";
        public string ForbiddenWallValues { get; set; } = "Пилон;Диафрагма жесткости";
        public string IgnoredColumnNameParts { get; set; } = "ИОС_Стояк";
        public bool UseGeometry { get; set; } = true;
        public double MasonryGap { get; set; } = 120;
        public double ConcreteGap { get; set; } = 200;
        public double RoundingStep { get; set; } = 10;
        public double NumericTolerance { get; set; } = 0.5;
        public double SectionMargin { get; set; } = 300;
        public double DimensionOffset { get; set; } = 250;
        public bool ReverseDirection { get; set; }
        public int Scale { get; set; } = 50;
        public string SectionPrefix { get; set; } = EvdefenProduct.Name + " — Кубики";
        public string SectionTypeName { get; set; } = "";
        public string DimensionTypeName { get; set; } = "";

        /// <summary>
        /// Throws InvalidOperationException at the first rule that fails, in this order: required
        /// texts, positive numbers, tolerance against step, scale range, masonry and concrete
        /// overlap.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(WallParameter) || string.IsNullOrWhiteSpace(WallValues)
                || string.IsNullOrWhiteSpace(FloorParameter) || string.IsNullOrWhiteSpace(FloorValues))
                throw new InvalidOperationException("Укажите параметры и допустимые значения для стен и плит.");
            // NaN needs its own test because NaN <= 0 is false and would otherwise pass.
            foreach (double value in new double[] { MasonryGap, ConcreteGap, RoundingStep, NumericTolerance, SectionMargin, DimensionOffset })
                if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
                    throw new InvalidOperationException("Расстояния и допуски должны быть положительными числами.");
            // With the default step of 10 the tolerance must be below 5, so the default 0.5 passes
            // while 5 is rejected.
            if (NumericTolerance >= RoundingStep / 2)
                throw new InvalidOperationException("Допуск должен быть меньше половины шага кратности.");
            if (Scale < 1 || Scale > 1000) throw new InvalidOperationException("Масштаб: от 1 до 1000.");
            // Fails when any masonry entry also appears in the concrete list, compared without
            // case and surrounding spaces. Empty masonry entries never match, because Matches
            // skips blank list entries.
            if ((MasonryValues ?? "").Split(';').Any(v => Matches(v, ConcreteValues)))
                throw new InvalidOperationException("Одно значение стены не может одновременно означать кладку и монолит.");
        }

        // Сравнение со списком допустимых значений через ";" без учёта регистра.
        public static bool Matches(string value, string list)
        {
            // A null value or list counts as empty and blank entries are ignored, so an empty
            // value never matches. For example, "B " matches the list "A; b".
            return (list ?? "").Split(';').Any(x => !string.IsNullOrWhiteSpace(x)
                && string.Equals(x.Trim(), (value ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Writes one child element per public property, named after it. The invariant culture
        /// keeps the decimal separator as '.', so FromXml can read the text back.
        /// </summary>
        public XElement ToXml()
        {
            return new XElement("CubeTools", GetType().GetProperties()
                .Select(p => new XElement(p.Name, Convert.ToString(p.GetValue(this), CultureInfo.InvariantCulture))));
        }

        public static CubeToolsSettings FromXml(XElement xml)
        {
            // Starting from a new instance means that missing or unparsable elements keep their
            // default values, and a null element returns the defaults unchanged.
            CubeToolsSettings result = new CubeToolsSettings();
            if (xml == null) return result;
            foreach (PropertyInfo prop in typeof(CubeToolsSettings).GetProperties())
            {
                string value = (string)xml.Element(prop.Name); if (value == null) continue;
                // Only format and overflow errors are swallowed; any other conversion exception
                // propagates to the caller.
                try { prop.SetValue(result, Convert.ChangeType(value, prop.PropertyType, CultureInfo.InvariantCulture)); }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException) { /* keep defaults */ }
            }
            // Миграция: сохранённые старые значения отступа размера заменяются на 250.
            string storedOffset = (string)xml.Element("DimensionOffset");
            // Runs after the loop and overrides the value just loaded. It compares raw text, so
            // "10.0" would not be replaced.
            if (storedOffset == "10" || storedOffset == "100") result.DimensionOffset = 250;
            return result;
        }
    }

    public partial class CubeToolsSettingsControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Both fields stay null until ConfigureTrackedParameters is called; until then the add,
        /// pick and delete buttons do nothing.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<TrackedParameterRule> _trackedParameters;
        private System.Action _pickTrackedParameter;

        public CubeToolsSettingsControl()
        {
            InitializeComponent();
            _addTracked.Click += delegate
            {
                if (_trackedParameters == null || string.IsNullOrWhiteSpace(_trackedName.Text)) return;
                // A name is required, but the GUID may be empty; both are trimmed before the rule
                // is added and the inputs are cleared.
                _trackedParameters.Add(new TrackedParameterRule { Name = _trackedName.Text.Trim(), Guid = _trackedGuid.Text.Trim() });
                _trackedName.Clear(); _trackedGuid.Clear();
            };
            _pickTracked.Click += delegate { if (_pickTrackedParameter != null) _pickTrackedParameter(); };
            _deleteTracked.Click += delegate
            {
                if (_trackedParameters != null && _trackedList.SelectedItem is TrackedParameterRule r) _trackedParameters.Remove(r);
            };
        }

        /// <summary>
        /// The list shows the caller's collection directly, so adds and removes made here change
        /// that same collection.
        /// </summary>
        internal void ConfigureTrackedParameters(System.Collections.ObjectModel.ObservableCollection<TrackedParameterRule> source, Action pick)
        {
            _trackedParameters = source;
            _pickTrackedParameter = pick;
            _trackedList.ItemsSource = source;
        }

        /// <summary>
        /// Binding errors in any child control are checked first; the model rules run only when
        /// DataContext is a CubeToolsSettings and are skipped otherwise.
        /// </summary>
        public void ValidateSettings()
        {
            if (HasErrors(this)) throw new InvalidOperationException("Исправьте значения, выделенные в настройках кубиков.");
            (DataContext as CubeToolsSettings)?.Validate();
        }

        /// <summary>
        /// Walks the visual tree depth-first and stops at the first element that reports a
        /// validation error.
        /// </summary>
        private static bool HasErrors(System.Windows.DependencyObject value)
        {
            if (System.Windows.Controls.Validation.GetHasError(value)) return true;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(value); i++)
                if (HasErrors(System.Windows.Media.VisualTreeHelper.GetChild(value, i))) return true;
            return false;
        }
    }

    /// <summary>
    /// Manual transaction mode leaves any document changes to the opened window. A denied license
    /// returns Cancelled before the window opens.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class CubeWallSectionsCommand : Autodesk.Revit.UI.IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(
          Autodesk.Revit.UI.ExternalCommandData commandData,
          ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            if (!Evdefen.Licensing.LicenseGate.Allow(GetType())) return Autodesk.Revit.UI.Result.Cancelled;
            // Passes true, where CubeRequirementsCheckCommand passes false to the same Open call.
            return CubeToolsWindow.Open(commandData.Application, true);
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class CubeRequirementsCheckCommand : Autodesk.Revit.UI.IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(
          Autodesk.Revit.UI.ExternalCommandData commandData,
          ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            if (!Evdefen.Licensing.LicenseGate.Allow(GetType())) return Autodesk.Revit.UI.Result.Cancelled;
            return CubeToolsWindow.Open(commandData.Application, false);
        }
    }

    // Элемент выпадающего списка связей.
    internal sealed class CubeLinkChoice
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
