using System;
using System.IO;

namespace Evdefen.Commands.Collisions
{
    /// <summary>
    /// Stores mutable Evdefen data next to the add-in so a user's settings and
    /// logs are portable and self-contained. ApplicationData remains
    /// a fallback for read-only Program Files deployments.
    /// </summary>
    public static class EvdefenStoragePaths
    {
        private static readonly object SyncRoot = new object();
        private static string _writableDirectory;

        /// <summary>Previous build location (kept for migration and fallback).</summary>
        public static string LegacyDirectory
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "Evdefen");
            }
        }

        /// <summary>Primary data directory inside the add-in package.</summary>
        public static string PluginDirectory
        {
            get
            {
                // Data folder inside the add-in's own directory, unless that directory is missing
                // or temporary.
                var productDir = EvdefenProduct.Directory;
                // An add-in loaded from a temporary folder keeps its data in
                // the per-user location instead.
                if (IsTemporaryAddinDirectory(productDir)) return LegacyDirectory;
                return Path.Combine(productDir, "EvdefenData");
            }
        }

        /// <summary>
        /// Primary directory when the add-in folder is writable; otherwise the
        /// per-user AppData fallback. The decision is made once per AppDomain.
        /// </summary>
        public static string WritableDirectory
        {
            get
            {
                // Double-checked lazy init: the unlocked read skips the lock after the first call,
                // and the check inside the lock keeps the write probe from running twice.
                if (_writableDirectory != null) return _writableDirectory;
                lock (SyncRoot)
                {
                    if (_writableDirectory == null)
                    {
                        _writableDirectory = CanWriteTo(PluginDirectory)
                            ? PluginDirectory : LegacyDirectory;
                    }
                }
                return _writableDirectory;
            }
        }

        public static string GetWritablePath(params string[] parts)
        {
            return Combine(WritableDirectory, parts);
        }

        public static string GetLegacyPath(params string[] parts)
        {
            return Combine(LegacyDirectory, parts);
        }

        /// <summary>
        /// Data written to a previous location can still be read instead of
        /// silently disappearing when Evdefen switches between AppData and the
        /// add-in folder.
        /// </summary>
        public static string ResolveForRead(params string[] parts)
        {
            // Search order: the writable folder, then the add-in folder, then the per-user folder;
            // when none exist, the add-in path is returned.
            var primary = GetWritablePath(parts);
            if (File.Exists(primary)) return primary;
            var pluginPath = Combine(PluginDirectory, parts);
            if (File.Exists(pluginPath)) return pluginPath;
            var legacy = GetLegacyPath(parts);
            return File.Exists(legacy) ? legacy : pluginPath;
        }

        /// <summary>
        /// Only an actual create-and-delete of a file proves write access; permission checks alone
        /// can miss read-only shares or ACLs.
        /// </summary>
        private static bool CanWriteTo(string directory)
        {
            try
            {
                Directory.CreateDirectory(directory);
                var probe = Path.Combine(directory, ".write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        private static bool IsTemporaryAddinDirectory(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory)) return true;
            var full = Path.GetFullPath(directory).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The trailing separator keeps a sibling folder whose name merely starts with the temp
            // path from matching.
            return full.StartsWith(temp + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)
                || full.IndexOf("RevitAddins-", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string Combine(string root, params string[] parts)
        {
            var result = root;
            // A null parts array yields the root itself.
            foreach (var part in parts ?? new string[0])
                result = Path.Combine(result, part);
            return result;
        }
    }
}
