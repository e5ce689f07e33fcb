/*
 * Stores railing support settings as XML in the user's application-data folder and reads them
 * back. Load deserializes the file, replaces null lists with empty ones, trims every key at '|',
 * then drops rows and clears start, end and corner keys that IsHiddenKey flags. It does this for
 * the top-level fields and for each preset. If the file is missing or anything fails, it returns
 * defaults. Save writes the whole object back and silently ignores errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace Evdefen.Commands.RailingSupports {
    [Serializable]
    public sealed class SupportPatternRow {
        public string Key { get; set; }
        public string Name { get; set; }
        public double StepMm { get; set; } = 600;

        /// <summary>
        /// Trims the text and turns commas into dots before parsing invariantly, so " 12,5" gives
        /// 12.5 and true. "5" parses but fails the minimum of 10, so it returns false with value 5.
        /// Null is treated as empty text and returns false.
        /// </summary>
        public static bool TryParseStep(string text, out double value) {
            return double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 10;
        }
    }

    [Serializable]
    public sealed class SupportPreset {
        public string Name { get; set; }
        public double StartMm { get; set; } = 100;
        public double EndMm { get; set; } = 100;
        public List<SupportPatternRow> Rows { get; set; } = new List<SupportPatternRow>();
        public string StartKey { get; set; }
        public string StartName { get; set; }
        public string EndKey { get; set; }
        public string EndName { get; set; }
        public string CornerKey { get; set; }
        public string CornerName { get; set; }
    }

    [Serializable, XmlRoot("EvdefenRailingSupports")]
    public sealed class RailingSupportsSettings {
        public List<SupportPreset> Presets { get; set; } = new List<SupportPreset>();
        public string ActivePreset { get; set; }
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
        public double StartMm { get; set; } = 100;
        public double EndMm { get; set; } = 100;
        public List<SupportPatternRow> Rows { get; set; } = new List<SupportPatternRow>();
        public string StartKey { get; set; }
        public string StartName { get; set; }
        public string EndKey { get; set; }
        public string EndName { get; set; }
        public string CornerKey { get; set; }
        public string CornerName { get; set; }
        public bool WriteToType { get; set; }
        public string CopiedParameters { get; set; } = "";
        /// <summary>
        /// Splits at the first ": " into element and parameter. A key with no separator is treated
        /// as all element with an empty parameter. The key is hidden if either part starts with the
        /// fixed prefix, ignoring case. Null or empty keys are never hidden.
        /// </summary>
        public static bool IsHiddenKey(string key) {
            if (string.IsNullOrEmpty(key)) return false;
            int sep = key.IndexOf(": ", StringComparison.Ordinal);
            string element = sep >= 0 ? key.Substring(0, sep) : key;
            string parameter = sep >= 0 ? key.Substring(sep + 2) : "";
            return element.StartsWith("ВЛЖ_", StringComparison.OrdinalIgnoreCase) || parameter.StartsWith("ВЛЖ_", StringComparison.OrdinalIgnoreCase);
        }
        // Keeps only the part of the key before '|'.
        static string BaseKey(string key) { int i = key?.IndexOf('|') ?? -1; return i < 0 ? key : key.Substring(0, i); }

        /// <summary>
        /// The path is rebuilt on each access; Save creates the folder if needed, Load does not.
        /// </summary>
        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evdefen", "RailingSupports.xml");
        public static RailingSupportsSettings Load() {
            try {
                if (File.Exists(FilePath))
                    using (FileStream stream = File.OpenRead(FilePath)) {
                        RailingSupportsSettings settings = (RailingSupportsSettings)new XmlSerializer(typeof(RailingSupportsSettings)).Deserialize(stream);
                        // These null guards keep the loops below from throwing when the XML omits
                        // a list.
                        settings.Rows = settings.Rows ?? new List<SupportPatternRow>();
                        settings.Presets = settings.Presets ?? new List<SupportPreset>();
                        foreach (SupportPreset preset in settings.Presets) {
                            preset.Rows = preset.Rows ?? new List<SupportPatternRow>();
                            // Keys are cut at '|' before the hidden-key pass, so that pass sees
                            // only the base part.
                            foreach (SupportPatternRow r in preset.Rows) r.Key = BaseKey(r.Key);
                            preset.StartKey = BaseKey(preset.StartKey);
                            preset.EndKey = BaseKey(preset.EndKey);
                            preset.CornerKey = BaseKey(preset.CornerKey);
                        }
                        foreach (SupportPatternRow r in settings.Rows) r.Key = BaseKey(r.Key);
                        settings.StartKey = BaseKey(settings.StartKey);
                        settings.EndKey = BaseKey(settings.EndKey);
                        settings.CornerKey = BaseKey(settings.CornerKey);
                        // Clear any legacy hidden-prefix rows and guard against any future leakage
                        settings.Rows.RemoveAll(r => IsHiddenKey(r.Key));
                        // Flagged start, end and corner keys are set to null rather than removed,
                        // so the settings keep their shape.
                        if (IsHiddenKey(settings.StartKey)) settings.StartKey = null;
                        if (IsHiddenKey(settings.EndKey)) settings.EndKey = null;
                        if (IsHiddenKey(settings.CornerKey)) settings.CornerKey = null;
                        foreach (SupportPreset preset in settings.Presets) {
                            preset.Rows.RemoveAll(r => IsHiddenKey(r.Key));
                            if (IsHiddenKey(preset.StartKey)) preset.StartKey = null;
                            if (IsHiddenKey(preset.EndKey)) preset.EndKey = null;
                            if (IsHiddenKey(preset.CornerKey)) preset.CornerKey = null;
                        }
                        return settings;
                    }
            } catch { }
            return new RailingSupportsSettings();
        }
        public void Save() {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // File.Create truncates the existing file, so each save replaces the whole stored
                // state. A failure leaves the caller with no signal.
                using (FileStream stream = File.Create(FilePath)) new XmlSerializer(typeof(RailingSupportsSettings)).Serialize(stream, this);
            } catch { }
        }
    }
}
