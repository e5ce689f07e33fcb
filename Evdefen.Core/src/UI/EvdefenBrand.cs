/*
 * Exposes the palette's primary color and brush under brand names.
 */
using System.Windows.Media;

namespace Evdefen.UI
{
    public static class EvdefenBrand
    {
        public static Color PrimaryColor => EvdefenPalette.Primary;
        public static SolidColorBrush PrimaryBrush => EvdefenPalette.PrimaryBrush;
    }
}
