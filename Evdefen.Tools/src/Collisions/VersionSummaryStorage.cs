/*
 * Builds and caches a per-version clash summary with Active, Checked, Approved and Fixed counts
 * per test, per section and in total. LoadOrBuild hashes the names, sizes and write times of the
 * report and correction files. If the summary XML on disk carries the same hash, that summary is
 * returned as is. Otherwise each report is parsed, and ReportIndexStorage lets unchanged reports
 * known to have no clashes be skipped. Each kept report is passed with its status path to
 * ClashStatusStorage, then Build aggregates everything, and the summary is saved with the hash for
 * the next call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Evdefen.Commands.Collisions
{
    public sealed class VersionSummary
    {
        /// <summary>
        /// Tests and Sections are filled by Build or Load.
        /// </summary>
        public List<VersionSummaryEntry> Tests { get; } = new List<VersionSummaryEntry>();
        public List<VersionSummaryEntry> Sections { get; } = new List<VersionSummaryEntry>();
        public string VersionName { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// Cache reuse depends only on SourceFingerprint, not on this stamp.
        /// </summary>
        public DateTime SourceStampUtc { get; set; }
        public string SourceFingerprint { get; set; }
        public int FileCount { get; set; }
        public int ErrorCount { get; set; }
        /// <summary>
        /// Load replaces this default with whatever the file holds.
        /// </summary>
        public VersionSummaryEntry Total { get; set; } = new VersionSummaryEntry { Name = "Всего" };
    }

    public sealed class VersionSummaryEntry
    {
        public string Name { get; set; }
        public int Active { get; set; }
        public int Checked { get; set; }
        public int Approved { get; set; }
        public int Fixed { get; set; }
        /// <summary>
        /// Derived rather than stored, so it always equals the sum of the four status counters.
        /// </summary>
        public int Count { get { return Active + Checked + Approved + Fixed; } }

        /// <summary>
        /// A status other than these four leaves every counter unchanged.
        /// </summary>
        public void Add(ClashStatus status)
        {
            switch (status)
            {
                case ClashStatus.Active: Active++; break;
                case ClashStatus.Checked: Checked++; break;
                case ClashStatus.Approved: Approved++; break;
                case ClashStatus.Fixed: Fixed++; break;
            }
        }
    }

    public static class VersionSummaryStorage
    {
        private const string SummaryFileName = "evdefen-summary.xml";

        public static string GetPath(string versionDirectory)
        {
            return Path.Combine(versionDirectory, "000_Исправления", SummaryFileName);
        }

        public static VersionSummary LoadOrBuild(string versionDirectory, CancellationToken token, bool forceRebuild = false)
        {
            var path = GetPath(versionDirectory);
            // The hash is taken before parsing. If files change during the build, the next call
            // sees a mismatch and rebuilds.
            var fingerprint = GetSourceFingerprint(versionDirectory);
            var cached = Load(path);
            // A failed load (null), a cached summary with a blank fingerprint, or forceRebuild
            // each lead to a rebuild.
            if (!forceRebuild && cached != null &&
                !string.IsNullOrWhiteSpace(cached.SourceFingerprint) &&
                string.Equals(cached.SourceFingerprint, fingerprint, StringComparison.Ordinal))
            {
                return cached;
            }

            var tests = new List<ClashTest>();
            var errors = 0;
            var files = NavisworksReportParser.GetReportFiles(versionDirectory);
            var reportIndex = ReportIndexStorage.Load(versionDirectory);
            foreach (var file in files)
            {
                // Cancellation is checked outside the try, so it escapes the per-file catch and
                // aborts without saving the index or the summary.
                token.ThrowIfCancellationRequested();
                try
                {
                    // Avoids reparsing reports whose files are unchanged since they were last
                    // recorded with zero clashes.
                    if (reportIndex.IsCurrentEmpty(file))
                    {
                        continue;
                    }

                    var report = NavisworksReportParser.Parse(file, mergeHtmlImages: false);
                    // Every parsed report is recorded, so an empty one can be skipped next time.
                    // Zero-clash reports are then left out of the summary.
                    reportIndex.Record(file, report);
                    if (report.Sum(test => test.ClashCount) == 0)
                    {
                        continue;
                    }

                    // ClashStatusStorage.Load receives the report's status file path and its
                    // parsed tests before they join the summary.
                    ClashStatusStorage.Load(ClashStatusStorage.GetStatusFilePath(file), report);
                    tests.AddRange(report);
                }
                catch (Exception ex)
                {
                    // A failing report adds to ErrorCount, and the remaining reports are still
                    // processed.
                    errors++;
                    EvdefenLogger.Error("Не удалось включить отчёт в индекс версии: " + file, ex);
                }
            }

            try
            {
                // Failures while pruning or saving the index are only logged; the summary is still
                // built and saved.
                reportIndex.RemoveMissing(files);
                reportIndex.Save();
            }
            catch (Exception ex)
            {
                EvdefenLogger.Error("Не удалось обновить индекс пустых отчётов: " + versionDirectory, ex);
            }

            // FileCount counts every report file found, including skipped and failed ones.
            var summary = Build(versionDirectory, tests, files.Length, errors);
            summary.SourceStampUtc = GetSourceStampUtc(versionDirectory);
            summary.SourceFingerprint = fingerprint;
            Save(path, summary);
            return summary;
        }

        private static VersionSummary Build(string versionDirectory, IEnumerable<ClashTest> tests, int fileCount, int errors)
        {
            var result = new VersionSummary
            {
                VersionName = Path.GetFileName(versionDirectory),
                FileCount = fileCount,
                ErrorCount = errors
            };
            // Date stays default(DateTime) when the folder name is not a dated version name.
            if (!ReportVersionName.TryParse(result.VersionName, out var versionDate))
            {
                versionDate = default(DateTime);
            }
            result.Date = versionDate;

            var items = tests?.ToList() ?? new List<ClashTest>();
            // Tests with the same name in different reports merge case-insensitively into one
            // entry, and unnamed tests share a fallback label. Every clash counts once in its test
            // entry and once in Total.
            foreach (var testGroup in items.GroupBy(test => test.Name ?? "Без названия", StringComparer.OrdinalIgnoreCase))
            {
                var entry = new VersionSummaryEntry { Name = testGroup.Key };
                foreach (var clash in testGroup.SelectMany(test => test.Groups).SelectMany(group => group.Items))
                {
                    entry.Add(clash.Status);
                    result.Total.Add(clash.Status);
                }
                result.Tests.Add(entry);
            }

            var sections = new Dictionary<string, VersionSummaryEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var clash in items.SelectMany(test => test.Groups).SelectMany(group => group.Items))
            {
                // Each clash counts once per distinct section of its two elements. Elements in
                // sections A and B add one to each, both in A add one to A only, and no resolved
                // section adds nothing. Section counts can therefore sum to more or less than
                // Total.
                foreach (var section in new[] { ResolveSection(clash.Element1?.ModelName), ResolveSection(clash.Element2?.ModelName) }
                    .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!sections.TryGetValue(section, out var entry))
                    {
                        entry = new VersionSummaryEntry { Name = section };
                        sections[section] = entry;
                    }
                    entry.Add(clash.Status);
                }
            }

            // Sections and tests are both ordered by clash count, highest first, with ties broken
            // by name.
            result.Sections.AddRange(sections.Values.OrderByDescending(item => item.Count).ThenBy(item => item.Name));
            result.Tests.Sort((left, right) =>
            {
                var count = right.Count.CompareTo(left.Count);
                return count == 0 ? StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name) : count;
            });
            return result;
        }

        private static readonly HashSet<string> SectionCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "АР", "АИ", "АС", "КР", "КЖ", "КМ", "КМД",
            "ОВ", "ОВИК", "ВК", "НВК", "ИТП", "ТС", "ТМ",
            "ЭОМ", "ЭО", "ЭМ", "ЭС", "СС", "СКС", "АПС", "СОУЭ", "АУПТ",
            "АОВ", "АК", "АТМ", "АСУ", "БМС", "КИП",
            "ГП", "ПЗУ", "ТХ", "ГС", "ГСВ", "ГСН", "ХС", "ПТ", "НС",
            "ОДИ", "МГН", "ДИ", "ЛА"
        };

        private static string ResolveSection(string modelName)
        {
            return ClashSectionResolver.Resolve(modelName);
        }

        private static DateTime GetSourceStampUtc(string versionDirectory)
        {
            // The latest write time across report and correction files, or DateTime.MinValue when
            // there are none.
            return NavisworksReportParser.GetReportFiles(versionDirectory)
                .Concat(Directory.Exists(Path.Combine(versionDirectory, "000_Исправления"))
                    ? CorrectionFiles(Path.Combine(versionDirectory, "000_Исправления"))
                    : Array.Empty<string>())
                .Select(File.GetLastWriteTimeUtc)
                .DefaultIfEmpty(DateTime.MinValue)
                .Max();
        }

        private static string[] CorrectionFiles(string directory)
        {
            // The mask needs a dot before evdefen-. The summary and report-index files in the same
            // folder start with evdefen- and have no such dot, so writing them never changes the
            // fingerprint.
            return Directory.GetFiles(directory, "*.evdefen-*.xml")
                .Concat(new[] { Path.Combine(directory, "evdefen-version-statuses.xml"), Path.Combine(directory, "evdefen-version-data.xml") }
                    .Where(File.Exists))
                .ToArray();
        }

        private static string GetSourceFingerprint(string versionDirectory)
        {
            var fixesDirectory = Path.Combine(versionDirectory, "000_Исправления");
            // Only top-level supported report files and the correction files take part. A missing
            // version directory contributes just the corrections.
            var paths = (Directory.Exists(versionDirectory)
                    ? Directory.GetFiles(versionDirectory, "*.*", SearchOption.TopDirectoryOnly)
                        .Where(NavisworksReportParser.IsSupportedReportPath)
                    : Array.Empty<string>())
                .Concat(Directory.Exists(fixesDirectory) ? CorrectionFiles(fixesDirectory) : Array.Empty<string>())
                .Where(File.Exists)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase);
            var builder = new StringBuilder();
            var prefix = versionDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var path in paths)
            {
                var info = new FileInfo(path);
                var relativePath = path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? path.Substring(prefix.Length) : Path.GetFileName(path);
                // Each file adds a line such as A.XML|2048|<ticks>: the upper-cased relative path,
                // the size and the UTC write ticks. Renaming, resizing or touching any file
                // therefore changes the hash. Sorting and upper-casing keep the hash independent
                // of enumeration order and path case.
                builder.Append(relativePath.ToUpperInvariant()).Append('|')
                    .Append(info.Length).Append('|')
                    .Append(info.LastWriteTimeUtc.Ticks).Append('\n');
            }
            using (var sha = SHA256.Create())
            {
                // The lowercase hex form of the SHA-256 digest, 64 characters long.
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString())).Select(value => value.ToString("x2")));
            }
        }

        /// <summary>
        /// Returns null when the file is missing, has no root or fails to load, which makes
        /// LoadOrBuild rebuild. Missing attributes fall back to empty text or zero.
        /// </summary>
        private static VersionSummary Load(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                var root = XDocument.Load(path).Root;
                if (root == null)
                {
                    return null;
                }

                var result = new VersionSummary
                {
                    VersionName = (string)root.Attribute("VersionName") ?? "",
                    Date = ParseDate((string)root.Attribute("Date")),
                    SourceStampUtc = ParseDate((string)root.Attribute("SourceStampUtc")),
                    SourceFingerprint = (string)root.Attribute("SourceFingerprint") ?? "",
                    FileCount = (int?)root.Attribute("FileCount") ?? 0,
                    ErrorCount = (int?)root.Attribute("ErrorCount") ?? 0,
                    Total = ReadEntry(root.Element("Total"))
                };
                result.Tests.AddRange(ReadEntries(root.Element("Tests")));
                result.Sections.AddRange(ReadEntries(root.Element("Sections")));
                return result;
            }
            catch (Exception ex)
            {
                EvdefenLogger.Error("Не удалось прочитать индекс версии: " + path, ex);
                return null;
            }
        }

        private static void Save(string path, VersionSummary summary)
        {
            // Dates use the round-trip "o" format, which ParseDate reads back with RoundtripKind
            // so the DateTimeKind survives. Count is not written because it is recomputed from the
            // four counters.
            var root = new XElement("EvdefenVersionSummary",
                new XAttribute("Version", "1"),
                new XAttribute("VersionName", summary.VersionName ?? ""),
                new XAttribute("Date", summary.Date.ToString("o")),
                new XAttribute("SourceStampUtc", summary.SourceStampUtc.ToString("o")),
                new XAttribute("SourceFingerprint", summary.SourceFingerprint ?? ""),
                new XAttribute("FileCount", summary.FileCount),
                new XAttribute("ErrorCount", summary.ErrorCount),
                WriteEntry("Total", summary.Total),
                new XElement("Tests", summary.Tests.Select(item => WriteEntry("Item", item))),
                new XElement("Sections", summary.Sections.Select(item => WriteEntry("Item", item))));
            // The write runs under SafeXmlFile's lock for this summary path.
            SafeXmlFile.ExecuteWithLock(path, () => SafeXmlFile.Save(new XDocument(root), path));
        }

        /// <summary>
        /// A null entry writes an element with an empty name and zero counts.
        /// </summary>
        private static XElement WriteEntry(string name, VersionSummaryEntry entry)
        {
            return new XElement(name,
                new XAttribute("Name", entry?.Name ?? ""),
                new XAttribute("Active", entry?.Active ?? 0),
                new XAttribute("Checked", entry?.Checked ?? 0),
                new XAttribute("Approved", entry?.Approved ?? 0),
                new XAttribute("Fixed", entry?.Fixed ?? 0));
        }

        /// <summary>
        /// A missing element yields an entry with an empty name and zero counts, so a file without
        /// Total loads an unnamed zero Total.
        /// </summary>
        private static VersionSummaryEntry ReadEntry(XElement element)
        {
            return new VersionSummaryEntry
            {
                Name = (string)element?.Attribute("Name") ?? "",
                Active = (int?)element?.Attribute("Active") ?? 0,
                Checked = (int?)element?.Attribute("Checked") ?? 0,
                Approved = (int?)element?.Attribute("Approved") ?? 0,
                Fixed = (int?)element?.Attribute("Fixed") ?? 0
            };
        }

        private static IEnumerable<VersionSummaryEntry> ReadEntries(XElement parent)
        {
            return parent?.Elements("Item").Select(ReadEntry) ?? Enumerable.Empty<VersionSummaryEntry>();
        }

        private static DateTime ParseDate(string value)
        {
            // Empty or unparseable text gives DateTime.MinValue instead of throwing.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result)
                ? result
                : DateTime.MinValue;
        }
    }
}
