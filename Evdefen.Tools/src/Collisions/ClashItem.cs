/*
 * Holds one clash row: its names, grid location, detection date, element pair, clash point and
 * status, plus derived display values for age and novelty. Only Status and AssignedDepartment
 * raise change notifications. Status also announces StatusText, ShowAge, IsOld and IsNew, which
 * depend on it. NewSince and AgeAlertDays are static, so every item shares the same values.
 */
using System;
using System.ComponentModel;

namespace Evdefen.Commands.Collisions
{
    public class ClashItem : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string TestName { get; set; }
        public string ReportName { get; set; }
        public string TestKey { get; set; }
        public string GroupName { get; set; }
        public string GroupKey { get; set; }
        public string GridLocation { get; set; }
        public DateTime? DetectedAt { get; set; }

        // Коллизия, пришедшая в последней версии выгрузки. Задаётся на весь проект
        // перед построением документа, поэтому не привязывается к конкретному файлу.
        public static DateTime? NewSince { get; set; }

        public bool IsNew
        {
            get
            {
                // Dates are compared by calendar day only: a clash detected on the same day as
                // NewSince is not new, only one detected on a later day.
                return NewSince != null
                    && DetectedAt != null
                    && DetectedAt.Value.Date > NewSince.Value.Date
                    // Завершённая коллизия новой не бывает: «новая» значит ещё не исправлена.
                    && Status != ClashStatus.Fixed;
            }
        }

        public static int AgeAlertDays { get; set; } = 30;

        public int? AgeDays
        {
            get
            {
                if (DetectedAt == null)
                {
                    return null;
                }
                // A detection date in the future is clamped to 0 days.
                return Math.Max(0, (DateTime.Today - DetectedAt.Value.Date).Days);
            }
        }

        // Возраст нужен только тем, кто ещё работает с коллизией.
        // Уровень: от полпорога — 1, от порога — 2.
        public bool ShowAge => AgeDays != null && Status != ClashStatus.Fixed && !IsNew;

        /// <summary>
        /// The half-threshold test doubles the age instead of halving the threshold, so odd
        /// thresholds need no rounding. With 30: 14 days gives 0, 15 days gives 1, and 30 days
        /// gives 2. With 31: 16 days gives 32, which is at least 31, so level 1.
        /// </summary>
        public int AgeLevel => AgeDays == null ? 0 : AgeDays.Value >= AgeAlertDays ? 2 : (AgeDays.Value * 2 >= AgeAlertDays ? 1 : 0);

        /// <summary>
        /// Equivalent to not fixed, not new, and at or past the threshold. The HTML export counts
        /// these clashes as old.
        /// </summary>
        public bool IsOld => ShowAge && AgeLevel == 2;

        public string AgeText => AgeDays == null ? "" : AgeDays.Value + " дн.";

        public double? ClashPointX { get; set; }
        public double? ClashPointY { get; set; }
        public double? ClashPointZ { get; set; }
        public string ClashPointUnit { get; set; }
        public double? Distance { get; set; }

        public bool HasClashPoint
        {
            get { return ClashPointX != null && ClashPointY != null && ClashPointZ != null; }
        }

        public string ClashPointText
        {
            get
            {
                if (!HasClashPoint)
                {
                    return "";
                }

                // Each coordinate shows up to three decimals with trailing zeros dropped, so 1.5
                // gives "1.5" and 2.0 gives "2". No culture is passed, so the current culture
                // decides the decimal separator.
                return string.Format("X: {0:0.###}, Y: {1:0.###}, Z: {2:0.###}", ClashPointX, ClashPointY, ClashPointZ);
            }
        }
        public string ImagePath { get; set; }
        public ClashElement Element1 { get; set; }
        public ClashElement Element2 { get; set; }

        public string LayerSummary
        {
            get
            {
                var first = Element1?.Level;
                var second = Element2?.Level;

                if (string.IsNullOrWhiteSpace(first) && string.IsNullOrWhiteSpace(second))
                {
                    return "";
                }

                // Levels that differ only in case collapse into one, shown as the first element's
                // spelling: "L1" and "l1" give "L1".
                if (string.Equals(first, second, StringComparison.OrdinalIgnoreCase))
                {
                    return first ?? second;
                }

                // У коллизии два элемента: на разных уровнях сводим их через стрелку,
                // в том же порядке, что в выгрузке (элемент 1 ↔ элемент 2).
                return (first ?? "—") + " ↔ " + (second ?? "—");
            }
        }

        public string LocationAndLayers
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(LayerSummary))
                {
                    // Grid location and levels are separated by a padded middle dot. Without any
                    // levels, only the grid location is returned.
                    return GridLocation + "  ·  Слои: " + LayerSummary;
                }

                return GridLocation;
            }
        }

        ClashStatus _status;

        public ClashStatus Status
        {
            get { return _status; }
            set
            {
                // Setting the same status returns early and raises no notifications.
                if (_status == value)
                {
                    return;
                }
                _status = value;
                OnPropertyChanged("Status");
                OnPropertyChanged("StatusText");
                OnPropertyChanged("ShowAge");
                OnPropertyChanged("IsOld");
                OnPropertyChanged("IsNew");
            }
        }
        /// <summary>
        /// The placeholder text is the default, and the setter maps null or whitespace back to it,
        /// so the property never returns a blank value.
        /// </summary>
        private string _assignedDepartment = "Не назначено";

        public string AssignedDepartment
        {
            get { return _assignedDepartment; }
            set
            {
                // The blank check comes before the equality test, so setting blank on an
                // unassigned clash is a no-op with no notification.
                var normalized = string.IsNullOrWhiteSpace(value) ? "Не назначено" : value;
                if (_assignedDepartment == normalized)
                {
                    return;
                }

                _assignedDepartment = normalized;
                OnPropertyChanged("AssignedDepartment");
            }
        }

        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case ClashStatus.Active:
                        return "Активно";
                    case ClashStatus.Checked:
                        return "Проанализировано";
                    case ClashStatus.Approved:
                        return "Подтверждено";
                    case ClashStatus.Fixed:
                        return "Исправлено";
                    // Values outside the four named statuses give empty text.
                    default:
                        return "";
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
