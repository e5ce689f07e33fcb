/*
 * Converts a ClashStatus into a display label for WPF bindings and turns label text back into a
 * status. Convert returns an empty string for anything that is not a ClashStatus, or for a status
 * not listed in its switch. ConvertBack accepts the label that Convert produces and one other
 * spelling for each status. It falls back to Active for null or unrecognised text, so every label
 * Convert produces comes back as the same status.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Evdefen.Commands.Collisions
{
    /// <summary>
    /// Конвертер для отображения статуса в понятном формате
    /// </summary>
    public class ClashStatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is ClashStatus status))
                return string.Empty;

            switch (status)
            {
                case ClashStatus.Active:
                    return "Активно";
                case ClashStatus.Checked:
                    return "Проанализировано";
                case ClashStatus.Approved:
                    return "Подтверждено";
                case ClashStatus.Fixed:
                    return "Исправлено";
                default:
                    return string.Empty;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return ClashStatus.Active;

            // ToString lets non-string values be matched by their text; a boxed ClashStatus.Fixed
            // gives its enum name, which matches no case and so becomes Active.
            switch (value.ToString())
            {
                case "Активная":
                case "Активно":
                    return ClashStatus.Active;
                case "Отработана":
                case "Проанализировано":
                    return ClashStatus.Checked;
                case "Подтвержденная":
                case "Подтверждено":
                    return ClashStatus.Approved;
                case "Исправлена":
                case "Исправлено":
                    return ClashStatus.Fixed;
                default:
                    return ClashStatus.Active;
            }
        }
    }
}
