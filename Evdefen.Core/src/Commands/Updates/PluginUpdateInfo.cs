/*
 * Two property bags for plugin updates: one holds an available release and builds a display label
 * from its version and source, the other holds a version with archive, script and target directory
 * paths.
 */
using System;

namespace Evdefen.Commands.Updates
{
    internal sealed class PluginUpdateInfo
    {
        public Version Version { get; set; }
        public string Name { get; set; }
        public string DownloadUrl { get; set; }
        public string Md5 { get; set; }
        public string Source { get; set; }

        public string LocalPath { get; set; }

        /// <summary>
        /// Joins the version text and Source with an em dash, so a Source of "feed" gives
        /// "&lt;version text&gt; — feed".
        /// </summary>
        public string Display
            => $"{DisplayVersionText} — {Source}";

        /// <summary>
        /// The version wording comes from PluginUpdateService.DisplayVersion, not from
        /// Version.ToString.
        /// </summary>
        public string DisplayVersionText
            => PluginUpdateService.DisplayVersion(Version);
    }

    internal sealed class PreparedPluginUpdate
    {
        public Version Version { get; set; }
        public string ArchivePath { get; set; }
        public string ScriptPath { get; set; }
        public string TargetDirectory { get; set; }
    }
}
