/*
 * Keeps the local cloud sync state in "cloud-sync.json" in the same "Evdefen" folder: tool runs
 * not yet uploaded, the time of the last successful sync, and the last-synced form of each
 * achievement, so that only achievements that changed are reported. It also holds a pending
 * achievement reset and the time of the last reset, which limits resets to one per day. Every
 * public method takes Gate, loads the whole file, changes that fresh copy and writes it back
 * through a temporary file, so nothing is cached between calls. Read methods such as
 * PendingToolRuns and ChangedAchievements pair with RemoveToolRuns, MarkAchievementsSynced and
 * MarkAchievementResetSynced, which record what was accepted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Evdefen.Cloud
{
    /// <summary>
    /// One queued tool run. OccurredAtUtc is a round-trip ("o") UTC string and SavedMinutes is kept
    /// at zero or above.
    /// </summary>
    internal sealed class CloudPendingToolRun
    {
        public string Id { get; set; }
        public string Tool { get; set; }
        public string OccurredAtUtc { get; set; }
        public int SavedMinutes { get; set; }
    }

    /// <summary>
    /// Serialized form of the whole file. Every timestamp is stored as a round-trip string and
    /// parsed with TryParseUtc when read.
    /// </summary>
    internal sealed class CloudSyncState
    {
        public List<CloudPendingToolRun> PendingToolRuns { get; set; }
        public string LastSuccessfulSyncUtc { get; set; }
        public string AchievementOwner { get; set; }
        /// <summary>
        /// Maps an achievement Id to the "current|target|earned" string built by AchievementState
        /// at its last successful sync.
        /// </summary>
        public Dictionary<string, string> SyncedAchievementStates { get; set; }
        public CloudPendingAchievementReset PendingAchievementReset { get; set; }
        public string LastAchievementResetUtc { get; set; }
        public string AchievementResetNotBeforeUtc { get; set; }

        public CloudSyncState()
        {
            PendingToolRuns = new List<CloudPendingToolRun>();
            SyncedAchievementStates = new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// A reset that is waiting for upload. Id starts with "reset_" and is matched ordinally in
    /// MarkAchievementResetSynced.
    /// </summary>
    internal sealed class CloudPendingAchievementReset
    {
        public string Id { get; set; }
        public string ResetAtUtc { get; set; }
    }

    internal sealed class CloudPendingSummary
    {
        public int ToolRuns { get; set; }
        public int SavedMinutes { get; set; }
    }

    /// <summary>
    /// Durable local buffer for tool runs and achievement sync state
    /// awaiting the next successful sync.
    /// </summary>
    internal static class CloudSyncStore
    {
        /// <summary>
        /// Serializes every load-modify-save sequence in this process, so two updates cannot
        /// overwrite each other's changes.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly JavaScriptSerializer Json =
            new JavaScriptSerializer();

        private static string DirectoryPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "Evdefen");
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(DirectoryPath, "cloud-sync.json"); }
        }

        /// <summary>
        /// Blank tool names are ignored. The Id is a new GUID without dashes, and negative minutes
        /// are stored as 0.
        /// </summary>
        public static void EnqueueToolRun(string tool, int savedMinutes)
        {
            if (string.IsNullOrWhiteSpace(tool)) return;

            lock (Gate)
            {
                CloudSyncState state = LoadUnsafe();
                state.PendingToolRuns.Add(new CloudPendingToolRun
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Tool = tool,
                    OccurredAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    SavedMinutes = Math.Max(0, savedMinutes)
                });
                SaveUnsafe(state);
            }
        }

        /// <summary>
        /// Returns copies, in the order the runs were queued. A maximum of 0 or less still yields
        /// up to one run.
        /// </summary>
        public static List<CloudPendingToolRun> PendingToolRuns(int maximum)
        {
            lock (Gate)
            {
                return LoadUnsafe().PendingToolRuns
                    .Take(Math.Max(1, maximum))
                    .Select(Clone)
                    .ToList();
            }
        }

        public static CloudPendingSummary PendingSummary()
        {
            lock (Gate)
            {
                List<CloudPendingToolRun> pending = LoadUnsafe().PendingToolRuns;
                // Summed as a long and then capped at int.MaxValue. For example, runs of 30 and 45
                // minutes give ToolRuns 2 and SavedMinutes 75.
                long saved = pending.Sum(item => Math.Max(0, item.SavedMinutes));
                return new CloudPendingSummary
                {
                    ToolRuns = pending.Count,
                    SavedMinutes = (int)Math.Min(int.MaxValue, saved)
                };
            }
        }

        /// <summary>
        /// Ids are compared ordinally. A null or empty list returns before the file is touched.
        /// Otherwise the file is rewritten even if no Id matched.
        /// </summary>
        public static void RemoveToolRuns(IEnumerable<string> ids)
        {
            HashSet<string> completed = new HashSet<string>(
                ids ?? Enumerable.Empty<string>(),
                StringComparer.Ordinal);
            if (completed.Count == 0) return;

            lock (Gate)
            {
                CloudSyncState state = LoadUnsafe();
                state.PendingToolRuns.RemoveAll(item => completed.Contains(item.Id));
                SaveUnsafe(state);
            }
        }

        /// <summary>
        /// Tool names match case-insensitively, and the file is written only when at least one run
        /// was removed.
        /// </summary>
        public static void RemoveToolRunsByTool(string tool)
        {
            if (string.IsNullOrWhiteSpace(tool)) return;

            lock (Gate)
            {
                CloudSyncState state = LoadUnsafe();
                if (state.PendingToolRuns.RemoveAll(item =>
                    string.Equals(item.Tool, tool, StringComparison.OrdinalIgnoreCase)) > 0)
                {
                    SaveUnsafe(state);
                }
            }
        }

        /// <summary>
        /// Removes runs at or before the given time, and also any run whose timestamp cannot be
        /// parsed.
        /// </summary>
        public static void RemoveToolRunsBefore(DateTime utc)
        {
            utc = utc.ToUniversalTime();
            lock (Gate)
            {
                CloudSyncState state = LoadUnsafe();
                if (state.PendingToolRuns.RemoveAll(item => {
                    DateTime parsed;
                    return !TryParseUtc(item.OccurredAtUtc, out parsed) || parsed <= utc;
                }) > 0)
                {
                    SaveUnsafe(state);
                }
            }
        }

        /// <summary>
        /// Null when no sync has been recorded or the stored text does not parse.
        /// </summary>
        public static DateTime? LastSuccessfulSyncUtc()
        {
            lock (Gate)
            {
                DateTime parsed;
                return DateTime.TryParse(LoadUnsafe().LastSuccessfulSyncUtc, null,
                    DateTimeStyles.RoundtripKind, out parsed) ? parsed.ToUniversalTime() : (DateTime?)null;
            }
        }

        public static void MarkSuccessfulSync()
        {
            lock (Gate)
            {
                CloudSyncState state = LoadUnsafe();
                state.LastSuccessfulSyncUtc = DateTime.UtcNow.ToString(
                    "o", CultureInfo.InvariantCulture);
                SaveUnsafe(state);
            }
        }

        /// <summary>
        /// Trims and lowercases the owner, with null treated as "". When the owner differs from the
        /// stored one, the synced achievement map is cleared, so every achievement counts as
        /// changed for the new owner.
        /// </summary>
        public static void PrepareAchievementOwner(string owner)
        {
            owner = (owner ?? "").Trim().ToLowerInvariant();
            lock (Gate)
            {
                CloudSyncState state = LoadUnsafe();
                if (string.Equals(state.AchievementOwner ?? "", owner, StringComparison.Ordinal))
                {
                    return;
                }

                state.AchievementOwner = owner;
                state.SyncedAchievementStates.Clear();
                SaveUnsafe(state);
            }
        }

        /// <summary>
        /// ToList runs inside the lock against this one loaded state. Null entries and entries with
        /// a blank Id are skipped.
        /// </summary>
        public static List<CloudAchievementSnapshot> ChangedAchievements(IEnumerable<CloudAchievementSnapshot> achievements)
        {
            lock (Gate)
            {
                CloudSyncState state = LoadUnsafe();
                return (achievements ?? Enumerable.Empty<CloudAchievementSnapshot>())
                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Id))
                    .Where(item =>
                    {
                        string previous;
                        // An achievement counts as changed when it has no recorded state or its
                        // current "current|target|earned" string differs, for example "3|10|False"
                        // against a recorded "2|10|False".
                        return !state.SyncedAchievementStates.TryGetValue(item.Id, out previous)
                            || !string.Equals(previous, AchievementState(item), StringComparison.Ordinal);
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// Records each valid snapshot's current state. Nothing is written when the input has no
        /// usable item.
        /// </summary>
        public static void MarkAchievementsSynced(IEnumerable<CloudAchievementSnapshot> achievements)
        {
            lock (Gate)
            {
                CloudSyncState state = LoadUnsafe();
                bool changed = false;
                foreach (CloudAchievementSnapshot item in achievements ?? Enumerable.Empty<CloudAchievementSnapshot>())
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.Id)) continue;
                    state.SyncedAchievementStates[item.Id] = AchievementState(item);
                    changed = true;
                }
                if (changed) SaveUnsafe(state);
            }
        }

        /// <summary>
        /// Allows a new reset once a full day has passed since the last one. For example, a last
        /// reset at 10:00 UTC on day 1 with now at 09:00 on day 2 returns false with nextAllowedUtc
        /// at 10:00 on day 2. A missing or unparsable last reset allows it at once.
        /// </summary>
        public static bool CanQueueAchievementReset(DateTime utcNow, out DateTime? nextAllowedUtc)
        {
            lock (Gate)
            {
                nextAllowedUtc = null;
                DateTime parsed;
                if (!TryParseUtc(LoadUnsafe().LastAchievementResetUtc, out parsed)) return true;
                DateTime next = parsed.AddDays(1.0);
                if (utcNow.ToUniversalTime() >= next) return true;
                nextAllowedUtc = next;
                return false;
            }
        }

        /// <summary>
        /// Returns false inside the one-day window. Otherwise it replaces any earlier pending reset
        /// with a new Id.
        /// </summary>
        public static bool QueueAchievementReset(DateTime resetAtUtc)
        {
            resetAtUtc = resetAtUtc.ToUniversalTime();
            lock (Gate)
            {
                CloudSyncState state = LoadUnsafe();
                DateTime last;
                if (TryParseUtc(state.LastAchievementResetUtc, out last) && resetAtUtc < last.AddDays(1.0))
                {
                    return false;
                }

                state.PendingAchievementReset = new CloudPendingAchievementReset
                {
                    Id = "reset_" + Guid.NewGuid().ToString("N"),
                    ResetAtUtc = resetAtUtc.ToString("o", CultureInfo.InvariantCulture)
                };
                // The last reset time is set when the reset is queued, so the one-day window
                // starts now and not when the upload succeeds.
                state.LastAchievementResetUtc = resetAtUtc.ToString("o", CultureInfo.InvariantCulture);
                state.AchievementResetNotBeforeUtc = null;
                SaveUnsafe(state);
                return true;
            }
        }

        /// <summary>
        /// Returns a new object with the stored Id and time, or null when no reset is pending.
        /// </summary>
        public static CloudPendingAchievementReset PendingAchievementReset()
        {
            lock (Gate)
            {
                CloudSyncState state = LoadUnsafe();
                if (state.PendingAchievementReset == null) return null;
                return new CloudPendingAchievementReset
                {
                    Id = state.PendingAchievementReset.Id,
                    ResetAtUtc = state.PendingAchievementReset.ResetAtUtc
                };
            }
        }

        public static bool HasPendingAchievementReset()
        {
            lock (Gate) { return LoadUnsafe().PendingAchievementReset != null; }
        }

        /// <summary>
        /// Returns the last reset time in round-trip form, or "" when none is stored or it does not
        /// parse.
        /// </summary>
        public static string AchievementResetBasis()
        {
            lock (Gate)
            {
                DateTime value;
                return TryParseUtc(LoadUnsafe().LastAchievementResetUtc, out value)
                    ? value.ToString("o", CultureInfo.InvariantCulture) : "";
            }
        }

        /// <summary>
        /// Writes only when NoteRemoteResetUnsafe changed something.
        /// </summary>
        public static void NoteRemoteAchievementReset(DateTime resetAtUtc)
        {
            resetAtUtc = resetAtUtc.ToUniversalTime();
            lock (Gate)
            {
                CloudSyncState state = LoadUnsafe();
                if (NoteRemoteResetUnsafe(state, resetAtUtc)) SaveUnsafe(state);
            }
        }

        /// <summary>
        /// Only acts if id matches the pending reset, so a confirmation for a reset that has since
        /// been replaced is ignored.
        /// </summary>
        public static void MarkAchievementResetSynced(string id, IEnumerable<CloudAchievementSnapshot> achievements)
        {
            lock (Gate)
            {
                CloudSyncState state = LoadUnsafe();
                if (state.PendingAchievementReset == null
                    || !string.Equals(state.PendingAchievementReset.Id, id, StringComparison.Ordinal))
                {
                    return;
                }

                state.PendingAchievementReset = null;
                state.AchievementResetNotBeforeUtc = null;
                state.SyncedAchievementStates.Clear();
                foreach (CloudAchievementSnapshot item in achievements ?? Enumerable.Empty<CloudAchievementSnapshot>())
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.Id)) continue;
                    // Uses the same format as AchievementState for zero progress and not earned,
                    // with the target clamped to at least 1. After this, ChangedAchievements
                    // reports only achievements whose progress differs from a fresh reset.
                    state.SyncedAchievementStates[item.Id] = "0|" + Math.Max(1, item.TargetValue)
                        .ToString(CultureInfo.InvariantCulture) + "|False";
                }
                SaveUnsafe(state);
            }
        }

        /// <summary>
        /// Applies a reset that came from the server. It settles local reset bookkeeping, drops
        /// queued runs from before the reset, and rebaselines the synced states to zero progress.
        /// It always writes.
        /// </summary>
        public static void ApplyRemoteAchievementReset(DateTime resetAtUtc,
            IEnumerable<CloudAchievementSnapshot> achievements)
        {
            resetAtUtc = resetAtUtc.ToUniversalTime();
            lock (Gate)
            {
                CloudSyncState state = LoadUnsafe();
                NoteRemoteResetUnsafe(state, resetAtUtc);
                // Runs at or before the reset time, and runs with unparsable times, are dropped.
                // Only later runs stay queued.
                state.PendingToolRuns.RemoveAll(item =>
                {
                    DateTime parsed;
                    return !TryParseUtc(item.OccurredAtUtc, out parsed) || parsed <= resetAtUtc;
                });
                state.SyncedAchievementStates.Clear();
                foreach (CloudAchievementSnapshot item in achievements ?? Enumerable.Empty<CloudAchievementSnapshot>())
                {
                    if (item != null && !string.IsNullOrWhiteSpace(item.Id))
                    {
                        state.SyncedAchievementStates[item.Id] = "0|" + Math.Max(1, item.TargetValue)
                        .ToString(CultureInfo.InvariantCulture) + "|False";
                    }
                }
                SaveUnsafe(state);
            }
        }

        /// <summary>
        /// Caller must hold Gate and save the state if this returns true.
        /// </summary>
        private static bool NoteRemoteResetUnsafe(CloudSyncState state, DateTime resetAtUtc)
        {
            bool changed = false;
            DateTime pending;
            // A local pending reset at or before the remote one is treated as done. For example, a
            // pending reset at 12:00 and a remote one at 13:00 clears the pending reset.
            if (state.PendingAchievementReset != null
                && TryParseUtc(state.PendingAchievementReset.ResetAtUtc, out pending)
                && pending <= resetAtUtc)
            {
                state.PendingAchievementReset = null;
                state.AchievementResetNotBeforeUtc = null;
                changed = true;
            }
            DateTime current;
            // The last reset time only moves forward. An older remote reset leaves a newer local
            // time in place.
            if (!TryParseUtc(state.LastAchievementResetUtc, out current) || current < resetAtUtc)
            {
                state.LastAchievementResetUtc = resetAtUtc.ToString("o", CultureInfo.InvariantCulture);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Deletes the file and ignores errors. The next load then starts from an empty state.
        /// </summary>
        public static void Reset()
        {
            lock (Gate)
            {
                try { if (File.Exists(FilePath)) File.Delete(FilePath); }
                catch { /* Best effort. */ }
            }
        }

        /// <summary>
        /// Callers hold Gate. A missing, empty or unreadable file yields a new empty state, which
        /// the next save writes over the file.
        /// </summary>
        private static CloudSyncState LoadUnsafe()
        {
            try
            {
                if (!File.Exists(FilePath)) return new CloudSyncState();
                string json = File.ReadAllText(FilePath, Encoding.UTF8);
                CloudSyncState state = Json.Deserialize<CloudSyncState>(json);
                if (state == null) return new CloudSyncState();
                // Restores the collections when the stored JSON sets them to null, so callers can
                // use them without null checks.
                if (state.PendingToolRuns == null) state.PendingToolRuns = new List<CloudPendingToolRun>();
                if (state.SyncedAchievementStates == null) state.SyncedAchievementStates = new Dictionary<string, string>();
                return state;
            }
            catch
            {
                return new CloudSyncState();
            }
        }

        /// <summary>
        /// Callers hold Gate. The full JSON goes to a ".tmp" file first and then replaces the real
        /// file.
        /// </summary>
        private static void SaveUnsafe(CloudSyncState state)
        {
            Directory.CreateDirectory(DirectoryPath);
            string temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, Json.Serialize(state ?? new CloudSyncState()), Encoding.UTF8);
            try
            {
                // File.Replace needs an existing target and File.Move needs none, hence the
                // branch.
                if (File.Exists(FilePath)) File.Replace(temporary, FilePath, null);
                else File.Move(temporary, FilePath);
            }
            catch
            {
                // Fallback when replace or move throws: overwrite by copying, then remove the
                // temporary file. An exception here reaches the calling method.
                File.Copy(temporary, FilePath, true);
                File.Delete(temporary);
            }
        }

        /// <summary>
        /// Copies the fields and clamps SavedMinutes to zero or above.
        /// </summary>
        private static CloudPendingToolRun Clone(CloudPendingToolRun item)
        {
            return new CloudPendingToolRun
            {
                Id = item.Id,
                Tool = item.Tool,
                OccurredAtUtc = item.OccurredAtUtc,
                SavedMinutes = Math.Max(0, item.SavedMinutes)
            };
        }

        /// <summary>
        /// Builds "current|target|earned" with current clamped to at least 0 and target to at least
        /// 1. For example, current -2, target 0 and earned true give "0|1|True".
        /// </summary>
        private static string AchievementState(CloudAchievementSnapshot item)
        {
            return Math.Max(0, item.CurrentValue).ToString(CultureInfo.InvariantCulture)
                + "|" + Math.Max(1, item.TargetValue).ToString(CultureInfo.InvariantCulture)
                + "|" + item.Earned.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses with round-trip kind and converts to UTC. Null or unparsable text returns false
        /// with DateTime.MinValue.
        /// </summary>
        private static bool TryParseUtc(string value, out DateTime utc)
        {
            DateTime parsed;
            if (DateTime.TryParse(value, null,
                DateTimeStyles.RoundtripKind, out parsed))
            {
                utc = parsed.ToUniversalTime();
                return true;
            }
            utc = DateTime.MinValue;
            return false;
        }
    }
}
