/*
 * Stores the status and assigned department of each clash as XML, keyed by ClashIdentity. Load
 * reads a local status file and a shared file whose path comes from
 * ClashIdentity.GetSharedStatusPath. If the shared file is missing, Load first builds it from
 * per-report files, then applies matching entries to the in-memory items. Save and
 * MergeAndSaveDocument merge a snapshot into both files inside SafeXmlFile.ExecuteWithLock,
 * replacing only the snapshot's entries and keeping all other stored entries. Keys pass through
 * ClashIdentity.NormalizeSavedKey before every comparison, so stored keys and computed keys match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Evdefen.Commands.Collisions
{
    public static class ClashStatusStorage
    {
        internal const string SharedFileName = "evdefen-version-statuses.xml";

        /// <summary>
        /// The status file sits in the "000_Исправления" subfolder beside the report, so a report
        /// at dir\r.xml gives dir\000_Исправления\evdefen-version-statuses.xml.
        /// </summary>
        public static string GetStatusFilePath(string reportPath)
        {
            return Path.Combine(
                Path.GetDirectoryName(reportPath),
                "000_Исправления",
                SharedFileName);
        }

        /// <summary>
        /// Exceptions from reading, migrating or applying are logged and not rethrown, so a damaged
        /// or locked file does not stop the caller.
        /// </summary>
        public static void Load(string statusFilePath, IEnumerable<ClashTest> tests)
        {
            try
            {
                LoadCore(statusFilePath, tests);
            }
            catch (Exception exception)
            {
                EvdefenLogger.Error($"Файл статусов повреждён или недоступен: {statusFilePath}", exception);
            }
        }

        private static void LoadCore(string statusFilePath, IEnumerable<ClashTest> tests)
        {
            statusFilePath = ResolveExistingPath(statusFilePath);
            var sharedPath = ClashIdentity.GetSharedStatusPath(statusFilePath);
            // Migration runs before the existence check, so a shared file built here is read in
            // the same call.
            EnsureSharedStatuses(statusFilePath, sharedPath);

            if (!File.Exists(sharedPath) && !File.Exists(statusFilePath))
                return;

            var elements = Enumerable.Empty<XElement>();
            if (File.Exists(statusFilePath))
                elements = elements.Concat(XDocument.Load(statusFilePath).Root?.Elements("Clash") ?? Enumerable.Empty<XElement>());
            // The shared file is skipped when it resolves to the same path, so its entries are not
            // read twice.
            if (File.Exists(sharedPath) && !string.Equals(sharedPath, statusFilePath, StringComparison.OrdinalIgnoreCase))
                elements = elements.Concat(XDocument.Load(sharedPath).Root?.Elements("Clash") ?? Enumerable.Empty<XElement>());

            // Shared entries are concatenated after local ones, so when a key appears in both
            // files, Last() takes the shared value.
            var statuses = elements
                .Select(element => new
                {
                    Key = ClashIdentity.NormalizeSavedKey((string)element.Attribute("Key")),
                    Status = (string)element.Attribute("Status"),
                    Department = (string)element.Attribute("Department")
                })
                .Where(item => !string.IsNullOrWhiteSpace(item.Key))
                .GroupBy(item => item.Key, StringComparer.Ordinal)
                // При совпадении ключей берём последнюю запись.
                .ToDictionary(group => group.Key, group => group.Last());

            // Один ключ может встречаться у нескольких коллизий — статус
            // меняется у всех сразу.
            foreach (var entry in Enumerate(tests))
            {
                if (!statuses.TryGetValue(entry.Key, out var saved))
                    continue;

                // The parse ignores case; a missing or unknown status keeps the item's current
                // status, and the department is still applied.
                if (Enum.TryParse(saved.Status, true, out ClashStatus status))
                    entry.Item.Status = status;

                var department = saved.Department;
                // A blank department never overwrites the current assignment.
                if (!string.IsNullOrWhiteSpace(department))
                    entry.Item.AssignedDepartment = department;
            }
        }

        /// <summary>
        /// Returns the path unchanged when neither it nor the parent-folder copy exists, so the
        /// caller can create the file at the original location.
        /// </summary>
        private static string ResolveExistingPath(string path)
        {
            if (File.Exists(path))
                return path;

            // Only a path inside a folder named "000_Исправления" is redirected: if
            // X\000_Исправления\s.xml is missing but X\s.xml exists, the result is X\s.xml.
            var directory = Path.GetDirectoryName(path);
            if (string.Equals(
                Path.GetFileName(directory),
                "000_Исправления",
                StringComparison.OrdinalIgnoreCase))
            {
                var parent = Path.GetDirectoryName(directory);
                var parentPath = Path.Combine(parent, Path.GetFileName(path));
                if (File.Exists(parentPath))
                    return parentPath;
            }

            return path;
        }

        /// <summary>
        /// Null changed keys means every snapshot entry replaces its stored entry, while stored
        /// entries for other keys survive.
        /// </summary>
        public static void Save(string statusFilePath, IEnumerable<ClashTest> tests)
        {
            MergeAndSaveDocument(statusFilePath, CreateDocument(tests), null);
        }

        /// <summary>
        /// SavedAt is local time in round-trip format, and a null department is written as the
        /// placeholder text.
        /// </summary>
        internal static XDocument CreateDocument(IEnumerable<ClashTest> tests)
        {
            var root = new XElement("EvdefenClashStatuses",
                new XAttribute("Version", "1"),
                new XAttribute("SavedAt", DateTime.Now.ToString("o")));

            foreach (var entry in Enumerate(tests))
            {
                root.Add(new XElement("Clash",
                    new XAttribute("Key", entry.Key),
                    new XAttribute("Status", entry.Item.Status),
                    new XAttribute("Department", entry.Item.AssignedDepartment ?? "Не назначено")));
            }

            return new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                root);
        }

        internal static void SaveDocument(string statusFilePath, XDocument document)
        {
            if (document == null) return;

            SafeXmlFile.Save(document, statusFilePath);
        }

        /// <summary>
        /// changedKeys null merges every snapshot entry; an empty set merges none but still
        /// rewrites the file with the new SavedAt.
        /// </summary>
        internal static void MergeAndSaveDocument(
            string statusFilePath,
            XDocument snapshot,
            ISet<string> changedKeys)
        {
            if (snapshot?.Root == null) return;

            MergeIntoFile(statusFilePath, snapshot, changedKeys);

            var sharedPath = ClashIdentity.GetSharedStatusPath(statusFilePath);
            if (!string.Equals(statusFilePath, sharedPath, StringComparison.OrdinalIgnoreCase))
                MergeIntoFile(sharedPath, snapshot, changedKeys);
        }

        private static void MergeIntoFile(
            string statusFilePath,
            XDocument snapshot,
            ISet<string> changedKeys)
        {
            // Явный параметр важен: пустой набор означает "ничего не менять".
            var restrictToChangedKeys = changedKeys != null;
            // Keys are normalised here so they can be compared directly with normalised snapshot
            // keys.
            var keys = new HashSet<string>((changedKeys ?? Enumerable.Empty<string>())
                .Select(ClashIdentity.NormalizeSavedKey), StringComparer.Ordinal);

            // Reading, merging and writing run as one callback inside ExecuteWithLock for this
            // path.
            SafeXmlFile.ExecuteWithLock(statusFilePath, () =>
            {
                // The file is read from the parent-folder copy when the subfolder file is missing,
                // but always saved to statusFilePath, so the data ends up in the subfolder.
                var targetPath = ResolveExistingPath(statusFilePath);
                var targetDocument = File.Exists(targetPath)
                    ? XDocument.Load(targetPath)
                    : new XDocument();
                // The root is copied rather than edited in place; a missing or empty file starts
                // from a Version 1 root.
                var root = targetDocument.Root == null
                    ? new XElement("EvdefenClashStatuses", new XAttribute("Version", "1"))
                    : new XElement(targetDocument.Root);

                // The snapshot's SavedAt is carried over, or the current time is used when the
                // snapshot has none.
                root.SetAttributeValue("SavedAt",
                    (string)snapshot.Root.Attribute("SavedAt") ?? DateTime.Now.ToString("o"));

                var changedEntries = snapshot.Root.Elements("Clash");
                if (restrictToChangedKeys)
                {
                    changedEntries = changedEntries.Where(element =>
                        keys.Contains(ClashIdentity.NormalizeSavedKey((string)element.Attribute("Key"))));
                }

                // Важная защита от потери данных:
                // другой пользователь мог сохранить статус незнакомой нам коллизии.
                // Прочие записи файла сохраняются, переносятся только изменённые записи.
                foreach (var element in changedEntries)
                {
                    var key = ClashIdentity.NormalizeSavedKey((string)element.Attribute("Key"));
                    // Every existing element with a matching normalised key is removed, so
                    // duplicates collapse into the one replacement.
                    root.Elements("Clash")
                        .Where(existing => string.Equals(
                            ClashIdentity.NormalizeSavedKey((string)existing.Attribute("Key")),
                            key,
                            StringComparison.Ordinal))
                        .Remove();

                    var replacement = new XElement(element);
                    // Writes the normalised key so later reads match without further conversion.
                    replacement.SetAttributeValue("Key", key);
                    root.Add(replacement);
                }

                SafeXmlFile.Save(new XDocument(new XDeclaration("1.0", "utf-8", "yes"), root), statusFilePath);
            });
        }

        /// <summary>
        /// Matches by reference, not by key, and returns null when the item belongs to none of the
        /// tests.
        /// </summary>
        public static string FindKey(IEnumerable<ClashTest> tests, ClashItem target)
        {
            return Enumerate(tests).FirstOrDefault(item => ReferenceEquals(item.Item, target))?.Key;
        }

        public static string GetKey(ClashTest test, ClashGroup group, ClashItem item)
        {
            return BuildKey(test, group, item);
        }

        /// <summary>
        /// Lazily walks tests, then groups, then items; a null tests sequence yields nothing, and a
        /// key is computed for each item.
        /// </summary>
        private static IEnumerable<StatusEntry> Enumerate(IEnumerable<ClashTest> tests)
        {
            foreach (var test in tests ?? Enumerable.Empty<ClashTest>())
            {
                foreach (var group in test.Groups)
                {
                    foreach (var item in group.Items)
                    {
                        yield return new StatusEntry
                        {
                            Key = BuildKey(test, group, item),
                            Item = item
                        };
                    }
                }
            }
        }

        private static string BuildKey(ClashTest test, ClashGroup group, ClashItem item)
        {
            // Делегируем ClashIdentity — единое место правды для ключа статуса.
            return ClashIdentity.Create(test, group, item);
        }

        /// <summary>
        /// Runs only while the shared file is absent, merging every *.evdefen-statuses.xml in the
        /// local file's folder.
        /// </summary>
        private static void EnsureSharedStatuses(string localPath, string sharedPath)
        {
            if (File.Exists(sharedPath))
                return;

            var hiddenFolder = Path.GetDirectoryName(localPath);
            if (string.IsNullOrWhiteSpace(hiddenFolder) || !Directory.Exists(hiddenFolder))
                return;

            var merged = new XElement("EvdefenClashStatuses",
                new XAttribute("Version", "2"),
                new XAttribute("SavedAt", DateTime.Now.ToString("o")));

            // Files are visited oldest first by write time, so for a repeated key the entry from
            // the newest file wins.
            foreach (var file in Directory.EnumerateFiles(hiddenFolder, "*.evdefen-statuses.xml")
                .OrderBy(File.GetLastWriteTimeUtc))
            {
                var document = XDocument.Load(file);
                foreach (var element in document.Root?.Elements("Clash") ?? Enumerable.Empty<XElement>())
                {
                    var key = ClashIdentity.NormalizeSavedKey((string)element.Attribute("Key"));
                    merged.Elements("Clash")
                        .Where(item => string.Equals(
                            ClashIdentity.NormalizeSavedKey((string)item.Attribute("Key")),
                            key,
                            StringComparison.Ordinal))
                        .Remove();
                    var copy = new XElement(element);
                    copy.SetAttributeValue("Key", key);
                    merged.Add(copy);
                }
            }

            // Nothing is written when no Clash entries were found, so the shared file is still
            // absent on the next Load.
            if (merged.Elements("Clash").Any())
                SafeXmlFile.Save(new XDocument(merged), sharedPath);
        }

        /// <summary>
        /// Pairs a computed key with the live item so Load can update that item.
        /// </summary>
        private sealed class StatusEntry
        {
            public string Key { get; set; }
            public ClashItem Item { get; set; }
        }
    }
}
