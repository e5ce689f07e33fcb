/*
 * Provides application-wide colour themes: six fixed presets plus one custom slot derived from a
 * single accent colour. The chosen theme, a square-corner flag and the custom parameters are
 * stored in a small key=value file. EvdefenPaletteTheme is an immutable set of 28 colours, built
 * either from hex strings or, for the custom slot, computed by FromPrimary from a base preset.
 * EvdefenPalette loads the file lazily once under a lock, resolves the current theme and writes
 * the file back after every change. Its static colour properties forward to the current theme, and
 * frozen brushes are cached per colour, with the primary brush reset whenever the theme changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Evdefen.Commands.Collisions;

namespace Evdefen.UI
{
    /// <summary>
    /// Единая тема Evdefen: набор глобальных light/dark палитр.
    /// Визуальный рендер тут не меняется: только общие цвета, границы и формы.
    /// </summary>
    public sealed class EvdefenPaletteTheme
    {
        /// <summary>
        /// Expects at least 28 bare RRGGBB strings in the fixed order listed above the presets;
        /// fewer throw IndexOutOfRangeException, extra entries are ignored, and a malformed string
        /// throws from the converter. Each string is converted once here, so every property is a
        /// plain stored colour.
        /// </summary>
        internal EvdefenPaletteTheme(string id, string title, bool dark, params string[] hex)
        {
            Id = id;
            Title = title;
            IsDark = dark;
            Primary = FromHex(hex[0]);
            PrimaryText = FromHex(hex[1]);
            PrimaryDeep = FromHex(hex[2]);
            AccentHover = FromHex(hex[3]);
            AccentSelected = FromHex(hex[4]);
            AccentTint = FromHex(hex[5]);
            AccentBorder = FromHex(hex[6]);
            FieldHover = FromHex(hex[7]);
            Window = FromHex(hex[8]);
            Surface = FromHex(hex[9]);
            Panel = FromHex(hex[10]);
            Text = FromHex(hex[11]);
            Muted = FromHex(hex[12]);
            Edge = FromHex(hex[13]);
            BorderStrong = FromHex(hex[14]);
            Divider = FromHex(hex[15]);
            Header = FromHex(hex[16]);
            AltRow = FromHex(hex[17]);
            Subtle = FromHex(hex[18]);
            Danger = FromHex(hex[19]);
            DangerBg = FromHex(hex[20]);
            DangerBorder = FromHex(hex[21]);
            Warning = FromHex(hex[22]);
            WarningBg = FromHex(hex[23]);
            WarningBorder = FromHex(hex[24]);
            Success = FromHex(hex[25]);
            SuccessBg = FromHex(hex[26]);
            SuccessBorder = FromHex(hex[27]);
        }

        public string Id { get; }
        public string Title { get; }
        public Color Primary { get; }
        public Color PrimaryText { get; }
        public Color PrimaryDeep { get; }
        public Color AccentHover { get; }
        public Color AccentSelected { get; }
        public Color AccentTint { get; }
        public Color AccentBorder { get; }
        public Color FieldHover { get; }
        public Color Window { get; }
        public Color Surface { get; }
        public Color Panel { get; }
        public Color Text { get; }
        public Color Muted { get; }
        public Color Edge { get; }
        public Color BorderStrong { get; }
        public Color Divider { get; }
        public Color Header { get; }
        public Color AltRow { get; }
        public Color Subtle { get; }
        public Color Danger { get; }
        public Color DangerBg { get; }
        public Color DangerBorder { get; }
        public Color Warning { get; }
        public Color WarningBg { get; }
        public Color WarningBorder { get; }
        public Color Success { get; }
        public Color SuccessBg { get; }
        public Color SuccessBorder { get; }
        public bool IsDark { get; }

        /// <summary>
        /// Prefixes '#' so ColorConverter reads the six digits as opaque RGB; an eight-digit string
        /// would instead be read as ARGB.
        /// </summary>
        private static Color FromHex(string hex) => (Color)ColorConverter.ConvertFromString("#" + hex);

        /// <summary>
        /// Собрать полную палитру из одного акцентного цвета. Хром (окно,
        /// поверхности, текст, границы) берётся у переданной базы и слегка
        /// тонируется акцентом. Акцент при нехватке контраста затемняется на
        /// светлой теме и осветляется на тёмной; производные акцентные цвета
        /// смешиваются из него.
        /// </summary>
        internal static EvdefenPaletteTheme FromPrimary(
            string id, string title, bool dark, Color primary, EvdefenPaletteTheme basis)
        {
            // Produces bare RRGGBB with alpha dropped, the form the constructor's FromHex expects.
            string ToHex(Color color) => color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
            Color white = Colors.White, black = Colors.Black;
            // p is captured and reassigned by PushAccent, and Tint and every derived accent below
            // read it, so they see the adjusted accent only because PushAccent runs first.
            Color p = primary;

            void PushAccent()
            {
                // Light base: darken the accent 8% toward black, at most 12 steps, until its
                // contrast against white reaches 3.0; each step moves every channel 8% of the way
                // to zero, e.g. 200 becomes 184. If 12 steps are not enough, the loop simply stops
                // and the accent is used as it is.
                for (int i = 0; i < 12 && !dark && Contrast(p, white) < 3.0; i++) p = Mix(p, black, 0.08);
                // Dark base: the mirror case, lightening toward white until contrast against the
                // base surface reaches 2.5; only one of the two loops can run, since each one
                // tests dark.
                for (int i = 0; i < 12 && dark && Contrast(p, basis.Surface) < 2.5; i++) p = Mix(p, white, 0.08);
            }
            // Нейтральный цвет базы с небольшой примесью акцента.
            Color Tint(Color neutral, double by) => Mix(neutral, p, by);

            // Must run before the derived colours below, which are all mixed from p.
            PushAccent();

            // Text and subtle are copied from the base unchanged, while edge and divider get a
            // small accent tint further down.
            Color surface = basis.Surface, text = basis.Text, edge = basis.Edge,
                  divider = basis.Divider, subtle = basis.Subtle;
            Color pText, pDeep, accentHover, accentSelected, accentTint, accentBorder, fieldHover;
            // Dark variants lighten the accent for foreground use and blend the base surface
            // toward it for tint, hover, selection and border; e.g. accentHover is 84% surface and
            // 16% accent.
            if (dark)
            {
                pText = Mix(p, white, 0.45);     // светлый акцент для текста/бейджей
                pDeep = Mix(p, white, 0.62);
                accentTint = Mix(surface, p, 0.08);
                accentHover = Mix(surface, p, 0.16);
                fieldHover = Mix(surface, p, 0.12);
                accentBorder = Mix(surface, p, 0.55);
                accentSelected = Mix(surface, p, 0.30);
            }
            else
            {
                // Light variants darken the accent for text and mix the tints from pure white
                // rather than the base surface, so tint and hover stay very close to white
                // (fieldHover is only 2% accent).
                pText = Mix(p, black, 0.30);     // насыщенный тёмный из акцента
                pDeep = Mix(p, black, 0.50);
                accentTint = Mix(white, p, 0.045);
                accentHover = Mix(white, p, 0.09);
                fieldHover = Mix(white, p, 0.02);
                accentBorder = Mix(white, p, 0.55);
                accentSelected = Mix(white, p, 0.20);
            }

            // The array order must match the indices read by the constructor; swapping two entries
            // silently swaps those roles. Surface stays exactly the base surface on light themes
            // but is tinted 2% on dark ones, while muted, subtle and all state colours are copied
            // from the base unchanged.
            return new EvdefenPaletteTheme(id, title, dark, new[]
            {
                // primary, primaryText, primaryDeep, accentHover, accentSelected,
                // accentTint, accentBorder, fieldHover : всё родное акценту
                ToHex(p), ToHex(pText), ToHex(pDeep), ToHex(accentHover), ToHex(accentSelected),
                ToHex(accentTint), ToHex(accentBorder), ToHex(fieldHover),
                ToHex(Tint(basis.Window, 0.03)), ToHex(dark ? Tint(surface, 0.02) : surface),
                ToHex(Tint(basis.Panel, 0.03)), ToHex(text), ToHex(basis.Muted),
                ToHex(Tint(edge, 0.05)), ToHex(Tint(basis.BorderStrong, 0.05)),
                ToHex(Tint(divider, 0.04)), ToHex(Tint(basis.Header, 0.04)),
                ToHex(Tint(basis.AltRow, 0.03)), ToHex(subtle),
                // состояния: сигнальные цвета берём у базы как есть
                ToHex(basis.Danger), ToHex(basis.DangerBg), ToHex(basis.DangerBorder),
                ToHex(basis.Warning), ToHex(basis.WarningBg), ToHex(basis.WarningBorder),
                ToHex(basis.Success), ToHex(basis.SuccessBg), ToHex(basis.SuccessBorder),
            });
        }

        /// <summary>
        /// Linear blend per channel: t = 0 returns a, t = 1 returns b, and values between stay
        /// within byte range. Math.Round rounds halves to even, so Mix(white, black, 0.08) gives
        /// 235 per channel (234.6 rounded), and an exact 178.5 would become 178. Alpha is not
        /// carried; the result is always opaque.
        /// </summary>
        private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t));

        /// <summary>
        /// sRGB relative luminance: each channel is linearised, by straight division up to 0.03928
        /// and a 2.4 power curve above, then weighted heavily toward green; black gives 0 and white
        /// gives 1.
        /// </summary>
        private static double Luminance(Color c)
        {
            double F(byte v) { double x = v / 255.0; return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
            return 0.2126 * F(c.R) + 0.7152 * F(c.G) + 0.0722 * F(c.B);
        }

        private static double Contrast(Color a, Color b)
        {
            double la = Luminance(a), lb = Luminance(b);
            // Ratio from 1 (equal luminance) to 21 (black against white, 1.05 / 0.05); argument
            // order does not matter because the lighter value is always the numerator.
            return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
        }
    }

    /// <summary>
    /// Единый источник визуальной идентичности окон Evdefen.
    ///
    /// Это словарь палитр: каждый пресет полный - акцент, хром,
    /// поверхности, текст, границы и цвета состояний заданы вместе.
    /// </summary>
    public static class EvdefenPalette
    {
        /// <summary>
        /// Пресеты родных палитр. Hex-порядок: primary, primaryText, primaryDeep,
        /// accentHover, accentSelected, accentTint, accentBorder, fieldHover,
        /// window, surface, panel, text, muted, edge, borderStrong, divider,
        /// header, altRow, subtle, danger, dangerBg, dangerBorder, warning,
        /// warningBg, warningBorder, success, successBg, successBorder.
        /// </summary>
        private static readonly EvdefenPaletteTheme[] Presets =
        {
            new EvdefenPaletteTheme("blue", "Синяя", false, new[] { // 🔵
                "1677FF","1559A6","1F4F8A","EEF6FF","DDEBFF","F7FAFF","7EB1F5",
                "FBFDFF","F4F6F9","FFFFFF","F8FAFC","252A34","667085",
                "DDE2E8","CDD2D9","EDF0F4","F2F5F9","FAFBFD",
                "737A86","C62828","FDECEC","E5484D","AD6800","FFF7E6","FFD591","237804","E5F6EE","B7E4C7"}),
            new EvdefenPaletteTheme("emerald", "Изумрудная", false, new[] { // 🟢
                "0E8F63","0B6B49","0A5A3E","EAF7F1","D5EFE3","F5FBF8","6CC4A1",
                "FAFEFC","F3F7F5","FFFFFF","F7FAF8","1F2A26","5F7169",
                "DAE5E0","C8D5CF","EBF1EE","F1F6F3","FAFCFB",
                "737A86","C62828","FDECEC","E5484D","AD6800","FFF7E6","FFD591","237804","E5F6EE","B7E4C7"}),
            new EvdefenPaletteTheme("violet", "Фиолетовая", false, new[] { // 🟣
                "6D4AE0","4F32B3","3E2790","F1EEFF","E2DBFF","F8F6FF","A793F0",
                "FCFBFF","F6F5FA","FFFFFF","F9F8FC","25222F","6B667D",
                "E0DDEA","D0CCDD","EFEDF5","F3F1F9","FBFAFD",
                "737A86","C62828","FDECEC","E5484D","AD6800","FFF7E6","FFD591","237804","E5F6EE","B7E4C7"}),
            new EvdefenPaletteTheme("amber", "Тёплая", false, new[] { // 🟠
                "C2570C","9A3F06","7C3305","FFF4E8","FFE6CC","FFFAF4","F0A869",
                "FFFDFB","F8F5F1","FFFFFF","FAF8F5","2B2621","7A6E62",
                "E6DED5","D8CEC3","F1ECE6","F6F2ED","FCFAF8",
                "737A86","C62828","FDECEC","E5484D","AD6800","FFF7E6","FFD591","237804","E5F6EE","B7E4C7"}),
            new EvdefenPaletteTheme("graphite", "Графит", false, new[] { // ⚪
                "475569","334155","1E293B","F1F3F6","E2E6EC","F8F9FB","94A3B8",
                "FCFCFD","F3F4F6","FFFFFF","F8F9FA","1F2430","667085",
                "DCDFE4","CBD0D7","EEF0F3","F1F2F5","FAFAFB",
                "737A86","C62828","FDECEC","E5484D","AD6800","FFF7E6","FFD591","237804","E5F6EE","B7E4C7"}),
            new EvdefenPaletteTheme("dark", "Тёмная", true, new[] { // 🌑
                "2F7BF0","8DBBFF","A9CBFF","1E2C42","23395C","182438","3F6FB5",
                "212B3A","11161D","1A212B","161C25","E6EAF0","9AA6B8",
                "2A3441","3A4757","222B37","1F2833","171E27",
                "7A8699","FF7875","3A1D1F","7A2E31","FFC069","3A2D14","7A5A1E","6FCF97","15301F","2E6B45"}),
        };

        /// <summary>
        /// Plain-text store with one key=value per line for the theme, square, custombase and
        /// customprimary settings.
        /// </summary>
        private const string FileName = "theme.txt";
        /// <summary>
        /// Пользовательский слот как полноправная тема: выбирается,
        /// сохраняется и переключается вместе с пресетами.
        /// </summary>
        public const string CustomId = "custom";
        private static EvdefenPaletteTheme _current;      // тема в полный рост, кэш
        private static EvdefenPaletteTheme _custom;       // построенная параметрами слота
        /// <summary>
        /// Set only at the very end of EnsureLoaded, so the file is read at most once per process
        /// and later edits to it are not picked up.
        /// </summary>
        private static bool _loaded;
        private static bool _square;
        private static bool _customDark;
        /// <summary>
        /// Defaults to the first preset's accent when the file has no usable customprimary line.
        /// </summary>
        private static Color _customPrimary;

        private static readonly object Sync = new object();
        private static string _savedId;                 // выбранная тема, строкой

        public static IReadOnlyList<EvdefenPaletteTheme> Themes
        {
            // Builds a new list on every call: the six presets in declaration order with the
            // custom slot last; EnsureLoaded guarantees the slot has been built, so it is not null
            // here.
            get { EnsureLoaded(); return Presets.Concat(new[] { _custom }).ToList(); }
        }

        public static EvdefenPaletteTheme Current
        {
            get
            {
                // The null check sits outside the lock for the common path; under the lock the
                // theme is resolved from the saved id, and a missing or unknown id falls back to
                // the first preset.
                if (_current == null)
                    lock (Sync)
                    {
                        EnsureLoaded();
                        _current = Find(_savedId) ?? Presets[0];
                    }
                return _current;
            }
        }

        /// <summary>
        /// An unknown or blank id falls back to the first preset, and that fallback id is what gets
        /// saved, so a bad id overwrites the stored choice.
        /// </summary>
        public static void Apply(string id)
        {
            EnsureLoaded();
            EvdefenPaletteTheme theme = Find(id) ?? Presets[0];
            // Clearing _primaryBrush makes PrimaryBrush rebuild from the new theme on its next
            // read; BrushCache needs no reset because it is keyed by colour, not by theme.
            lock (Sync) { _savedId = theme.Id; _current = theme; _primaryBrush = null; }
            // Runs outside the lock and rewrites every setting, not only the theme.
            Save();
        }

        /// <summary>Квадратные углы окон и элементов - дело формы, не темы.</summary>
        public static bool SquareCorners
        {
            get { EnsureLoaded(); return _square; }
            // Each set also rewrites the theme and custom-slot lines with their current values.
            set { EnsureLoaded(); _square = value; Save(); }
        }

        /// <summary>Основа пользовательского слота: светлая или тёмная.</summary>
        public static bool CustomIsDark { get { EnsureLoaded(); return _customDark; } }
        public static Color CustomPrimary { get { EnsureLoaded(); return _customPrimary; } }

        /// <summary>
        /// Пересобрать слот из основы (светлая или тёмная) и своего цвета:
        /// слот живёт наравне с пресетами, его производная считается
        /// один раз здесь, а не на каждом биндинге.
        /// </summary>
        public static void SetCustom(bool dark, Color primary)
        {
            // Loading first keeps a later lazy load from resetting these fields and replacing them
            // with the file's values.
            EnsureLoaded();
            lock (Sync)
            {
                _customDark = dark;
                _customPrimary = primary;
                // Must follow both assignments, since BuildCustom reads them; the rebuilt slot
                // also becomes the current theme at once.
                _custom = BuildCustom();
                _savedId = CustomId;
                _current = _custom;
                _primaryBrush = null;
            }
            Save();
        }

        /// <summary>Своя тема целиком из основы и своего цвета: хром, нейтральная
        /// шкала и состояния наследуются у пресета (светлой или тёмной базы),
        /// а акцент выводится из выбранного цвета.</summary>
        private static EvdefenPaletteTheme BuildCustom()
            => EvdefenPaletteTheme.FromPrimary(CustomId, "Своя", _customDark, _customPrimary,
                _customDark ? Presets.First(x => x.IsDark) : Presets[0]);

        /// <summary>
        /// Double-checked lazy load: fields are reset to defaults, overwritten by whatever the file
        /// supplies, and the custom slot is rebuilt from the result. A missing file, a read failure
        /// or any exception during parsing leaves the defaults or whatever was parsed up to that
        /// point, and nothing is reported.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_loaded) return;
            lock (Sync)
            {
                if (_loaded) return;
                _savedId = null;
                _square = false;
                _customDark = false;
                _customPrimary = Presets[0].Primary;
                try
                {
                    string path = EvdefenStoragePaths.ResolveForRead(FileName);
                    if (File.Exists(path))
                        foreach (string line in File.ReadAllLines(path))
                        {
                            int eq = line.IndexOf('=');
                            // A line without '=' counts as a bare theme id, but only the first
                            // non-blank one; e.g. a file holding just 'violet' selects that
                            // preset, while a 'theme=' line later in the file still overrides it.
                            if (eq < 0) { if (_savedId == null && !string.IsNullOrWhiteSpace(line)) _savedId = line.Trim(); continue; }
                            // Keys are trimmed and lowercased, so ' Theme = dark' still matches;
                            // values are trimmed but keep their case, and unknown keys are
                            // ignored.
                            string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                            string val = line.Substring(eq + 1).Trim();
                            // Only the exact values '1' and 'dark' switch on square corners and
                            // the dark custom base; anything else means off and light.
                            if (key == "theme") _savedId = val;
                            else if (key == "square") _square = val == "1";
                            else if (key == "custombase") _customDark = val == "dark";
                            else if (key == "customprimary")
                            {
                                // A value ColorConverter rejects is skipped and the default stays;
                                // a value with alpha such as '#80FF0000' keeps it in memory, but
                                // Save writes back only RGB.
                                try { _customPrimary = (Color)ColorConverter.ConvertFromString(val); }
                                catch { }
                            }
                        }
                }
                catch
                {
                }
                // Built after parsing so the slot reflects the stored base and colour, before
                // _loaded is set.
                _custom = BuildCustom();
                _loaded = true;
            }
        }

        /// <summary>
        /// Always writes all four keys, storing a missing theme id as the first preset's id;
        /// failures are swallowed, so a change then lives only in memory until a later save
        /// succeeds.
        /// </summary>
        private static void Save()
        {
            try
            {
                string path = EvdefenStoragePaths.GetWritablePath(FileName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, new[] {
                    "theme=" + (_savedId ?? Presets[0].Id),
                    "square=" + (_square ? "1" : "0"),
                    "custombase=" + (_customDark ? "dark" : "light"),
                    "customprimary=" + Hex(_customPrimary) });
            }
            catch { }
        }

        /// <summary>
        /// Each forwarder reads Current on every access, so values follow the latest Apply or
        /// SetCustom, while anything that kept a colour from earlier keeps the old one.
        /// </summary>
        public static Color Primary => Current.Primary;
        public static Color PrimaryText => Current.PrimaryText;
        public static Color PrimaryDeep => Current.PrimaryDeep;
        public static Color AccentHover => Current.AccentHover;
        public static Color AccentSelected => Current.AccentSelected;
        public static Color AccentTint => Current.AccentTint;
        public static Color AccentBorder => Current.AccentBorder;
        public static Color FieldHover => Current.FieldHover;
        public static Color Window => Current.Window;
        public static Color Surface => Current.Surface;
        public static Color Panel => Current.Panel;
        public static Color Text => Current.Text;
        public static Color Muted => Current.Muted;
        public static Color Edge => Current.Edge;
        public static Color BorderStrong => Current.BorderStrong;
        public static Color Divider => Current.Divider;
        public static Color Header => Current.Header;
        public static Color AltRow => Current.AltRow;
        public static Color Subtle => Current.Subtle;
        public static Color Danger => Current.Danger;
        public static Color DangerBg => Current.DangerBg;
        public static Color DangerBorder => Current.DangerBorder;
        public static Color Warning => Current.Warning;
        public static Color WarningBg => Current.WarningBg;
        public static Color WarningBorder => Current.WarningBorder;
        public static Color Success => Current.Success;
        public static Color SuccessBg => Current.SuccessBg;
        public static Color SuccessBorder => Current.SuccessBorder;
        public static bool IsDark => Current.IsDark;

        // Кэш кистей по цвету: кисть создаётся и замораживается один раз на цвет.
        private static readonly ConcurrentDictionary<Color, SolidColorBrush> BrushCache
            = new ConcurrentDictionary<Color, SolidColorBrush>();

        /// <summary>
        /// Замороженная кисть заданного цвета из общего кэша.
        /// </summary>
        public static SolidColorBrush Brush(Color color) => BrushCache.GetOrAdd(color, c =>
        {
            var brush = new SolidColorBrush(c);
            // Frozen brushes are immutable and can be shared across threads; entries are never
            // removed, so the cache grows by one brush per distinct colour requested. Under
            // contention GetOrAdd may build an extra brush, but only one is stored.
            brush.Freeze();
            return brush;
        });

        private static SolidColorBrush _primaryBrush;

        /// <summary>Замороженная кисть основного цвета: одна на тему, один freeze.</summary>
        public static SolidColorBrush PrimaryBrush
        {
            get
            {
                // Copied into a local so a concurrent reset to null by Apply or SetCustom cannot
                // make this getter return null; at worst two callers build equal brushes.
                SolidColorBrush brush = _primaryBrush;
                if (brush == null)
                {
                    brush = new SolidColorBrush(Current.Primary);
                    brush.Freeze();
                    _primaryBrush = brush;
                }
                return brush;
            }
        }

        /// <summary>
        /// Alpha is dropped, e.g. Colors.White gives '#FFFFFF'; this is the form Save writes and
        /// EnsureLoaded parses back.
        /// </summary>
        public static string Hex(Color color) => "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");

        private static EvdefenPaletteTheme Find(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return null;
            // Blank ids return null; otherwise the trimmed id is matched case-insensitively,
            // presets first and the custom slot last, skipping the slot while it is still unbuilt.
            return Presets.Concat(new[] { _custom }).Where(x => x != null)
                .FirstOrDefault(x => string.Equals(x.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
