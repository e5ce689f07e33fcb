/*
 * Turns a Navisworks clash report XML file into ClashTest objects, each holding ClashGroups of
 * ClashItems. Parse walks every clashtest element, first copying results that sit inside
 * clashgroup elements, then collecting loose results into groups keyed by their parentgroup text,
 * with a fallback group for those without one. ParseItem and ParseElement map one clashresult and
 * its two clash objects into an item, using smart tags and the object's path to fill model, level,
 * category, type and family. Image links are resolved relative to the XML file's folder, and load
 * or parse errors are not caught here, so they reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Evdefen.Commands.Collisions
{
    /// <summary>
    /// XML из Navisworks: ClashTest → Groups → ClashGroup → ClashResult.
    /// Без группы — отдельная служебная группа, чтобы данные не терялись.
    /// </summary>
    public static class NavisworksXmlParser
    {
        public static List<ClashTest> Parse(string xmlFile)
        {
            var doc = XDocument.Load(xmlFile);
            var folder = Path.GetDirectoryName(xmlFile);
            var tests = new List<ClashTest>();

            foreach (var testNode in doc.Descendants("clashtest"))
            {
                // Units come from the innermost source that declares them: the test, then its
                // nearest batchtest ancestor, then the document root, else "m".
                var units = testNode.Attribute("units")?.Value
                    ?? testNode.Ancestors("batchtest").FirstOrDefault()?.Attribute("units")?.Value
                    ?? doc.Root?.Attribute("units")?.Value
                    ?? "m";

                // A test without a name attribute is named after the file, so several unnamed
                // tests in one file share that name.
                var test = new ClashTest
                {
                    Name = testNode.Attribute("name")?.Value ?? Path.GetFileNameWithoutExtension(xmlFile)
                };

                // Коллизии, уже находящиеся внутри ClashGroup
                foreach (var groupNode in testNode.Descendants("clashgroup")
                             .Where(node => node.Ancestors("clashtest").FirstOrDefault() == testNode))
                {
                    // Only groups whose nearest clashtest ancestor is this test reach here, so
                    // groups of a nested test are not counted twice; the group's own href becomes
                    // its image.
                    var groupName = groupNode.Attribute("name")?.Value ?? "Группа коллизий";
                    var group = new ClashGroup
                    {
                        Name = groupName,
                        ImagePath = ResolveImage(folder, groupNode.Attribute("href")?.Value)
                    };
                    test.Groups.Add(group);

                    // Same nearest-ancestor filter one level down: each result belongs only to the
                    // clashgroup closest to it.
                    foreach (var resultNode in groupNode.Descendants("clashresult")
                                 .Where(node => node.Ancestors("clashgroup").FirstOrDefault() == groupNode))
                    {
                        var item = ParseItem(resultNode, folder, test.Name, units);
                        // The group's name overrides any parentgroup value ParseItem read, so
                        // items report the group they were actually placed in.
                        item.GroupName = group.Name;
                        group.Items.Add(item);
                    }
                }

                // Коллизии вне ClashGroup → группы по parentgroup, без него — служебная группа
                var looseGroups = new Dictionary<string, ClashGroup>(StringComparer.OrdinalIgnoreCase);
                // Loose results are this test's results with no clashgroup ancestor at all, so
                // they never duplicate the grouped ones.
                foreach (var resultNode in testNode.Descendants("clashresult")
                             .Where(node => node.Ancestors("clashtest").FirstOrDefault() == testNode
                                            && !node.Ancestors("clashgroup").Any()))
                {
                    var item = ParseItem(resultNode, folder, test.Name, units);
                    var groupName = string.IsNullOrWhiteSpace(item.GroupName) ? "Без группы" : item.GroupName;
                    ClashGroup group;
                    // Keys compare case-insensitively, so "Floor A" and "floor a" share one group
                    // that keeps the first spelling, and each item's GroupName is rewritten to it.
                    // The first item of a group becomes its Preview and supplies the image; a
                    // later item replaces them only while the group still has no image.
                    if (!looseGroups.TryGetValue(groupName, out group))
                    {
                        group = new ClashGroup { Name = groupName, ImagePath = item.ImagePath, Preview = item };
                        looseGroups.Add(groupName, group);
                        test.Groups.Add(group);
                    }
                    else if (string.IsNullOrWhiteSpace(group.ImagePath) && !string.IsNullOrWhiteSpace(item.ImagePath))
                    {
                        group.ImagePath = item.ImagePath; group.Preview = item;
                    }
                    item.GroupName = group.Name;
                    group.Items.Add(item);
                }

                tests.Add(test);
            }

            return tests;
        }

        /// <summary>
        /// Reads at most the first two clashobject children; a missing one becomes an empty
        /// ClashElement, so Element1 and Element2 are never null. Distance and coordinates become
        /// null when their text is absent or not an invariant-culture number, and coordinates are
        /// assigned only when a clashpoint/pos3f element exists.
        /// </summary>
        private static ClashItem ParseItem(XElement node, string folder, string testName, string units)
        {
            var objects = node.Element("clashobjects")?.Elements("clashobject").Take(2).ToList()
                          ?? new List<XElement>();

            var point = node.Element("clashpoint")?.Element("pos3f");
            var item = new ClashItem
            {
                TestName = testName,
                GroupName = (string)node.Element("parentgroup"),
                Name = node.Attribute("name")?.Value ?? "Коллизия",
                Status = ParseStatus(node.Attribute("status")?.Value),
                Distance = ParseDouble(node.Attribute("distance")?.Value),
                ClashPointUnit = units,
                GridLocation = (string)node.Element("gridlocation") ?? "",
                ImagePath = ResolveImage(folder, node.Attribute("href")?.Value),
                Element1 = objects.Count > 0 ? ParseElement(objects[0]) : new ClashElement(),
                Element2 = objects.Count > 1 ? ParseElement(objects[1]) : new ClashElement(),
                DetectedAt = ParseDate(node.Element("createddate")?.Element("date"))
            };

            if (point != null)
            {
                item.ClashPointX = ParseDouble(point.Attribute("x")?.Value);
                item.ClashPointY = ParseDouble(point.Attribute("y")?.Value);
                item.ClashPointZ = ParseDouble(point.Attribute("z")?.Value);
            }

            return item;
        }

        /// <summary>
        /// ElementId stays 0 when no "ID объекта" attribute exists or its value is not an integer,
        /// because TryParse writes 0 on failure.
        /// </summary>
        private static ClashElement ParseElement(XElement node)
        {
            int elementId;
            int.TryParse(node.Elements("objectattribute")
                .FirstOrDefault(attribute => string.Equals((string)attribute.Element("name"), "ID объекта", StringComparison.OrdinalIgnoreCase))
                ?.Element("value")?.Value, out elementId);

            var path = node.Element("pathlink")?
                .Elements("node").Select(element => element.Value?.Trim()).Where(value => !string.IsNullOrWhiteSpace(value)).ToList()
                ?? new List<string>();
            var category = SmartTag(node, "Category Name");
            var family = SmartTag(node, "Элемент Имя");
            // SmartTag returns "" rather than null, so FirstNotEmpty yields null only when all
            // three tags are blank.
            var level = FirstNotEmpty(
                SmartTag(node, "Слой"),
                SmartTag(node, "Layer"),
                SmartTag(node, "Уровень"));

            // В NWC путь начинается с модели, затем идут уровень, категория, тип и семейство.
            var modelIndex = path.FindIndex(value => value.EndsWith(".nwc", StringComparison.OrdinalIgnoreCase));
            // Smart tag values win for Level and Category, while the path wins for Family and is
            // the only source of Type and ModelName. Example: path "Site", "AR.nwc", "Level 1",
            // "Walls", "Basic Wall", "W200" gives modelIndex 1, ModelName "AR.nwc", Level "Level
            // 1" and Category "Walls" when those tags are blank, Type "Basic Wall" and Family
            // "W200".
            var parsed = new ClashElement { ElementId = elementId, Category = category, Level = level };
            if (modelIndex >= 0)
            {
                parsed.ModelName = path[modelIndex];
                if (string.IsNullOrWhiteSpace(parsed.Level) && path.Count > modelIndex + 1)
                    parsed.Level = CleanLevel(path[modelIndex + 1]);
                if (string.IsNullOrWhiteSpace(parsed.Category) && path.Count > modelIndex + 2)
                    parsed.Category = path[modelIndex + 2];
                if (path.Count > modelIndex + 3)
                    parsed.Type = path[modelIndex + 3];
                if (path.Count > modelIndex + 4)
                    parsed.Family = path[modelIndex + 4];
            }

            // The "Элемент Имя" smart tag is used only when the path gave no family, which
            // includes paths with no .nwc entry.
            if (string.IsNullOrWhiteSpace(parsed.Family))
                parsed.Family = family;

            // Applied last so that a level left blank by every source still ends up as "<Нет
            // уровня>".
            parsed.Level = CleanLevel(parsed.Level);
            return parsed;
        }

        private static string FirstNotEmpty(params string[] values)
            => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

        /// <summary>
        /// Trims the value and maps blank text, or text containing "нет уровня" or "нет слоя" in
        /// any case, to the single placeholder "&lt;Нет уровня&gt;"; applying it twice gives the
        /// same result.
        /// </summary>
        private static string CleanLevel(string value)
        {
            value = value?.Trim();
            if (string.IsNullOrWhiteSpace(value)
                || value.IndexOf("нет уровня", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("нет слоя", StringComparison.OrdinalIgnoreCase) >= 0)
                return "<Нет уровня>";
            return value;
        }

        private static string SmartTag(XElement node, string name)
        {
            return node.Element("smarttags")?.Elements("smarttag")
                .FirstOrDefault(tag => string.Equals((string)tag.Element("name"), name, StringComparison.OrdinalIgnoreCase))
                ?.Element("value")?.Value ?? "";
        }

        /// <summary>
        /// Missing year, month or day default to 1 and missing time parts to 0, so an element with
        /// only a year gives midnight on January 1 of that year; impossible values such as month 13
        /// make the constructor throw and the result becomes null.
        /// </summary>
        private static DateTime? ParseDate(XElement date)
        {
            if (date == null) return null;
            try
            {
                return new DateTime(IntValue(date, "year", 1), IntValue(date, "month", 1), IntValue(date, "day", 1),
                    IntValue(date, "hour"), IntValue(date, "minute"), IntValue(date, "second"));
            }
            catch
            {
                return null;
            }
        }

        private static int IntValue(XElement element, string attribute, int fallback = 0)
        {
            int value;
            return int.TryParse((string)element.Attribute(attribute), out value) ? value : fallback;
        }

        /// <summary>
        /// Returns null rather than 0 for null, empty or non-numeric text, so callers can tell a
        /// missing value from a real zero.
        /// </summary>
        private static double? ParseDouble(string value)
        {
            double result;
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : (double?)null;
        }

        /// <summary>
        /// Matches status words after trimming and lower-casing; anything unrecognised, including
        /// an empty or missing status, becomes Active.
        /// </summary>
        private static ClashStatus ParseStatus(string value)
        {
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                case "reviewed": return ClashStatus.Checked;
                case "approved": return ClashStatus.Approved;
                case "resolved": return ClashStatus.Fixed;
                default: return ClashStatus.Active;
            }
        }

        /// <summary>
        /// Decodes percent escapes such as %20, turns forward slashes into backslashes and combines
        /// the result with the XML file's folder; GetFullPath collapses ".." segments, and an
        /// already rooted href replaces the folder entirely. A blank href gives "" instead of a
        /// path.
        /// </summary>
        private static string ResolveImage(string folder, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return "";
            var cleaned = Uri.UnescapeDataString(relativePath).Replace('/', '\\').Trim();
            return Path.GetFullPath(Path.Combine(folder, cleaned));
        }
    }
}
