/*
 * Holds the settings for coordinating openings and round-trips them through an XML file. These
 * settings are the family lists, tracked parameters, cube-to-opening family mappings, parameter
 * names and tolerances. Load starts from a fresh instance, fills each value from the file or keeps
 * its default, and then calls EnsureStandardMappings so the four built-in cube/opening pairs are
 * always present. Save writes every list and value back under version 2, and that version controls
 * whether Load later tops up the standard tracked parameters. The Ensure methods append to the
 * same mutable lists that Load fills, matching names case-insensitively, so they must run after
 * the file's entries have been read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Evdefen.Commands.Collisions;

namespace Evdefen.Commands.Openings
{
    /// <summary>
    /// A family name with an optional type; ToString gives "Family : Type", or just Family when
    /// Type is blank or whitespace, e.g. Family "A", Type "" gives "A".
    /// </summary>
    internal sealed class OpeningFamilyRule
    {
        public string Family { get; set; } = "";
        public string Type { get; set; } = "";

        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(Type)
                ? Family
                : Family + " : " + Type;
        }
    }

    /// <summary>
    /// A parameter identified by name, with an optional GUID that ToString appends in brackets
    /// after two spaces, e.g. "Статус  [abc]".
    /// </summary>
    internal sealed class TrackedParameterRule
    {
        public string Name { get; set; } = "";
        public string Guid { get; set; } = "";

        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(Guid)
                ? Name
                : Name + "  [" + Guid + "]";
        }
    }

    /// <summary>
    /// Links a cube family/type to an opening family/type and names the parameter to read for each
    /// dimension on both sides. The initializer defaults apply only to direct construction: Load
    /// fills missing attributes from the settings-level names, and EnsureStandardPair overwrites
    /// every field of the four standard pairs.
    /// </summary>
    internal sealed class OpeningFamilyMapping
    {
        public string CubeFamily { get; set; } = "";
        public string CubeType { get; set; } = "";
        public string OpeningFamily { get; set; } = "";
        public string OpeningType { get; set; } = "";
        public string CubeWidthParameter { get; set; } = "Ширина";
        public string CubeHeightParameter { get; set; } = "Высота";
        public string CubeDepthParameter { get; set; } = "Глубина";
        public string CubeDiameterParameter { get; set; } = "Диаметр";
        public string OpeningWidthParameter { get; set; } = "Ширина";
        public string OpeningHeightParameter { get; set; } = "Высота";
        public string OpeningDepthParameter { get; set; } = "Глубина";
        public string OpeningDiameterParameter { get; set; } = "Диаметр";
        /// <summary>
        /// Set to "FloorRound", "FloorRect", "WallRound" or "WallRect" for the standard pairs;
        /// empty when a loaded mapping has no geometryScheme attribute.
        /// </summary>
        public string GeometryScheme { get; set; } = "";
        /// <summary>
        /// The four offset parameter names default to empty; the standard wall pairs keep both cube
        /// offsets empty, while the floor pairs keep OpeningOffset2Parameter empty.
        /// </summary>
        public string CubeOffset1Parameter { get; set; } = "";
        public string CubeOffset2Parameter { get; set; } = "";
        public string OpeningOffset1Parameter { get; set; } = "";
        public string OpeningOffset2Parameter { get; set; } = "";

        /// <summary>
        /// Example: cube "K" with type "T" and opening "O" with no type gives "K : T  →  O".
        /// </summary>
        public override string ToString()
        {
            return CubeFamily
                + (string.IsNullOrWhiteSpace(CubeType) ? "" : " : " + CubeType)
                + "  →  "
                + OpeningFamily
                + (string.IsNullOrWhiteSpace(OpeningType) ? "" : " : " + OpeningType);
        }
    }

    /// <summary>
    /// The settings root. The four lists are get-only, so they are filled in place by Load and the
    /// Ensure methods rather than replaced.
    /// </summary>
    internal sealed class OpeningCoordinationSettings
    {
        public List<OpeningFamilyRule> CubeFamilies { get; } = new();
        public List<OpeningFamilyRule> OpeningFamilies { get; } = new();
        public List<TrackedParameterRule> TrackedParameters { get; } = new();
        public List<OpeningFamilyMapping> FamilyMappings { get; } = new();

        public string CubeIdParameterName { get; set; } = "ID_Кубика";
        public string CubeWidthParameterName { get; set; } = "Ширина";
        public string CubeHeightParameterName { get; set; } = "Высота";
        public string CubeDepthParameterName { get; set; } = "Глубина";
        public string CubeDiameterParameterName { get; set; } = "Диаметр";
        public string OpeningWidthParameterName { get; set; } = "Ширина";
        public string OpeningHeightParameterName { get; set; } = "Высота";
        public string OpeningDepthParameterName { get; set; } = "Глубина";
        public string OpeningDiameterParameterName { get; set; } = "Диаметр";
        public string StatusParameterName { get; set; } = "Статус";
        public string ApprovalArParameterName { get; set; } = "Согласовано АР";
        public string ApprovalKrParameterName { get; set; } = "Согласовано КР";
        public string ApprovalIosParameterName { get; set; } = "Согласовано ИОС";
        /// <summary>
        /// False unless the file holds a value bool.TryParse accepts as true; a missing or
        /// unparsable element also gives false.
        /// </summary>
        public bool ShowTrackedParameters { get; set; }
        /// <summary>
        /// Both tolerances keep these defaults when the file lacks the element or its text is not
        /// an invariant-culture number.
        /// </summary>
        public double PositionToleranceMm { get; set; } = 5.0;
        public double SizeToleranceMm { get; set; } = 2.0;
        public CubeToolsSettings CubeTools { get; set; } = new();

        /// <summary>
        /// Appended by EnsureStandardTrackedParameters when absent. The first four match the
        /// default status and approval parameter names above.
        /// </summary>
        private static readonly string[] StandardTrackedParameterNames =
        {
            "Статус", "Согласовано АР", "Согласовано КР", "Согласовано ИОС",
            "Комментарий АР", "Комментарий КР", "Комментарий ИОС"
        };

        /// <summary>
        /// Used as the target of Save; Load resolves its default path through ResolveForRead
        /// instead, so the two may point at different files.
        /// </summary>
        public static string FilePath =>
            EvdefenStoragePaths.GetWritablePath("openings-settings.xml");

        /// <summary>
        /// Produces the same result as Load with no file present: standard pairs plus standard
        /// tracked parameters.
        /// </summary>
        public static OpeningCoordinationSettings CreateDefault()
        {
            var settings = new OpeningCoordinationSettings();
            settings.EnsureStandardMappings();
            settings.EnsureStandardTrackedParameters();
            return settings;
        }

        /// <summary>
        /// Reads the file into a new instance; any read or parse error is logged, not thrown, and
        /// leaves whatever was read up to that point.
        /// </summary>
        public static OpeningCoordinationSettings Load(string? path = null)
        {
            var settings = new OpeningCoordinationSettings();
            path = path ?? EvdefenStoragePaths.ResolveForRead("openings-settings.xml");
            // With no file, the result is the default settings; the early return skips the logging
            // path entirely.
            if (!File.Exists(path))
            {
                settings.EnsureStandardMappings();
                settings.EnsureStandardTrackedParameters();
                return settings;
            }

            try
            {
                var root = XElement.Load(path);
                // The cast yields null for a missing element, which TryParse rejects, so the flag
                // stays false.
                settings.ShowTrackedParameters = bool.TryParse((string?)root.Element("ShowTrackedParameters"), out var show)
                                                 && show;
                // CubeToolsSettings.FromXml receives null when the CubeTools element is missing.
                settings.CubeTools = CubeToolsSettings.FromXml(root.Element("CubeTools"));
                settings.CubeIdParameterName = Value(root, "CubeIdParameter", settings.CubeIdParameterName);
                // The older shared names WidthParameter/HeightParameter/DepthParameter serve as
                // fallbacks for both cube and opening names. For example, a file with only
                // WidthParameter "W" gives "W" for CubeWidthParameterName and
                // OpeningWidthParameterName alike. Diameter has no shared fallback.
                var widthFallback = Value(root, "WidthParameter", settings.CubeWidthParameterName);
                var heightFallback = Value(root, "HeightParameter", settings.CubeHeightParameterName);
                var depthFallback = Value(root, "DepthParameter", settings.CubeDepthParameterName);
                settings.CubeWidthParameterName = Value(root, "CubeWidthParameter", widthFallback);
                settings.CubeHeightParameterName = Value(root, "CubeHeightParameter", heightFallback);
                settings.CubeDepthParameterName = Value(root, "CubeDepthParameter", depthFallback);
                settings.CubeDiameterParameterName = Value(root, "CubeDiameterParameter", settings.CubeDiameterParameterName);
                settings.OpeningWidthParameterName = Value(root, "OpeningWidthParameter", widthFallback);
                settings.OpeningHeightParameterName = Value(root, "OpeningHeightParameter", heightFallback);
                settings.OpeningDepthParameterName = Value(root, "OpeningDepthParameter", depthFallback);
                settings.OpeningDiameterParameterName = Value(root, "OpeningDiameterParameter", settings.OpeningDiameterParameterName);
                settings.StatusParameterName = Value(root, "StatusParameter", settings.StatusParameterName);
                settings.ApprovalArParameterName = Value(root, "ApprovalArParameter", settings.ApprovalArParameterName);
                settings.ApprovalKrParameterName = Value(root, "ApprovalKrParameter", settings.ApprovalKrParameterName);
                settings.ApprovalIosParameterName = Value(root, "ApprovalIosParameter", settings.ApprovalIosParameterName);
                settings.PositionToleranceMm = Number(root, "PositionToleranceMm", settings.PositionToleranceMm);
                settings.SizeToleranceMm = Number(root, "SizeToleranceMm", settings.SizeToleranceMm);

                // Appends to the lists, which are still empty here because settings is a new
                // instance; the standard families are added later by EnsureStandardMappings.
                ReadFamilies(root.Element("CubeFamilies"), settings.CubeFamilies);
                ReadFamilies(root.Element("OpeningFamilies"), settings.OpeningFamilies);
                var tracked = root.Element("TrackedParameters");
                // Missing name or guid attributes become empty strings; duplicates in the file are
                // kept as listed.
                if (tracked != null)
                {
                    foreach (var item in tracked.Elements("Parameter"))
                    {
                        settings.TrackedParameters.Add(new TrackedParameterRule
                        {
                            Name = (string?)item.Attribute("name") ?? "",
                            Guid = (string?)item.Attribute("guid") ?? ""
                        });
                    }
                }
                // A missing or non-integer version attribute counts as 0.
                var version = int.TryParse((string?)root.Attribute("version"), out var parsedVersion)
                    ? parsedVersion
                    : 0;
                // Only files older than version 2 get the standard tracked names topped up. A
                // version 2 file keeps its list exactly as saved, so a standard name the user
                // removed stays removed.
                if (version < 2)
                    settings.EnsureStandardTrackedParameters();
                // Missing dimension attributes fall back to the settings-level names read above,
                // so those names must be loaded before this loop runs.
                var mappings = root.Element("FamilyMappings");
                if (mappings != null)
                {
                    foreach (var item in mappings.Elements("Mapping"))
                    {
                        settings.FamilyMappings.Add(new OpeningFamilyMapping
                        {
                            CubeFamily = (string?)item.Attribute("cubeFamily") ?? "",
                            CubeType = (string?)item.Attribute("cubeType") ?? "",
                            OpeningFamily = (string?)item.Attribute("openingFamily") ?? "",
                            OpeningType = (string?)item.Attribute("openingType") ?? "",
                            CubeWidthParameter = (string?)item.Attribute("cubeWidth") ?? settings.CubeWidthParameterName,
                            CubeHeightParameter = (string?)item.Attribute("cubeHeight") ?? settings.CubeHeightParameterName,
                            CubeDepthParameter = (string?)item.Attribute("cubeDepth") ?? settings.CubeDepthParameterName,
                            CubeDiameterParameter = (string?)item.Attribute("cubeDiameter") ?? settings.CubeDiameterParameterName,
                            OpeningWidthParameter = (string?)item.Attribute("openingWidth") ?? settings.OpeningWidthParameterName,
                            OpeningHeightParameter = (string?)item.Attribute("openingHeight") ?? settings.OpeningHeightParameterName,
                            OpeningDepthParameter = (string?)item.Attribute("openingDepth") ?? settings.OpeningDepthParameterName,
                            OpeningDiameterParameter = (string?)item.Attribute("openingDiameter") ?? settings.OpeningDiameterParameterName,
                            GeometryScheme = (string?)item.Attribute("geometryScheme") ?? "",
                            CubeOffset1Parameter = (string?)item.Attribute("cubeOffset1") ?? "",
                            CubeOffset2Parameter = (string?)item.Attribute("cubeOffset2") ?? "",
                            OpeningOffset1Parameter = (string?)item.Attribute("openingOffset1") ?? "",
                            OpeningOffset2Parameter = (string?)item.Attribute("openingOffset2") ?? ""
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed; the caller gets partly filled settings, and the
                // standard tracked parameters are missing if the failure happened before the
                // version check.
                EvdefenLogger.Error("Не удалось прочитать настройки отверстий.", ex);
            }

            // Runs after both success and failure, so the standard pairs exist even when the file
            // could not be read.
            settings.EnsureStandardMappings();
            return settings;
        }

        /// <summary>
        /// Adds, or resets, one mapping per standard cube/opening family pair: floor and wall, each
        /// round and rectangular.
        /// </summary>
        public void EnsureStandardMappings()
        {
            EnsureStandardPair("Кубик_Перекрытие_Круг", "Отверстие_Перекрытие_Круг", "FloorRound");
            EnsureStandardPair("Кубик_Перекрытие_Прямоугольный", "Отверстие_Перекрытие_Прямоугольный", "FloorRect");
            EnsureStandardPair("Кубик_Стена_Круг", "Отверстие_Стена_Круг", "WallRound");
            EnsureStandardPair("Кубик_Стена_Прямоугольный", "Отверстие_Стена_Прямоугольный", "WallRect");
        }

        /// <summary>
        /// Compares by name only and ignoring case; added entries have an empty Guid.
        /// </summary>
        private void EnsureStandardTrackedParameters()
        {
            foreach (var name in StandardTrackedParameterNames)
            {
                if (!TrackedParameters.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                    TrackedParameters.Add(new TrackedParameterRule { Name = name });
            }
        }

        /// <summary>
        /// Adds the cube and opening families when absent, then finds or creates the mapping for
        /// the pair and overwrites all of its fields. Any edits to a standard pair's types or
        /// parameter names are therefore replaced on every Load and CreateDefault.
        /// </summary>
        private void EnsureStandardPair(string cubeFamily, string openingFamily, string scheme)
        {
            if (!CubeFamilies.Any(x => string.Equals(x.Family, cubeFamily, StringComparison.OrdinalIgnoreCase)))
                CubeFamilies.Add(new OpeningFamilyRule { Family = cubeFamily });
            if (!OpeningFamilies.Any(x => string.Equals(x.Family, openingFamily, StringComparison.OrdinalIgnoreCase)))
                OpeningFamilies.Add(new OpeningFamilyRule { Family = openingFamily });

            // A match needs both family names equal ignoring case; types are ignored, and only the
            // first match is updated.
            var mapping = FamilyMappings.FirstOrDefault(x =>
                string.Equals(x.CubeFamily, cubeFamily, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.OpeningFamily, openingFamily, StringComparison.OrdinalIgnoreCase));
            if (mapping == null)
            {
                mapping = new OpeningFamilyMapping { CubeFamily = cubeFamily, OpeningFamily = openingFamily };
                FamilyMappings.Add(mapping);
            }

            // Chosen from the scheme prefix, e.g. "WallRect" gives true and "FloorRound" gives
            // false; this selects the wall or floor parameter set below.
            var isWall = scheme.StartsWith("Wall", StringComparison.OrdinalIgnoreCase);
            // Types are cleared, so the standard mapping applies to the family rather than to a
            // single type.
            mapping.CubeType = "";
            mapping.OpeningType = "";
            mapping.GeometryScheme = scheme;
            mapping.CubeWidthParameter = "Ширина";
            mapping.CubeHeightParameter = isWall ? "Высота" : "Длина";
            mapping.CubeDepthParameter = isWall ? "Толщина стены" : "Толщина плиты";
            mapping.CubeDiameterParameter = "Диаметр";
            mapping.OpeningWidthParameter = isWall ? "ADSK_Отверстие_Ширина" : "ADSK_Размер_Ширина";
            mapping.OpeningHeightParameter = isWall ? "ADSK_Отверстие_Высота" : "ADSK_Размер_Высота";
            mapping.OpeningDepthParameter = isWall ? "ADSK_Толщина стены" : "Отверстие_Глубина_Итог";
            mapping.OpeningDiameterParameter = "ADSK_Размер_Диаметр";
            mapping.CubeOffset1Parameter = isWall ? "" : "Дополнительная толщина 1";
            mapping.CubeOffset2Parameter = isWall ? "" : "Дополнительная толщина 2";
            mapping.OpeningOffset1Parameter = isWall ? "Дополнительная_глубина1" : "Дополнительная_глубина_Итог";
            mapping.OpeningOffset2Parameter = isWall ? "Дополнительная_глубина2" : "";
        }

        /// <summary>
        /// Writes to FilePath unless a path is given, replacing any existing file.
        /// </summary>
        public void Save(string? path = null)
        {
            path = path ?? FilePath;
            // Creates the target folder if needed; this does nothing when the folder already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Null strings are written as empty values, so a later Load reads them back as ""
            // rather than falling back to defaults. The version attribute "2" stops Load from
            // re-adding standard tracked parameters, and tolerances are written with the invariant
            // culture so Number can parse them.
            var root = new XElement("OpeningCoordinationSettings",
                new XAttribute("version", "2"),
                CubeTools.ToXml(),
                new XElement("ShowTrackedParameters", ShowTrackedParameters),
                new XElement("CubeIdParameter", CubeIdParameterName ?? ""),
                new XElement("CubeWidthParameter", CubeWidthParameterName ?? ""),
                new XElement("CubeHeightParameter", CubeHeightParameterName ?? ""),
                new XElement("CubeDepthParameter", CubeDepthParameterName ?? ""),
                new XElement("CubeDiameterParameter", CubeDiameterParameterName ?? ""),
                new XElement("OpeningWidthParameter", OpeningWidthParameterName ?? ""),
                new XElement("OpeningHeightParameter", OpeningHeightParameterName ?? ""),
                new XElement("OpeningDepthParameter", OpeningDepthParameterName ?? ""),
                new XElement("OpeningDiameterParameter", OpeningDiameterParameterName ?? ""),
                new XElement("StatusParameter", StatusParameterName ?? ""),
                new XElement("ApprovalArParameter", ApprovalArParameterName ?? ""),
                new XElement("ApprovalKrParameter", ApprovalKrParameterName ?? ""),
                new XElement("ApprovalIosParameter", ApprovalIosParameterName ?? ""),
                new XElement("PositionToleranceMm", PositionToleranceMm.ToString(CultureInfo.InvariantCulture)),
                new XElement("SizeToleranceMm", SizeToleranceMm.ToString(CultureInfo.InvariantCulture)),
                FamilyXml("CubeFamilies", CubeFamilies),
                FamilyXml("OpeningFamilies", OpeningFamilies),
                new XElement("FamilyMappings", FamilyMappings.Select(x =>
                    new XElement("Mapping",
                        new XAttribute("cubeFamily", x.CubeFamily ?? ""),
                        new XAttribute("cubeType", x.CubeType ?? ""),
                        new XAttribute("openingFamily", x.OpeningFamily ?? ""),
                        new XAttribute("openingType", x.OpeningType ?? ""),
                        new XAttribute("cubeWidth", x.CubeWidthParameter ?? ""),
                        new XAttribute("cubeHeight", x.CubeHeightParameter ?? ""),
                        new XAttribute("cubeDepth", x.CubeDepthParameter ?? ""),
                        new XAttribute("cubeDiameter", x.CubeDiameterParameter ?? ""),
                        new XAttribute("openingWidth", x.OpeningWidthParameter ?? ""),
                        new XAttribute("openingHeight", x.OpeningHeightParameter ?? ""),
                        new XAttribute("openingDepth", x.OpeningDepthParameter ?? ""),
                        new XAttribute("openingDiameter", x.OpeningDiameterParameter ?? ""),
                        new XAttribute("geometryScheme", x.GeometryScheme ?? ""),
                        new XAttribute("cubeOffset1", x.CubeOffset1Parameter ?? ""),
                        new XAttribute("cubeOffset2", x.CubeOffset2Parameter ?? ""),
                        new XAttribute("openingOffset1", x.OpeningOffset1Parameter ?? ""),
                        new XAttribute("openingOffset2", x.OpeningOffset2Parameter ?? "")))),
                new XElement("TrackedParameters", TrackedParameters.Select(x =>
                    new XElement("Parameter",
                        new XAttribute("name", x.Name ?? ""),
                        new XAttribute("guid", x.Guid ?? ""))))
            );
            root.Save(path);
        }

        /// <summary>
        /// Builds the list element read back by ReadFamilies, with one Family child per rule
        /// carrying name and type attributes.
        /// </summary>
        private static XElement FamilyXml(string name, IEnumerable<OpeningFamilyRule> rules)
        {
            return new XElement(name, rules.Select(x =>
                new XElement("Family",
                    new XAttribute("name", x.Family ?? ""),
                    new XAttribute("type", x.Type ?? ""))));
        }

        /// <summary>
        /// A missing list element leaves the target unchanged.
        /// </summary>
        private static void ReadFamilies(XElement? node, ICollection<OpeningFamilyRule> target)
        {
            if (node == null)
                return;
            foreach (var item in node.Elements("Family"))
            {
                target.Add(new OpeningFamilyRule
                {
                    Family = (string?)item.Attribute("name") ?? "",
                    Type = (string?)item.Attribute("type") ?? ""
                });
            }
        }

        /// <summary>
        /// Only a missing element yields the fallback; an element that is present but empty returns
        /// "", which then replaces the default name.
        /// </summary>
        private static string Value(XElement root, string name, string fallback)
        {
            return (string?)root.Element(name) ?? fallback;
        }

        /// <summary>
        /// Parses with the invariant culture and the Float style, so "2.5" is read but "2,5" fails
        /// and returns the fallback.
        /// </summary>
        private static double Number(XElement root, string name, double fallback)
        {
            return double.TryParse((string?)root.Element(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : fallback;
        }
    }

}
