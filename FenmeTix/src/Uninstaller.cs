/*
 * Finds installed CalneRex files and data folders as removal items, deletes a chosen set of them,
 * and formats sizes for display. Find walks the add-in folders of both scopes, then the data
 * folders in AppData. Remove deletes whatever items it is given, collects per-item errors instead
 * of stopping, and then prunes folders under CalneRex that became empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FenmeTix
{
    /// <summary>
    /// One removable path together with its display group, its default check state and whether
    /// deleting it requires elevation.
    /// </summary>
    internal sealed class RemovalItem
    {
        public string Path;
        public string Group;
        public bool IsDirectory;
        public bool Checked;
        public bool NeedsAdministrator;
        /// <summary>
        /// Size in bytes. For a folder it is the total of all its files, and it is 0 if the folder
        /// could not be enumerated.
        /// </summary>
        public long Size;
    }

    internal static class Uninstaller
    {
        /// <summary>
        /// These texts are both the displayed group headings and the group keys assigned by Find.
        /// </summary>
        internal const string PluginAll = "Плагин — для всех пользователей (ProgramData)";
        internal const string PluginUser = "Плагин — только для меня (AppData)";
        internal const string Data = "Данные: настройки, статистика, свои уроки, журналы — удаляйте, только если они не нужны";

        /// <summary>
        /// Every sibling folder of the first year's add-in directory is scanned, so all Revit years
        /// in a scope are found. Manifest and plugin files start out checked. EvdefenData is left
        /// out of the file list and added as one folder item, which stays unchecked because
        /// FolderItem never sets Checked. All-users items need admin rights.
        /// </summary>
        internal static List<RemovalItem> Find()
        {
            List<RemovalItem> items = new List<RemovalItem>();
            foreach (InstallScope scope in new[] { InstallScope.AllUsers, InstallScope.CurrentUser })
            {
                string parent = Path.GetDirectoryName(PackageInstaller.AddinsDirectory(Product.RevitYears[0], scope));
                if (!Directory.Exists(parent)) continue;
                // Any subfolder is treated as a year folder whatever its name. Folders without the
                // manifest or the plugin folder add nothing.
                foreach (string folder in Directory.GetDirectories(parent).OrderBy(x => x))
                {
                    string group = scope == InstallScope.AllUsers ? PluginAll : PluginUser;
                    bool admin = scope == InstallScope.AllUsers;
                    string manifest = Path.Combine(folder, "CalneRex.addin");
                    if (File.Exists(manifest)) items.Add(FileItem(manifest, group, true, admin));
                    string plugin = Path.Combine(folder, "CalneRex");
                    if (!Directory.Exists(plugin)) continue;
                    string data = Path.Combine(plugin, "EvdefenData");
                    // The separator is appended to the prefix so that a sibling such as
                    // "EvdefenDataOld" is still listed file by file. Only the contents of
                    // EvdefenData itself are skipped.
                    foreach (string file in Directory.EnumerateFiles(plugin, "*", SearchOption.AllDirectories)
                        .Where(f => !f.StartsWith(data + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).OrderBy(f => f))
                        items.Add(FileItem(file, group, true, admin));
                    if (Directory.Exists(data)) items.Add(FolderItem(data, Data, admin));
                }
            }
            // Data folders in roaming and local AppData belong to the current user and never
            // require elevation.
            foreach (Environment.SpecialFolder special in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
                foreach (string folderName in Product.DataFolders)
                {
                    string path = Path.Combine(Environment.GetFolderPath(special), folderName);
                    if (Directory.Exists(path)) items.Add(FolderItem(path, Data, false));
                }
            return items;
        }

        private static RemovalItem FileItem(string path, string group, bool check, bool admin)
        {
            return new RemovalItem { Path = path, Group = group, Checked = check, NeedsAdministrator = admin, Size = new FileInfo(path).Length };
        }

        private static RemovalItem FolderItem(string path, string group, bool admin)
        {
            long size = 0;
            // A failure while summing sizes leaves the size at 0, so an unreadable folder still
            // appears in the list.
            try { size = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); } catch { }
            return new RemovalItem { Path = path, Group = group, IsDirectory = true, NeedsAdministrator = admin, Size = size };
        }

        /// <summary>
        /// A path that no longer exists counts as done, with no error. Its parent folder is still
        /// recorded for pruning.
        /// </summary>
        internal static List<string> Remove(IEnumerable<RemovalItem> items)
        {
            List<string> errors = new List<string>();
            HashSet<string> parents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RemovalItem item in items)
            {
                try
                {
                    if (item.IsDirectory)
                    {
                        if (Directory.Exists(item.Path)) Directory.Delete(item.Path, true);
                    }
                    else if (File.Exists(item.Path))
                    {
                        // Clearing the attributes first lets read-only files be deleted, since
                        // File.Delete refuses them.
                        File.SetAttributes(item.Path, FileAttributes.Normal);
                        File.Delete(item.Path);
                    }
                    parents.Add(Path.GetDirectoryName(item.Path));
                }
                catch (Exception ex) { errors.Add(item.Path + " — " + ex.Message); }
            }
            // Вверх от выбранного: убрать пустую папку года, затем CalneRex, если она стала пустой.
            foreach (string start in parents.OrderByDescending(d => d.Length))
            {
                string folder = start;
                // The climb stays inside paths that contain a CalneRex segment. It stops at the
                // first folder that is not empty or cannot be deleted, and it never goes above the
                // CalneRex folder itself.
                while (folder != null && folder.IndexOf(Path.DirectorySeparatorChar + "CalneRex", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        if (!Directory.Exists(folder) || Directory.EnumerateFileSystemEntries(folder).Any()) break;
                        Directory.Delete(folder);
                    }
                    catch { break; }
                    if (string.Equals(Path.GetFileName(folder), "CalneRex", StringComparison.OrdinalIgnoreCase)) break;
                    folder = Path.GetDirectoryName(folder);
                }
            }
            return errors;
        }

        /// <summary>
        /// Formats with the current culture. For example, 512 gives "512 Б", 2048 gives "2 КБ", and
        /// 1572864 gives "1.5 МБ", or "1,5 МБ" where the decimal separator is a comma.
        /// </summary>
        internal static string Size(long bytes)
        {
            if (bytes < 1024 * 1024)
                return bytes < 1024 ? bytes + " Б" : (bytes / 1024.0).ToString("0", CultureInfo.CurrentCulture) + " КБ";
            return (bytes / 1024.0 / 1024.0).ToString("0.0", CultureInfo.CurrentCulture) + " МБ";
        }
    }
}
