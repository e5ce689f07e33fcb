/*
 * Keeps a persisted index of the report files in one version directory. For each report it records
 * the combined size and latest write time of the report's .xml/.html/.htm files, plus its test and
 * clash counts. Load is the only way to get an instance, because the constructor is private.
 * Callers can then ask IsCurrentEmpty before parsing a report, call Record after parsing, and call
 * RemoveMissing with the current file list. Record and RemoveMissing change only memory until Save
 * writes the XML index. An entry counts as current only while its stored size and time still equal
 * the files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Evdefen.Commands.Collisions
{
    internal sealed class ReportIndexStorage
    {
        private const string FileName = "evdefen-report-index.xml";
        private readonly string _directory;
        /// <summary>
        /// Keyed by the path relative to _directory and compared case-insensitively, so paths that
        /// differ only by case share one entry.
        /// </summary>
        private readonly Dictionary<string, ReportIndexEntry> _entries;

        private ReportIndexStorage(string directory, Dictionary<string, ReportIndexEntry> entries)
        {
            _directory = directory;
            _entries = entries;
        }

        public static ReportIndexStorage Load(string directory)
        {
            var entries = new Dictionary<string, ReportIndexEntry>(StringComparer.OrdinalIgnoreCase);
            // A blank directory leaves _directory empty. Save then writes nothing, so that
            // instance only works in memory.
            var normalizedDirectory = string.IsNullOrWhiteSpace(directory) ? string.Empty : Path.GetFullPath(directory);
            var path = GetPath(normalizedDirectory);
            if (File.Exists(path))
            {
                try
                {
                    // A missing root yields no entries instead of an error. A Report element
                    // without a Path is dropped, and a repeated Path keeps the last one read.
                    foreach (var element in (XDocument.Load(path).Root?.Elements("Report") ?? Enumerable.Empty<XElement>()))
                    {
                        // A missing Length becomes -1, which can never equal a summed file size,
                        // so such an entry is never treated as current.
                        var entry = new ReportIndexEntry
                        {
                            RelativePath = (string)element.Attribute("Path") ?? "",
                            Length = (long?)element.Attribute("Length") ?? -1,
                            LastWriteUtcTicks = (long?)element.Attribute("LastWriteUtcTicks") ?? 0,
                            ClashCount = (int?)element.Attribute("ClashCount") ?? 0,
                            TestCount = (int?)element.Attribute("TestCount") ?? 0
                        };
                        if (!string.IsNullOrWhiteSpace(entry.RelativePath))
                        {
                            entries[entry.RelativePath] = entry;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A malformed attribute throws during conversion. Entries read before that
                    // point are kept and the rest of the file is ignored, so the unread reports
                    // are simply parsed again.
                    EvdefenLogger.Error("Не удалось прочитать индекс отчётов: " + path, ex);
                }
            }

            return new ReportIndexStorage(normalizedDirectory, entries);
        }

        /// <summary>
        /// True only when the report exists, has an entry, its companion files match the stored
        /// size and time, and the recorded clash count is zero. Any other case returns false, so
        /// the caller parses the report.
        /// </summary>
        public bool IsCurrentEmpty(string reportPath)
        {
            return TryGetCurrentEntry(reportPath, out var entry) && entry.ClashCount == 0;
        }

        public void Record(string reportPath, IEnumerable<ClashTest> tests)
        {
            // A report that no longer exists is not recorded.
            if (!File.Exists(reportPath))
            {
                return;
            }

            var identity = GetFileIdentity(reportPath);
            // Null tests record zero tests and zero clashes, which IsCurrentEmpty will later treat
            // as empty.
            var items = (tests ?? Enumerable.Empty<ClashTest>()).ToList();
            var relativePath = GetRelativePath(reportPath);
            // Replaces any earlier entry. For example, tests with 3 and 0 clashes store TestCount
            // 2 and ClashCount 3.
            _entries[relativePath] = new ReportIndexEntry
            {
                RelativePath = relativePath,
                Length = identity.Length,
                LastWriteUtcTicks = identity.LastWriteUtcTicks,
                TestCount = items.Count,
                ClashCount = items.Sum(test => test.ClashCount)
            };
        }

        public void RemoveMissing(IEnumerable<string> currentReportPaths)
        {
            // Null input clears every entry, because nothing is in the current set.
            var current = new HashSet<string>((currentReportPaths ?? Enumerable.Empty<string>())
                .Select(GetRelativePath), StringComparer.OrdinalIgnoreCase);
            // ToList snapshots the keys to remove, so the dictionary is not modified while it is
            // being enumerated.
            foreach (var key in _entries.Keys.Where(path => !current.Contains(path)).ToList())
            {
                _entries.Remove(key);
            }
        }

        public void Save()
        {
            if (string.IsNullOrWhiteSpace(_directory))
            {
                return;
            }

            // Entries are written sorted by path, so an unchanged index produces the same file
            // content.
            var root = new XElement("EvdefenReportIndex",
                new XAttribute("Version", "1"),
                _entries.Values.OrderBy(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase).Select(entry =>
                    new XElement("Report",
                        new XAttribute("Path", entry.RelativePath),
                        new XAttribute("Length", entry.Length),
                        new XAttribute("LastWriteUtcTicks", entry.LastWriteUtcTicks),
                        new XAttribute("TestCount", entry.TestCount),
                        new XAttribute("ClashCount", entry.ClashCount))));
            var path = GetPath(_directory);
            // The write runs under SafeXmlFile's lock for this index path.
            SafeXmlFile.ExecuteWithLock(path, () => SafeXmlFile.Save(new XDocument(root), path));
        }

        private bool TryGetCurrentEntry(string reportPath, out ReportIndexEntry entry)
        {
            entry = null;
            if (!File.Exists(reportPath))
            {
                return false;
            }

            var relativePath = GetRelativePath(reportPath);
            if (!_entries.TryGetValue(relativePath, out entry))
            {
                return false;
            }

            var identity = GetFileIdentity(reportPath);
            return entry.Length == identity.Length && entry.LastWriteUtcTicks == identity.LastWriteUtcTicks;
        }

        /// <summary>
        /// Identity covers the .xml, .html and .htm files that share the report's base name. For
        /// example, a 1000-byte .xml and a 500-byte .html give Length 1500 and the later of their
        /// two write times. If no companion exists, both values are 0.
        /// </summary>
        private static FileIdentity GetFileIdentity(string reportPath)
        {
            var directory = Path.GetDirectoryName(reportPath);
            var baseName = Path.GetFileNameWithoutExtension(reportPath);
            var files = new[] { Path.Combine(directory, baseName + ".xml"), Path.Combine(directory, baseName + ".html"), Path.Combine(directory, baseName + ".htm") }
                .Where(File.Exists).Select(path => new FileInfo(path)).ToList();
            return new FileIdentity
            {
                Length = files.Sum(file => file.Length),
                LastWriteUtcTicks = files.Select(file => file.LastWriteTimeUtc.Ticks).DefaultIfEmpty(0).Max()
            };
        }

        private string GetRelativePath(string reportPath)
        {
            var full = Path.GetFullPath(reportPath);
            // Paths inside _directory become relative: directory C:\R with C:\R\a\b.xml gives
            // a\b.xml. Paths outside fall back to the bare file name, so two outside files with
            // the same name share an entry.
            var prefix = _directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full.Substring(prefix.Length) : Path.GetFileName(full);
        }

        private static string GetPath(string directory)
        {
            // With an empty directory this yields a path relative to the process's current
            // directory.
            return Path.Combine(directory, "000_Исправления", FileName);
        }

        private sealed class ReportIndexEntry
        {
            public string RelativePath { get; set; }
            public long Length { get; set; }
            public long LastWriteUtcTicks { get; set; }
            public int TestCount { get; set; }
            public int ClashCount { get; set; }
        }

        private sealed class FileIdentity
        {
            public long Length { get; set; }
            public long LastWriteUtcTicks { get; set; }
        }
    }
}
