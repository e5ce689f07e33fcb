/*
 * Applies the current palette to a window's native frame through the DWM: dark mode, optional
 * square corners, and caption, title text and border colours. Setting the attached Themed property
 * to true on a Window triggers this once, right away if its handle exists or else on
 * SourceInitialized. RadiusExtension supplies corner radii from XAML and forces zero when square
 * corners are on.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Evdefen.UI
{
    /// <summary>
    /// Приводит системный заголовок окна к активной палитре Evdefen и
    /// синхронизирует тёмный режим с theme.txt плагина.
    /// </summary>
    public static class EvdefenWindowChrome
    {
        /// <summary>
        /// Attribute ids passed to DwmSetWindowAttribute; 20 is tried first for dark mode and 19
        /// only when that call fails.
        /// </summary>
        private const int DwmUseImmersiveDarkModeOld = 19;
        private const int DwmUseImmersiveDarkMode = 20;
        private const int DwmBorderColor = 34;
        private const int DwmCaptionColor = 35;
        private const int DwmTextColor = 36;
        private const int DwmCornerPreference = 33;
        /// <summary>
        /// Corner-preference value meaning do not round.
        /// </summary>
        private const int DwmDoNotRound = 1;

        public static readonly DependencyProperty ThemedProperty =
            DependencyProperty.RegisterAttached("Themed", typeof(bool), typeof(EvdefenWindowChrome),
                new PropertyMetadata(false, OnThemedChanged));

        public static bool GetThemed(DependencyObject element) => (bool)element.GetValue(ThemedProperty);

        public static void SetThemed(DependencyObject element, bool value) => element.SetValue(ThemedProperty, value);

        /// <summary>
        /// Ignored for targets that are not a Window and for a new value of false; clearing the
        /// property does not undo colours already applied.
        /// </summary>
        private static void OnThemedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is Window window) || !(bool)e.NewValue) return;
            if (new WindowInteropHelper(window).Handle != IntPtr.Zero) Apply(window);
            else window.SourceInitialized += (s, args) => Apply(window);
        }

        /// <summary>
        /// Reads EvdefenPalette.Current at the moment it runs, and nothing here re-runs it after a
        /// later theme change; any exception is swallowed, leaving the default frame.
        /// </summary>
        private static void Apply(Window window)
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                if (hwnd == IntPtr.Zero) return;
                EvdefenPaletteTheme theme = EvdefenPalette.Current;
                int dark = theme.IsDark ? 1 : 0;
                // A non-zero HRESULT for the newer id leads to a retry with the older one.
                if (DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkMode, ref dark, sizeof(int)) != 0)
                    DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkModeOld, ref dark, sizeof(int));
                // Only ever sets square corners; with the flag off, the system's default rounding
                // is left as it is.
                if (EvdefenPalette.SquareCorners)
                {
                    int square = DwmDoNotRound;
                    DwmSetWindowAttribute(hwnd, DwmCornerPreference, ref square, sizeof(int));
                }
                // DWM expects a COLORREF laid out as 0x00BBGGRR, e.g. #1677FF becomes 0x00FF7716;
                // the results of these three calls are not checked.
                int caption = ColorRef(theme.Surface), text = ColorRef(theme.Text), border = ColorRef(theme.Edge);
                DwmSetWindowAttribute(hwnd, DwmCaptionColor, ref caption, sizeof(int));
                DwmSetWindowAttribute(hwnd, DwmTextColor, ref text, sizeof(int));
                DwmSetWindowAttribute(hwnd, DwmBorderColor, ref border, sizeof(int));
            }
            catch { }
        }

        private static int ColorRef(Color color) => color.R | (color.G << 8) | (color.B << 16);

        [System.Runtime.InteropServices.DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    }

    /// <summary>
    /// Радиус углов элемента из разметки: при включённых квадратных углах
    /// (EvdefenPalette.SquareCorners) всегда 0.
    /// </summary>
    [System.Windows.Markup.MarkupExtensionReturnType(typeof(CornerRadius))]
    public sealed class RadiusExtension : System.Windows.Markup.MarkupExtension
    {
        private readonly CornerRadius _radius;

        /// <summary>
        /// Numbers may be separated by commas or spaces and are parsed with the invariant culture:
        /// one number gives a uniform radius, exactly four give top-left, top-right, bottom-right
        /// and bottom-left, and two or three use only the first. Unparsable entries become 0, and
        /// null or empty input gives 0.
        /// </summary>
        public RadiusExtension(string value)
        {
            string[] parts = (value ?? "0").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            double[] n = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                double.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out n[i]);
            _radius = n.Length == 4 ? new CornerRadius(n[0], n[1], n[2], n[3])
                : n.Length >= 1 ? new CornerRadius(n[0]) : new CornerRadius(0);
        }

        /// <summary>
        /// Evaluated when the markup loads, so toggling SquareCorners affects only elements created
        /// afterwards.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
            => EvdefenPalette.SquareCorners ? new CornerRadius(0) : _radius;
    }
}
