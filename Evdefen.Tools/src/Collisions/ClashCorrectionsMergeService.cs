/*
 * Merges clash corrections exported into a source folder back into the matching local corrections
 * folders of a project tree. Merge collects status and activity XML files from the source, groups
 * them by containing folder, and picks one local status file per group through FindLocalCorrection
 * and SelectVersionCandidate. MergePair then unions activity records without duplicates and copies
 * a source status or department onto a local clash only when the source has a newer matching
 * activity. Both files are written back through ClashStatusStorage and ClashActivityStorage, and
 * the counts and unresolved folders go into a CorrectionsMergeResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Evdefen.Commands.Collisions
{
    public static class ClashCorrectionsMergeService
    {
        private const string StatusSuffix = ".evdefen-statuses.xml";
        private const string DataSuffix = ".evdefen-data.xml";
        private const string CorrectionsFolder = "000_Исправления";

        /// <summary>
        /// Throws DirectoryNotFoundException when either folder is missing. Each source folder ends
        /// in exactly one of three outcomes: ambiguous, missing or merged. preferredVersion is
        /// consulted only when several local candidates exist.
        /// </summary>
        public static CorrectionsMergeResult Merge(string sourceDirectory, string projectRoot, string preferredVersion = null)
        {
            if (!Directory.Exists(sourceDirectory)) throw new DirectoryNotFoundException("Папка с изменениями не найдена: " + sourceDirectory);
            if (!Directory.Exists(projectRoot)) throw new DirectoryNotFoundException("Локальная папка проекта не найдена: " + projectRoot);

            CorrectionsMergeResult result = new CorrectionsMergeResult();
            IEnumerable<string> files = Directory.GetFiles(sourceDirectory, "*.xml", SearchOption.AllDirectories)
                .Where(IsCorrectionFile);
            // Grouping by directory, ignoring case, makes the status and data files of one folder
            // merge together as a single report.
            List<IGrouping<string, string>> groups = files.GroupBy(Path.GetDirectoryName, StringComparer.OrdinalIgnoreCase).ToList();

            foreach (IGrouping<string, string> group in groups)
            {
                // The label used in the result lists is the first path segment ReportVersionName
                // accepts, or else the folder's own name.
                string sourceVersion = FindVersionName(group.Key) ?? Path.GetFileName(group.Key);
                bool ambiguous;
                string localStatus = FindLocalCorrection(projectRoot, group.Key, sourceDirectory, preferredVersion, out ambiguous);
                if (ambiguous) result.AmbiguousReports.Add(sourceVersion);
                else if (localStatus == null) result.MissingReports.Add(sourceVersion);
                else
                {
                    // The local activity file is expected beside the chosen local status file.
                    string localData = Path.Combine(Path.GetDirectoryName(localStatus), "evdefen-version-data.xml");
                    // Everything in the group that is not a status file passed IsCorrectionFile as
                    // a data file, so it is loaded as activities.
                    MergePair(group.Where(IsStatusFile).ToList(), group.Where(path => !IsStatusFile(path)).ToList(), localStatus, localData, result);
                    result.MergedReports++;
                }
            }
            return result;
        }

        private static void MergePair(
            IList<string> sourceStatusPaths,
            IList<string> sourceDataPaths,
            string localStatusPath,
            string localDataPath,
            CorrectionsMergeResult result)
        {
            List<ClashActivity> localActivities = ClashActivityStorage.LoadReportOnly(localDataPath);
            List<ClashActivity> sourceActivities = sourceDataPaths
                .SelectMany(ClashActivityStorage.LoadReportOnly).ToList();
            // Local records come first, so when a duplicate is found the local copy is the one
            // kept. The merged list is then ordered by CreatedAt.
            List<ClashActivity> mergedActivities = localActivities.Concat(sourceActivities)
                .GroupBy(ActivityIdentity, StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderBy(activity => activity.CreatedAt)
                .ToList();
            // Example: 10 local and 4 source activities, one of them a duplicate, give 13 merged
            // and 3 added. Duplicates inside the local file also collapse, which could make the
            // difference negative, so it is clamped at zero.
            result.AddedActivities += Math.Max(0, mergedActivities.Count - localActivities.Count);

            Dictionary<string, StatusValue> localStatuses = LoadStatuses(localStatusPath);
            Dictionary<string, StatusValue> sourceStatuses = new Dictionary<string, StatusValue>(StringComparer.OrdinalIgnoreCase);
            // When several source status files hold the same key, the file enumerated last wins.
            foreach (string source in sourceStatusPaths)
                foreach (KeyValuePair<string, StatusValue> pair in LoadStatuses(source))
                    sourceStatuses[pair.Key] = pair.Value;
            foreach (KeyValuePair<string, StatusValue> pair in sourceStatuses)
            {
                StatusValue current;
                // A clash absent locally is taken from the source unchanged and counted as
                // updated.
                if (!localStatuses.TryGetValue(pair.Key, out current))
                {
                    localStatuses[pair.Key] = pair.Value;
                    result.UpdatedClashes++;
                    continue;
                }

                bool changed = false;
                // Status is replaced only when the newest source StatusChanged activity is
                // strictly later than the local one. With no activities on either side, both are
                // DateTime.MinValue and nothing changes.
                DateTime sourceStatusAt = LatestActivity(sourceActivities, pair.Key, ClashActivityType.StatusChanged);
                DateTime localStatusAt = LatestActivity(localActivities, pair.Key, ClashActivityType.StatusChanged);
                if (sourceStatusAt > localStatusAt) { current.Status = pair.Value.Status; changed = true; }

                // Department is decided independently of status, by AssignmentChanged activities.
                DateTime sourceAssignAt = LatestActivity(sourceActivities, pair.Key, ClashActivityType.AssignmentChanged);
                DateTime localAssignAt = LatestActivity(localActivities, pair.Key, ClashActivityType.AssignmentChanged);
                if (sourceAssignAt > localAssignAt) { current.Department = pair.Value.Department; changed = true; }
                // A clash is counted once even if both its status and its department changed.
                if (changed) result.UpdatedClashes++;
            }
            // Only the source keys are passed as changed keys, and the status file is left
            // untouched when the source had no statuses. The activity file is written in every
            // case.
            if (sourceStatuses.Count > 0) SaveStatuses(localStatusPath, localStatuses, sourceStatuses.Keys);
            ClashActivityStorage.MergeAndSaveDocument(localDataPath, ClashActivityStorage.CreateDocument(mergedActivities));
        }

        /// <summary>
        /// Instances are edited in place inside the local dictionary, so changes at 78 and 82 reach
        /// SaveStatuses without being reassigned.
        /// </summary>
        private sealed class StatusValue
        {
            public string Key { get; set; }
            public string Status { get; set; }
            public string Department { get; set; }
        }

        /// <summary>
        /// A blank path or a missing file gives an empty dictionary. Keys pass through
        /// ClashIdentity.NormalizeSavedKey, missing Status and Department attributes get defaults,
        /// blank keys are dropped, and for repeated keys the last element wins.
        /// </summary>
        private static Dictionary<string, StatusValue> LoadStatuses(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return new Dictionary<string, StatusValue>(StringComparer.OrdinalIgnoreCase);
            XDocument document = XDocument.Load(path);
            return (document.Root?.Elements("Clash") ?? Enumerable.Empty<XElement>())
                .Select(element => new StatusValue
                {
                    Key = ClashIdentity.NormalizeSavedKey((string)element.Attribute("Key")),
                    Status = (string)element.Attribute("Status") ?? "Active",
                    Department = (string)element.Attribute("Department") ?? "Не назначено"
                })
                .Where(value => !string.IsNullOrWhiteSpace(value.Key))
                .GroupBy(value => value.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a full snapshot sorted by key and stamped with local time in round-trip format.
        /// It then hands the snapshot and the changed key set to
        /// ClashStatusStorage.MergeAndSaveDocument.
        /// </summary>
        private static void SaveStatuses(string path, IDictionary<string, StatusValue> statuses, IEnumerable<string> changedKeys)
        {
            XElement root = new XElement("EvdefenClashStatuses",
                new XAttribute("Version", "1"),
                new XAttribute("SavedAt", DateTime.Now.ToString("o")));
            foreach (StatusValue value in statuses.Values.OrderBy(item => item.Key))
                root.Add(new XElement("Clash",
                    new XAttribute("Key", value.Key ?? ""),
                    new XAttribute("Status", value.Status ?? "Active"),
                    new XAttribute("Department", value.Department ?? "Не назначено")));
            ClashStatusStorage.MergeAndSaveDocument(
                path, new XDocument(new XDeclaration("1.0", "utf-8", "yes"), root),
                new HashSet<string>(changedKeys ?? Enumerable.Empty<string>(), StringComparer.Ordinal));
        }

        /// <summary>
        /// Both keys are normalized and compared ignoring case. Returns DateTime.MinValue when no
        /// activity of that type matches, so any real timestamp beats an empty history.
        /// </summary>
        private static DateTime LatestActivity(IEnumerable<ClashActivity> activities, string clashKey, ClashActivityType type)
        {
            return activities
                .Where(activity => activity.Type == type && string.Equals(
                    ClashIdentity.NormalizeSavedKey(activity.ClashKey),
                    ClashIdentity.NormalizeSavedKey(clashKey),
                    StringComparison.OrdinalIgnoreCase))
                .Select(activity => activity.CreatedAt)
                .DefaultIfEmpty(DateTime.MinValue)
                .Max();
        }

        /// <summary>
        /// Two activities are duplicates only when key, type, UTC tick count, author and text all
        /// match. The fields are joined with the U+001F control character.
        /// </summary>
        private static string ActivityIdentity(ClashActivity activity)
        {
            return string.Join(
                "\u001F",
                activity.ClashKey ?? "", activity.Type, activity.CreatedAt.ToUniversalTime().Ticks,
                activity.Author ?? "", activity.Text ?? "");
        }

        /// <summary>
        /// Walks every subdirectory of projectRoot except those strictly inside sourceDirectory. A
        /// folder named CorrectionsFolder is a candidate, and a folder whose name parses as a
        /// version contributes its CorrectionsFolder child whether or not that child exists.
        /// Candidates become status file paths without checking that the files exist; LoadStatuses
        /// treats a missing file as empty.
        /// </summary>
        private static string FindLocalCorrection(
            string projectRoot, string sourceFolder, string sourceDirectory, string preferredVersion,
            out bool ambiguous)
        {
            ambiguous = false;
            List<string> candidates = new List<string>();
            foreach (string directory in Directory.GetDirectories(projectRoot, "*", SearchOption.AllDirectories))
            {
                if (IsUnderPath(directory, sourceDirectory)) continue;
                string name = Path.GetFileName(directory);
                if (string.Equals(name, CorrectionsFolder, StringComparison.OrdinalIgnoreCase))
                    candidates.Add(directory);
                else if (ReportVersionName.TryParse(name, out DateTime _))
                    candidates.Add(Path.Combine(directory, CorrectionsFolder));
            }
            // A version folder and its own CorrectionsFolder child yield the same path, and
            // Distinct collapses them into one candidate.
            return SelectVersionCandidate(candidates.Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(directory => Path.Combine(directory, "evdefen-version-statuses.xml")).ToList(), sourceFolder, preferredVersion, out ambiguous);
        }

        /// <summary>
        /// No candidates gives null without ambiguity, which Merge reports as missing. A single
        /// candidate is returned without any version check. Otherwise the source's version name is
        /// tried first, then preferredVersion, and the first one that matches exactly one candidate
        /// by whole path segment wins; failing both, the result is ambiguous.
        /// </summary>
        private static string SelectVersionCandidate(
            IList<string> candidates, string sourceReference, string preferredVersion, out bool ambiguous)
        {
            ambiguous = false;
            if (candidates == null || candidates.Count == 0) return null;
            if (candidates.Count == 1) return candidates[0];
            string sourceVersion = FindVersionName(sourceReference);
            foreach (string version in new[] { sourceVersion, preferredVersion }
                         .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                List<string> matches = candidates.Where(path =>
                    PathSegments(path).Contains(version, StringComparer.OrdinalIgnoreCase)).ToList();
                if (matches.Count == 1) return matches[0];
            }
            ambiguous = true;
            return null;
        }

        /// <summary>
        /// Appending a separator stops a sibling such as "abc2" from matching "abc". It also means
        /// only strict descendants match, not the directory itself.
        /// </summary>
        private static bool IsUnderPath(string path, string directory)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(directory)) return false;
            string fullPath = Path.GetFullPath(path);
            string fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return fullPath.StartsWith(fullDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null when no segment parses as a version name.
        /// </summary>
        private static string FindVersionName(string path)
        {
            return PathSegments(path).FirstOrDefault(segment => ReportVersionName.TryParse(segment, out DateTime _));
        }

        /// <summary>
        /// Splits on both separator characters and drops empty segments, so leading, trailing or
        /// doubled separators add nothing.
        /// </summary>
        private static IEnumerable<string> PathSegments(string path)
        {
            return (path ?? "").Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool IsStatusFile(string path)
        {
            string name = Path.GetFileName(path);
            return name.EndsWith(StatusSuffix, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "evdefen-version-statuses.xml", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only status files, files with the data suffix and the fixed version data file take part
        /// in a merge; other XML files are ignored.
        /// </summary>
        private static bool IsCorrectionFile(string path)
        {
            string name = Path.GetFileName(path);
            return IsStatusFile(path)
                || name.EndsWith(DataSuffix, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "evdefen-version-data.xml", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The two lists hold the report labels built in Merge, not full paths.
    /// </summary>
    public sealed class CorrectionsMergeResult
    {
        public int MergedReports { get; set; }
        public int UpdatedClashes { get; set; }
        public int AddedActivities { get; set; }
        public List<string> MissingReports { get; } = new List<string>();
        public List<string> AmbiguousReports { get; } = new List<string>();
    }
}
