/*
 * Chooses a parser by file extension and gives every parsed test, group and item keys built from
 * the report's file name and their positions. For XML, the HTML file with the same base name in
 * the same folder is used in two ways. It replaces the XML result when the XML has no clashes and
 * the HTML has some; otherwise it is a source of images merged into the XML items. Merging tries
 * four lookups in turn and hands out each HTML item at most once. GetReportFiles lists the reports
 * in a folder, keeping one file per base name with XML preferred.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evdefen.Commands.Collisions
{
    /// <summary>
    /// Distinguishes native Navisworks reports and paired exports by file format.
    /// XML is the primary format for current exports.
    /// </summary>
    public static class NavisworksReportParser
    {
        public static List<ClashTest> Parse(string path)
        {
            return Parse(path, true);
        }

        /// <summary>
        /// mergeHtmlImages only controls the image merge; the switch to the HTML result for an XML
        /// with no clashes happens either way.
        /// </summary>
        internal static List<ClashTest> Parse(string path, bool mergeHtmlImages)
        {
            string extension = Path.GetExtension(path);
            List<ClashTest> tests;
            if (string.Equals(extension, ".xml", StringComparison.OrdinalIgnoreCase))
            {
                tests = NavisworksXmlParser.Parse(path);
                string htmlPath = FindPairedHtmlPath(path);
                // Example: XML with 0 clashes and HTML with 12 means the HTML result is used. When
                // both have 0, the XML result stays and no image merge runs, since the else branch
                // is skipped.
                if (tests.Sum(test => test.ClashCount) == 0 &&
                    !string.IsNullOrWhiteSpace(htmlPath))
                {
                    var htmlTests = NavisworksHtmlParser.Parse(htmlPath);
                    if (htmlTests.Sum(test => test.ClashCount) > 0)
                        tests = htmlTests;
                }
                else if (mergeHtmlImages)
                {
                    MergeHtmlImages(path, tests);
                }
            }
            else if (string.Equals(extension, ".html", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(extension, ".htm", StringComparison.OrdinalIgnoreCase))
            {
                tests = NavisworksHtmlParser.Parse(path);
            }
            else
            {
                throw new NotSupportedException(
                    "Поддерживаются отчёты Navisworks в форматах HTML и XML.");
            }

            // Keys depend on position. The test key is the report name plus the test index, and
            // the group key adds the group index, so the third group of the first test in R.xml is
            // "R|0|2". Reordering tests or groups changes the keys.
            string reportName = Path.GetFileNameWithoutExtension(path);
            for (int testIndex = 0; testIndex < tests.Count; testIndex++)
            {
                var test = tests[testIndex];
                string testKey = reportName + "|" + testIndex;
                test.InstanceKey = testKey;

                for (int groupIndex = 0; groupIndex < test.Groups.Count; groupIndex++)
                {
                    var group = test.Groups[groupIndex];
                    group.InstanceKey = testKey + "|" + groupIndex;
                    foreach (var item in group.Items)
                    {
                        item.ReportName = reportName;
                        item.TestKey = testKey;
                        item.GroupKey = group.InstanceKey;
                    }
                }
            }

            return tests;
        }

        /// <summary>
        /// Any failure while parsing or merging is logged and swallowed; XML items changed before
        /// the failure keep their changes.
        /// </summary>
        private static void MergeHtmlImages(string xmlPath, IList<ClashTest> xmlTests)
        {
            var htmlPath = FindPairedHtmlPath(xmlPath);
            if (string.IsNullOrWhiteSpace(htmlPath)) return;

            try
            {
                var htmlTests = NavisworksHtmlParser.Parse(htmlPath);
                // Remembers the HTML group of each HTML item, so a matched item can also pass its
                // group's image to the XML group.
                var htmlGroups = new Dictionary<ClashItem, ClashGroup>();
                var htmlItems = new List<ClashItem>();
                foreach (var group in htmlTests.SelectMany(test => test.Groups))
                {
                    foreach (var item in group.Items)
                    {
                        htmlGroups[item] = group;
                        htmlItems.Add(item);
                    }
                }

                // Lookups from strictest to loosest. The first uses test, name, grid location and
                // both elements; the second drops grid location; the third uses only test and
                // name; the last uses the sorted pair of element ids.
                var exactLookup = BuildImageLookup(
                    htmlItems, item => BuildMergeKey(item, true));
                var fallbackLookup = BuildImageLookup(
                    htmlItems, item => BuildMergeKey(item, false));
                var nameLookup = BuildImageLookup(htmlItems, BuildNameKey);
                var elementIdLookup = BuildImageLookup(htmlItems, BuildElementIdKey);
                var used = new HashSet<ClashItem>();

                foreach (var group in xmlTests.SelectMany(test => test.Groups))
                {
                    foreach (var item in group.Items)
                    {
                        // The first lookup that still has an unused candidate wins. Queues keep
                        // report order, so duplicate keys pair up in the order they appear.
                        var match = TakeMatch(exactLookup, BuildMergeKey(item, true), used)
                                    ?? TakeMatch(fallbackLookup, BuildMergeKey(item, false), used)
                                    ?? TakeMatch(nameLookup, BuildNameKey(item), used)
                                    ?? TakeMatch(elementIdLookup, BuildElementIdKey(item), used);
                        if (match == null) continue;

                        used.Add(match);
                        // The item keeps its own image only if that file exists; a path to a
                        // missing file is replaced.
                        if (!HasExistingImage(item.ImagePath)
                            && !string.IsNullOrWhiteSpace(match.ImagePath))
                        {
                            item.ImagePath = match.ImagePath;
                        }

                        // Once the group has an image file that exists, later items no longer
                        // change it.
                        if (HasExistingImage(group.ImagePath)) continue;
                        ClashGroup htmlGroup;
                        if (htmlGroups.TryGetValue(match, out htmlGroup))
                        {
                            group.ImagePath = string.IsNullOrWhiteSpace(htmlGroup.ImagePath)
                                ? match.ImagePath
                                : htmlGroup.ImagePath;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(group.ImagePath))
                    {
                        // Without any group image, the first item image in the group is used. This
                        // check looks only at the path, not the file.
                        group.ImagePath = group.Items
                            .Select(item => item.ImagePath)
                            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
                    }

                    // Replaces any earlier preview with the first item that has an image path, or
                    // null if none has one.
                    group.Preview = group.Items.FirstOrDefault(
                        item => !string.IsNullOrWhiteSpace(item.ImagePath));
                }
            }
            catch (Exception ex)
            {
                EvdefenLogger.Error(
                    "Не удалось объединить XML-отчёт с HTML-изображениями: " + htmlPath,
                    ex);
            }
        }

        /// <summary>
        /// Keys compare ignoring case, and items sharing a key wait in a queue in input order.
        /// </summary>
        private static Dictionary<string, Queue<ClashItem>> BuildImageLookup(
            IEnumerable<ClashItem> items,
            Func<ClashItem, string> keySelector)
        {
            var result = new Dictionary<string, Queue<ClashItem>>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                var key = keySelector(item);
                Queue<ClashItem> queue;
                if (!result.TryGetValue(key, out queue))
                {
                    queue = new Queue<ClashItem>();
                    result[key] = queue;
                }
                queue.Enqueue(item);
            }
            return result;
        }

        /// <summary>
        /// Dequeues until it finds an item that is not in used. Used items skipped on the way are
        /// dropped, and the returned item is removed too, so the caller must add it to used to keep
        /// the other lookups from handing it out again.
        /// </summary>
        private static ClashItem TakeMatch(
            IDictionary<string, Queue<ClashItem>> lookup,
            string key,
            ISet<ClashItem> used)
        {
            Queue<ClashItem> queue;
            if (!lookup.TryGetValue(key, out queue)) return null;
            while (queue.Count > 0)
            {
                var item = queue.Dequeue();
                if (!used.Contains(item)) return item;
            }
            return null;
        }

        /// <summary>
        /// Example: test T, name C1, grid A-1, and elements m.nwc id 5 and m.nwc id 7 give
        /// "T|C1|A-1|m.nwc:5|m.nwc:7"; without location the third part is empty. Element order
        /// matters here, unlike in BuildElementIdKey.
        /// </summary>
        private static string BuildMergeKey(ClashItem item, bool includeLocation)
        {
            return string.Join("|", new[]
            {
                Normalize(item?.TestName),
                Normalize(item?.Name),
                includeLocation ? Normalize(item?.GridLocation) : "",
                ElementMergeKey(item?.Element1),
                ElementMergeKey(item?.Element2)
            });
        }

        private static string ElementMergeKey(ClashElement element)
        {
            return element == null
                ? ""
                : Normalize(element.ModelName) + ":" + element.ElementId;
        }

        private static string BuildNameKey(ClashItem item)
        {
            return Normalize(item?.TestName) + "|" + Normalize(item?.Name);
        }

        /// <summary>
        /// Sorting makes swapped elements match: ids 7 and 5 both give "5|7". A missing element or
        /// id counts as 0.
        /// </summary>
        private static string BuildElementIdKey(ClashItem item)
        {
            var ids = new[]
            {
                item?.Element1?.ElementId ?? 0,
                item?.Element2?.ElementId ?? 0
            };
            Array.Sort(ids);
            return ids[0] + "|" + ids[1];
        }

        /// <summary>
        /// Only trims; case is handled by the lookup's ignore-case comparer.
        /// </summary>
        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        private static bool HasExistingImage(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        }

        /// <summary>
        /// Returns the .html file if it exists, otherwise the .htm file, or null when neither
        /// exists.
        /// </summary>
        private static string FindPairedHtmlPath(string xmlPath)
        {
            var directory = Path.GetDirectoryName(xmlPath);
            var baseName = Path.GetFileNameWithoutExtension(xmlPath);
            return new[]
            {
                Path.Combine(directory, baseName + ".html"),
                Path.Combine(directory, baseName + ".htm")
            }.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Searches only the top folder and groups files by base name ignoring case. In each group
        /// XML ranks first, and .html and .htm keep the listing order. The result is sorted by file
        /// name. Example: a.xml, a.html and b.htm give a.xml and b.htm.
        /// </summary>
        public static string[] GetReportFiles(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                return Array.Empty<string>();

            return Directory
                .GetFiles(directory, "*.*", SearchOption.TopDirectoryOnly)
                .Where(IsSupportedReportPath)
                .GroupBy(
                    path => Path.GetFileNameWithoutExtension(path),
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => group
                    .OrderBy(path => ExtensionPriority(Path.GetExtension(path)))
                    .First())
                .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Decides by name and extension only; the file is not opened or checked for existence.
        /// </summary>
        public static bool IsSupportedReportPath(string path)
        {
            var name = Path.GetFileName(path);
            var extension = Path.GetExtension(path);
            // Files with ".evdefen-" in the name are excluded even when they have a report
            // extension.
            if (name.IndexOf(".evdefen-", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            return string.Equals(extension, ".xml", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(extension, ".html", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(extension, ".htm", StringComparison.OrdinalIgnoreCase);
        }

        private static int ExtensionPriority(string extension)
        {
            return string.Equals(extension, ".xml", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
        }
    }
}
