/*
 * Reads a clash report saved as HTML and rebuilds it as a list of tests, each holding groups of
 * clash items. Parse walks every table row in document order and carries three pieces of running
 * state: the current test, the current group and a ColumnMap built from the latest header row that
 * has a clash name column. ColumnMap recognises data rows, and ParseGroup or ParseItem turns them
 * into groups or items. Those two read cells by column index and pass the text to small parsers
 * for status, numbers, dates, clash points and element paths. Image links in rows are resolved
 * against the report's folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Evdefen.Commands.Collisions
{
    /// <summary>
    /// Parser for Navisworks Clash Detective HTML reports.
    /// </summary>
    public static class NavisworksHtmlParser
    {
        /// <summary>
        /// Rows are handled strictly in order, so a header row must come before the data rows it
        /// describes. Rows that appear before any test header, or while no usable column map is
        /// set, are dropped. Returns an empty list when the document has no tr elements at all.
        /// </summary>
        public static List<ClashTest> Parse(string htmlFile)
        {
            var tests = new List<ClashTest>();
            var doc = LoadHtml(htmlFile);
            // Base folder for relative image links; GetImage combines it with each row's href.
            var folder = Path.GetDirectoryName(htmlFile);

            var rows = doc.DocumentNode.SelectNodes("//tr");
            if (rows == null)
                return tests;

            // Running state shared across iterations. A new test resets the group and the column
            // map, and the current group also decides where items without their own group row end
            // up.
            ClashTest currentTest = null;
            ClashGroup currentGroup = null;
            ColumnMap columns = null;

            foreach (HtmlNode row in rows)
            {
                string rowClass = row.GetAttributeValue("class", "");

                if (HasClass(rowClass, "headerRow"))
                {
                    // New test
                    var nameNode = row.SelectSingleNode(
                        ".//td[contains(concat(' ', normalize-space(@class), ' '), ' testName ')]");
                    // Only a header row with a testName cell starts a new test. Clearing the group
                    // and the columns keeps rows of the next test from joining the previous test's
                    // last group or reusing its column layout.
                    if (nameNode != null)
                    {
                        currentTest = new ClashTest
                        {
                            Name = Clean(nameNode.InnerText)
                        };
                        tests.Add(currentTest);
                        currentGroup = null;
                        columns = null;
                    }

                    // The map is replaced only when TryCreate finds a clash name column; otherwise
                    // the previous value stays, which is null right after a new test starts.
                    var parsedColumns = ColumnMap.TryCreate(row);
                    if (parsedColumns != null) columns = parsedColumns;
                }
                else if (currentTest != null && columns != null && columns.IsDataRow(row))
                {
                    if (HasClass(rowClass, "clashGroupRow"))
                    {
                        currentGroup = ParseGroup(row, folder, columns);
                        // A group row with an empty name cell gets a fixed placeholder name, so
                        // later items can still be compared with it.
                        if (string.IsNullOrWhiteSpace(currentGroup.Name))
                            currentGroup.Name = "Группа коллизий";
                        currentTest.Groups.Add(currentGroup);
                    }
                    else
                    {
                        var item = ParseItem(row, folder, columns);
                        // Item rows with no clash name are skipped entirely and never create a
                        // group.
                        if (string.IsNullOrWhiteSpace(item.Name)) continue;

                        item.TestName = currentTest.Name;
                        var reportedGroupName = item.GroupName;
                        ClashGroup targetGroup = null;

                        // An item joins the current group when it reports no group name, or the
                        // same name ignoring case. Example: current group "G1", item reports "g1",
                        // so it joins; an item reporting "G2" creates group G2, which becomes
                        // current, so following items with an empty group name join G2.
                        if (currentGroup != null &&
                            (string.IsNullOrWhiteSpace(reportedGroupName) ||
                             string.Equals(currentGroup.Name, reportedGroupName, StringComparison.OrdinalIgnoreCase)))
                        {
                            targetGroup = currentGroup;
                        }

                        if (targetGroup == null)
                        {
                            var groupName = string.IsNullOrWhiteSpace(reportedGroupName)
                                ? "Без группы"
                                : reportedGroupName;
                            // A group created this way takes its image and preview from the first
                            // item placed in it.
                            targetGroup = new ClashGroup
                            {
                                Name = groupName,
                                ImagePath = item.ImagePath,
                                Preview = item
                            };
                            currentTest.Groups.Add(targetGroup);
                            currentGroup = targetGroup;
                        }

                        // The group name is overwritten with the group the item was actually put
                        // in, so an empty reported name becomes the placeholder.
                        item.GroupName = targetGroup.Name;
                        targetGroup.Items.Add(item);
                    }
                }
            }

            return tests;
        }

        /// <summary>
        /// A group row supplies only a name, read from the clash name column, and an image link;
        /// its items come from the rows after it.
        /// </summary>
        private static ClashGroup ParseGroup(HtmlNode row, string folder, ColumnMap columns)
        {
            return new ClashGroup
            {
                Name = columns.Value(row, columns.ClashName),
                ImagePath = GetImage(row, folder)
            };
        }

        /// <summary>
        /// Each field comes from the cell whose index the map found. A column missing from the
        /// header has index -1 and yields an empty string, which the parsers below turn into null,
        /// Active or empty element data. The clash point unit is set to "m" here without reading
        /// any unit from the report.
        /// </summary>
        private static ClashItem ParseItem(HtmlNode row, string folder, ColumnMap columns)
        {
            var result = new ClashItem
            {
                GroupName = columns.Value(row, columns.ClashGroup),
                Name = columns.Value(row, columns.ClashName),
                GridLocation = columns.Value(row, columns.GridLocation),
                ImagePath = GetImage(row, folder),
                Status = ParseStatus(columns.Value(row, columns.Status)),
                Distance = ParseNullableDouble(columns.Value(row, columns.Distance)),
                ClashPointUnit = "m",
                Element1 = ParseElement(
                    columns.Value(row, columns.Element1Id),
                    columns.Value(row, columns.Element1Level),
                    columns.Value(row, columns.Element1Path),
                    columns.Value(row, columns.Element1Category)),
                Element2 = ParseElement(
                    columns.Value(row, columns.Element2Id),
                    columns.Value(row, columns.Element2Level),
                    columns.Value(row, columns.Element2Path),
                    columns.Value(row, columns.Element2Category))
            };

            result.DetectedAt = ParseDetectedAt(columns.Value(row, columns.DetectedAt));
            // Runs after the initializer because it writes the coordinates straight into the
            // finished item.
            ParseClashPoint(columns.Value(row, columns.ClashPoint), result);

            return result;
        }

        /// <summary>
        /// Matches by substring after lowercasing and folding ё to е, checking Russian and English
        /// stems in a fixed order. A text containing more than one stem takes the first match, and
        /// anything unrecognised, including an empty cell, counts as Active.
        /// </summary>
        private static ClashStatus ParseStatus(string value)
        {
            string status = Clean(value).ToLowerInvariant().Replace('ё', 'е');
            if (status.Contains("исправ") || status.Contains("resolved"))
                return ClashStatus.Fixed;
            if (status.Contains("подтверж") || status.Contains("approved"))
                return ClashStatus.Approved;
            if (status.Contains("проанализ") || status.Contains("reviewed"))
                return ClashStatus.Checked;
            return ClashStatus.Active;
        }

        /// <summary>
        /// Commas become dots, so "0,25" and "0.25" both parse as 0.25 under the invariant culture.
        /// An empty or non-numeric cell gives null.
        /// </summary>
        private static double? ParseNullableDouble(string value)
        {
            double result;
            if (double.TryParse(
                Clean(value).Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Tries the listed exact patterns first, year-first with slashes or day-first with dots,
        /// with one- or two-digit hours. It then falls back to a general invariant-culture parse
        /// and returns null if both fail.
        /// </summary>
        private static DateTime? ParseDetectedAt(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;

            var formats = new[]
            {
                "yyyy/M/d H:mm",
                "yyyy/M/d HH:mm",
                "yyyy/MM/dd H:mm",
                "yyyy/MM/dd HH:mm",
                "dd.MM.yyyy H:mm",
                "dd.MM.yyyy HH:mm"
            };

            DateTime result;
            if (DateTime.TryParseExact(
                Clean(value),
                formats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out result))
            {
                return result;
            }

            if (DateTime.TryParse(
                Clean(value),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Picks every axis:number pair from the cell, in any order and either case, and writes
        /// each one to the matching coordinate. Missing axes keep their previous values, and a
        /// repeated axis keeps its last value. Example: "x:1,5 y: -2 z:0" sets X=1.5, Y=-2 and Z=0.
        /// </summary>
        private static void ParseClashPoint(string value, ClashItem item)
        {
            if (string.IsNullOrWhiteSpace(value) || item == null) return;

            var matches = Regex.Matches(
                value,
                @"(?<axis>[XYZ])\s*:\s*(?<value>[-+]?\d+(?:[.,]\d+)?)",
                RegexOptions.IgnoreCase);

            foreach (Match match in matches)
            {
                double parsed;
                if (!double.TryParse(
                    match.Groups["value"].Value.Replace(',', '.'),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out parsed))
                    continue;

                switch (match.Groups["axis"].Value.ToUpperInvariant())
                {
                    case "X":
                        item.ClashPointX = parsed;
                        break;
                    case "Y":
                        item.ClashPointY = parsed;
                        break;
                    case "Z":
                        item.ClashPointZ = parsed;
                        break;
                }
            }
        }

        private static ClashElement ParseElement(
            string idText,
            string levelText,
            string pathText,
            string explicitCategory)
        {
            var result = new ClashElement
            {
                Level = CleanLevel(levelText)
            };

            // Takes the first run of digits in the id cell, ignoring any text around it. A digit
            // run too large for int leaves ElementId unset.
            var idMatch = Regex.Match(idText ?? "", @"\d+");
            int id;
            if (idMatch.Success && int.TryParse(idMatch.Value, out id))
                result.ElementId = id;

            // The path cell is split on '>' into cleaned, non-empty segments.
            var segments = (pathText ?? "")
                .Split('>')
                .Select(Clean)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToList();

            // The first segment ending in .nwc is taken as the model, and the segments after it
            // are read by position as level, category, type and family. Example: "Site > A.nwc >
            // L1 > Walls > Basic > Generic" gives model A.nwc, level L1 if the level cell is
            // empty, category Walls, type Basic and family Generic. Without such a segment, only
            // the level and category cells are used.
            int modelIndex = segments.FindIndex(
                value => value.EndsWith(".nwc", StringComparison.OrdinalIgnoreCase));
            if (modelIndex >= 0)
            {
                result.ModelName = segments[modelIndex];
                // A level taken from its own column wins over the one in the path; the path
                // level is used only when the level cell is missing or empty.
                if (string.IsNullOrWhiteSpace(levelText) && segments.Count > modelIndex + 1)
                    result.Level = CleanLevel(segments[modelIndex + 1]);
                if (segments.Count > modelIndex + 2)
                    result.Category = segments[modelIndex + 2];
                if (segments.Count > modelIndex + 3)
                    result.Type = segments[modelIndex + 3];
                if (segments.Count > modelIndex + 4)
                    result.Family = segments[modelIndex + 4];
            }

            // A non-empty category cell overrides the category taken from the path.
            if (!string.IsNullOrWhiteSpace(explicitCategory))
                result.Category = explicitCategory;

            return result;
        }

        /// <summary>
        /// Empty values, and any text containing either of the two "no level" or "no layer"
        /// markers, collapse to one placeholder, so every element without a level shares a single
        /// value.
        /// </summary>
        private static string CleanLevel(string value)
        {
            value = Clean(value);
            return string.IsNullOrWhiteSpace(value)
                   || value.IndexOf("нет уровня", StringComparison.OrdinalIgnoreCase) >= 0
                   || value.IndexOf("нет слоя", StringComparison.OrdinalIgnoreCase) >= 0
                ? "<Нет уровня>"
                : value;
        }

        /// <summary>
        /// Uses the first link in the row. Its href is unescaped, forward slashes become
        /// backslashes, and the result is resolved against the report folder into a full path.
        /// Returns empty when there is no link or no href, and does not check that the file exists.
        /// </summary>
        private static string GetImage(HtmlNode row, string folder)
        {
            var link = row.SelectSingleNode(".//a");
            if (link == null) return "";

            var href = link.GetAttributeValue("href", "");
            if (string.IsNullOrWhiteSpace(href)) return "";

            href = Uri.UnescapeDataString(href).Replace('/', '\\').Trim();
            return Path.GetFullPath(Path.Combine(folder, href));
        }

        /// <summary>
        /// Maps header captions to cell indexes. Each index starts at -1 for "column not found",
        /// and Value returns an empty string for it.
        /// </summary>
        private sealed class ColumnMap
        {
            public int ClashGroup { get; private set; } = -1;
            public int ClashName { get; private set; } = -1;
            public int GridLocation { get; private set; } = -1;
            public int Status { get; private set; } = -1;
            public int Distance { get; private set; } = -1;
            public int DetectedAt { get; private set; } = -1;
            public int ClashPoint { get; private set; } = -1;
            public int Element1Id { get; private set; } = -1;
            public int Element1Level { get; private set; } = -1;
            public int Element1Path { get; private set; } = -1;
            public int Element1Category { get; private set; } = -1;
            public int Element2Id { get; private set; } = -1;
            public int Element2Level { get; private set; } = -1;
            public int Element2Path { get; private set; } = -1;
            public int Element2Category { get; private set; } = -1;

            /// <summary>
            /// Captions are normalised to lowercase letters and digits, so spacing, punctuation and
            /// case don't matter. Cells without item1 or item2 in their class are checked against
            /// clash-level captions. Cells with those classes are checked against element captions
            /// and assigned to element 1 or 2 by that class. When a caption repeats, the later
            /// column wins.
            /// </summary>
            public static ColumnMap TryCreate(HtmlNode headerRow)
            {
                var headers = headerRow.SelectNodes("./th|./td");
                if (headers == null) return null;

                var result = new ColumnMap();
                for (int i = 0; i < headers.Count; i++)
                {
                    var cell = headers[i];
                    var text = NormalizeHeader(cell.InnerText);
                    var cellClass = cell.GetAttributeValue("class", "");
                    var item1 = cellClass.IndexOf("item1", StringComparison.OrdinalIgnoreCase) >= 0;
                    var item2 = cellClass.IndexOf("item2", StringComparison.OrdinalIgnoreCase) >= 0;

                    if (!item1 && !item2)
                    {
                        if (text == "группаконфликтов" || text == "группаконфликта")
                            result.ClashGroup = i;
                        else if (text == "наименованиеконфликта" || text == "имяконфликта")
                            result.ClashName = i;
                        else if (text == "расположениесетки" || text == "сеткарсположение")
                            result.GridLocation = i;
                        else if (text == "статус" || text == "status")
                            result.Status = i;
                        else if (text == "расстояние" || text == "distance")
                            result.Distance = i;
                        else if (text == "датаобнаружения" || text == "датасоздания")
                            result.DetectedAt = i;
                        else if (text == "точкаконфликта" || text == "точкаколлизии")
                            result.ClashPoint = i;
                        // Keeps clash-level cells from being tested against the element captions
                        // below.
                        continue;
                    }

                    if (text == "идентификаторэлемента" || text == "idэлемента")
                    {
                        if (item1) result.Element1Id = i;
                        if (item2) result.Element2Id = i;
                    }
                    else if (text == "слой" || text == "имяслоя" || text == "layer"
                          || text == "уровень" || text == "имяуровня")
                    {
                        if (item1) result.Element1Level = i;
                        if (item2) result.Element2Level = i;
                    }
                    else if (text == "путь")
                    {
                        if (item1) result.Element1Path = i;
                        if (item2) result.Element2Path = i;
                    }
                    else if (text == "categoryname" || text == "категория" || text == "имякатегории")
                    {
                        if (item1) result.Element1Category = i;
                        if (item2) result.Element2Category = i;
                    }
                }

                // A map is only useful if it knows the clash name column; otherwise null makes
                // Parse keep its previous map.
                return result.ClashName >= 0 ? result : null;
            }

            /// <summary>
            /// A row qualifies only if it has a td at the clash name index. Rows classed as child
            /// or group rows are then accepted directly. Other rows need a non-empty name, and also
            /// a non-empty element 1 id when that column is known.
            /// </summary>
            public bool IsDataRow(HtmlNode row)
            {
                var cells = row.SelectNodes("./td");
                if (cells == null || cells.Count == 0 || ClashName < 0 || ClashName >= cells.Count)
                    return false;

                var cls = row.GetAttributeValue("class", "");
                if (HasClass(cls, "childRow") || HasClass(cls, "childRowLast")
                    || HasClass(cls, "clashGroupRow"))
                    return true;

                var value = Value(row, ClashName);
                return !string.IsNullOrWhiteSpace(value)
                       && (Element1Id < 0 || !string.IsNullOrWhiteSpace(Value(row, Element1Id)));
            }

            /// <summary>
            /// Counts only direct td children, while TryCreate counts th and td. The indexes
            /// therefore line up only when header and data rows have the same cell layout.
            /// </summary>
            public string Value(HtmlNode row, int index)
            {
                if (index < 0) return "";

                var cells = row.SelectNodes("./td");
                if (cells == null || index >= cells.Count) return "";

                return Clean(cells[index].InnerText);
            }
        }

        /// <summary>
        /// Decodes HTML entities, collapses each whitespace run to one space and trims; null or
        /// blank input gives an empty string, so callers never receive null.
        /// </summary>
        private static string Clean(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";

            text = HtmlEntity.DeEntitize(text);
            return Regex.Replace(text, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Example: " Status: " becomes "status"; ё is folded first so both spellings give the same
        /// key.
        /// </summary>
        private static string NormalizeHeader(string value)
        {
            value = Clean(value).ToLowerInvariant().Replace('ё', 'е');
            return Regex.Replace(value, @"[^a-zа-я0-9]+", "");
        }

        /// <summary>
        /// The file stream is passed with UTF-8 as the encoding and closed as soon as loading
        /// finishes.
        /// </summary>
        private static HtmlDocument LoadHtml(string path)
        {
            var doc = new HtmlDocument();
            using (var stream = File.OpenRead(path))
                doc.Load(stream, System.Text.Encoding.UTF8);

            return doc;
        }

        /// <summary>
        /// Splits the class attribute on spaces and compares whole tokens ignoring case, so
        /// "childRowLast" does not match "childRow".
        /// </summary>
        private static bool HasClass(string classValue, string expected)
        {
            return (classValue ?? "")
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(value => string.Equals(
                    value,
                    expected,
                    StringComparison.OrdinalIgnoreCase));
        }
    }
}
