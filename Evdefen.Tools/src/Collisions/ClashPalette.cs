/*
 * Maps clash statuses and chart series to brushes. Status backgrounds and foregrounds are fetched
 * from the shared palette on every property read and are not cached here. The accent and series
 * brushes are fixed colours, created once and frozen. AccentOf, BackgroundOf and ForegroundOf
 * share one fallback: any status other than Fixed, Approved or Checked gets the Active brushes.
 */
using System.Windows.Media;
using Evdefen.UI;

namespace Evdefen.Commands.Collisions
{
    public static class ClashPalette
    {
        // Фон и текст статусов берутся из общей палитры интерфейса.
        public static SolidColorBrush ActiveBackground { get { return EvdefenPalette.Brush(EvdefenPalette.DangerBg); } }

        public static SolidColorBrush ActiveForeground { get { return EvdefenPalette.Brush(EvdefenPalette.Danger); } }

        public static SolidColorBrush CheckedBackground { get { return EvdefenPalette.Brush(EvdefenPalette.AccentHover); } }

        public static SolidColorBrush CheckedForeground { get { return EvdefenPalette.Brush(EvdefenPalette.PrimaryText); } }

        public static SolidColorBrush ApprovedBackground { get { return EvdefenPalette.Brush(EvdefenPalette.WarningBg); } }

        public static SolidColorBrush ApprovedForeground { get { return EvdefenPalette.Brush(EvdefenPalette.Warning); } }

        public static SolidColorBrush FixedBackground { get { return EvdefenPalette.Brush(EvdefenPalette.SuccessBg); } }

        public static SolidColorBrush FixedForeground { get { return EvdefenPalette.Brush(EvdefenPalette.Success); } }

        // Нейтральное — шкала текста (угасание, границы, контрастный текст на заливке).
        public static SolidColorBrush Muted { get { return EvdefenPalette.Brush(EvdefenPalette.Muted); } }

        public static SolidColorBrush Text { get { return EvdefenPalette.Brush(EvdefenPalette.Text); } }

        public static SolidColorBrush Border { get { return EvdefenPalette.Brush(EvdefenPalette.Edge); } }

        /// <summary>
        /// Freezing makes the brush immutable and usable from any thread, which these static shared
        /// instances rely on.
        /// </summary>
        private static SolidColorBrush Brush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Accent colours are fixed values, independent of the current theme, unlike the status
        /// backgrounds and foregrounds above.
        /// </summary>
        public static readonly SolidColorBrush ActiveAccent = Brush(229, 72, 77);
        public static readonly SolidColorBrush CheckedAccent = Brush(46, 144, 250);
        public static readonly SolidColorBrush ApprovedAccent = Brush(245, 165, 36);
        public static readonly SolidColorBrush FixedAccent = Brush(23, 178, 106);

        public static SolidColorBrush AccentOf(ClashStatus status)
        {
            switch (status)
            {
                case ClashStatus.Fixed:    return FixedAccent;
                case ClashStatus.Approved: return ApprovedAccent;
                case ClashStatus.Checked:  return CheckedAccent;
                // The default case covers Active and any other value.
                default:                   return ActiveAccent;
            }
        }

        public static SolidColorBrush BackgroundOf(ClashStatus status)
        {
            switch (status)
            {
                case ClashStatus.Fixed:    return FixedBackground;
                case ClashStatus.Approved: return ApprovedBackground;
                case ClashStatus.Checked:  return CheckedBackground;
                default:                   return ActiveBackground;
            }
        }

        public static SolidColorBrush ForegroundOf(ClashStatus status)
        {
            switch (status)
            {
                case ClashStatus.Fixed:    return FixedForeground;
                case ClashStatus.Approved: return ApprovedForeground;
                case ClashStatus.Checked:  return CheckedForeground;
                default:                   return ActiveForeground;
            }
        }

        // Цвета серий на графике.
        public static readonly SolidColorBrush[] Series =
        {
            Brush(46, 144, 250),
            Brush(18, 158, 94),
            Brush(217, 130, 11),
            Brush(122, 90, 248),
            Brush(229, 72, 77),
            Brush(8, 145, 178),
            Brush(221, 46, 156),
            Brush(93, 107, 130),
            Brush(76, 154, 22),
        };

        /// <summary>
        /// Trend colours reuse the status foregrounds: Worse matches Active and Better matches
        /// Fixed.
        /// </summary>
        public static SolidColorBrush Worse { get { return ActiveForeground; } }

        public static SolidColorBrush Better { get { return FixedForeground; } }
    }
}
