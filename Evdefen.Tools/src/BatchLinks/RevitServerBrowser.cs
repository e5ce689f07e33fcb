/*
 * Lists a Revit Server's folders and models over its admin REST service and keeps a per-host,
 * per-year XML cache of the result. Download walks the tree breadth-first from the root, calling
 * Contents for each folder and Names to pick out folder and model names. It records every item as
 * a relative path and then writes the cache. KnownServers and LoadCache read those cache files
 * back, and KnownServers merges their hosts with the ones listed in RSN.ini. ServerNode is the
 * tree item that carries change notification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Serialization;

namespace Evdefen.Commands.BatchLinks
{
    /// <summary>
    /// Of the writable properties, only IsLinked, IsChecked and IsExpanded raise PropertyChanged.
    /// Name, Path, IsModel and Models raise nothing when changed. Children is one fixed list that
    /// callers fill.
    /// </summary>
    internal sealed class ServerNode : System.ComponentModel.INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public bool IsModel { get; set; }
        public int Models { get; set; }
        public System.Collections.Generic.List<ServerNode> Children { get; } = new System.Collections.Generic.List<ServerNode>();

        public System.Windows.Visibility ModelVisibility => IsModel ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        public System.Windows.Visibility FolderVisibility => IsModel ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        /// <summary>
        /// A model node shows a marker only when it is linked and null otherwise. A folder node
        /// shows its model count, so Models 5 gives "5".
        /// </summary>
        public string Note => IsModel ? (IsLinked ? "в модели" : null) : Models.ToString();

        public string Tip => IsModel
            ? Path + (IsLinked ? "\nУже загружена в проект связью" : "")
            : Path + "\nМоделей: " + Models + ". Перетащите папку, чтобы добавить все";

        public bool IsLinked
        {
            get { return _isLinked; }
            // Note and Tip are computed from IsLinked, so their change is announced here as well.
            set { _isLinked = value; Changed("IsLinked"); Changed("Note"); Changed("Tip"); }
        }

        /// <summary>
        /// Nullable so that a third, indeterminate state can be stored. The value starts as false.
        /// </summary>
        public System.Nullable<bool> IsChecked
        {
            get { return _isChecked; }
            set { _isChecked = value; Changed("IsChecked"); }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { _isExpanded = value; Changed("IsExpanded"); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void Changed(string name)
        {
            // Copying the handler first means a subscriber leaving between the null check and the
            // call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        private System.Nullable<bool> _isChecked = false;
        private bool _isExpanded;
        private bool _isLinked;
    }

    /// <summary>Запись кэша перечня объектов Revit сервера.</summary>
    public sealed class RevitServerEntry
    {
        /// <summary>
        /// XmlSerializer writes Path and IsModel as attributes of each entry element rather than as
        /// child elements.
        /// </summary>
        [XmlAttribute]
        public string Path { get; set; }

        [XmlAttribute]
        public bool IsModel { get; set; }
    }

    /// <summary>Кэш перечня объектов сервера.</summary>
    public sealed class RevitServerCache
    {
        /// <summary>
        /// Host and Year also name the cache file through CacheFile.
        /// </summary>
        public string Host { get; set; }
        public string Year { get; set; }
        public DateTime LoadedAt { get; set; }
        public List<RevitServerEntry> Entries { get; set; } = new List<RevitServerEntry>();
    }

    internal static class RevitServerBrowser
    {
        private static string CacheFolder
        {
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evdefen", "RevitServer"); }
        }

        /// <summary>
        /// Each trimmed, non-empty RSN.ini line that does not start with ';' counts as a host.
        /// Hosts taken from cache file names are added after them. The two sources fail
        /// independently and silently. Distinct drops duplicates that differ only in case and keeps
        /// the first occurrence.
        /// </summary>
        public static System.Collections.Generic.List<string> KnownServers(string year)
        {
            var servers = new System.Collections.Generic.List<string>();
            var path = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit Server " + year, "Config", "RSN.ini");
            try
            {
                if (System.IO.File.Exists(path))
                {
                    servers.AddRange(System.IO.File.ReadAllLines(path)
                        .Select(x => x.Trim())
                        .Where(x => x.Length > 0 && !x.StartsWith(";")));
                }
            }
            catch { }

            try
            {
                if (System.IO.Directory.Exists(CacheFolder))
                {
                    foreach (var file in System.IO.Directory.GetFiles(CacheFolder, "*-" + year + ".xml"))
                    {
                        var name = System.IO.Path.GetFileNameWithoutExtension(file);
                        // Removes the hyphen and the year from the name. For the file
                        // "srv-23.xml", the name "srv-23" (length 6) minus 2 minus 1 leaves "srv".
                        // A host whose characters CacheFile replaced comes back with '_' in their
                        // place.
                        servers.Add(name.Substring(0, name.Length - year.Length - 1));
                    }
                }
            }
            catch { }

            return servers.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns null both when the file is missing and when deserialization fails.
        /// </summary>
        public static RevitServerCache LoadCache(string host, string year)
        {
            try
            {
                var path = CacheFile(host, year);
                if (!System.IO.File.Exists(path)) return null;
                using (var stream = System.IO.File.OpenRead(path))
                {
                    return (RevitServerCache)new XmlSerializer(typeof(RevitServerCache)).Deserialize(stream);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Write errors are swallowed, so Download still returns its result when the cache cannot
        /// be stored.
        /// </summary>
        private static void SaveCache(RevitServerCache cache)
        {
            try
            {
                System.IO.Directory.CreateDirectory(CacheFolder);
                using (var stream = System.IO.File.Create(CacheFile(cache.Host, cache.Year)))
                {
                    new XmlSerializer(typeof(RevitServerCache)).Serialize(stream, cache);
                }
            }
            catch { }
        }

        private static string CacheFile(string host, string year)
        {
            // Characters that are invalid in a file name become '_'. For example, "srv:80" gives
            // "srv_80".
            var safe = new string(host.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return System.IO.Path.Combine(CacheFolder, safe + "-" + year + ".xml");
        }

        /// <summary>
        /// The empty string stands for the root folder. Cancellation is checked before each folder
        /// request, and a cancelled run throws OperationCanceledException. Network or parse errors
        /// from Contents propagate. In both cases SaveCache is never reached. folderLoaded receives
        /// the running count of finished folders: 1, 2, 3 and so on.
        /// </summary>
        public static RevitServerCache Download(string host, string year, Action<int> folderLoaded, CancellationToken cancel)
        {
            var cache = new RevitServerCache { Host = host, Year = year, LoadedAt = System.DateTime.Now };
            var queue = new Queue<string>();
            queue.Enqueue("");
            var loaded = 0;
            while (queue.Count > 0)
            {
                cancel.ThrowIfCancellationRequested();
                var folder = queue.Dequeue();
                var contents = Contents(host, year, folder);
                foreach (var name in Names(contents, "Folders"))
                {
                    var child = Combine(folder, name);
                    cache.Entries.Add(new RevitServerEntry { Path = child });
                    queue.Enqueue(child);
                }
                foreach (var name in Names(contents, "Models"))
                    cache.Entries.Add(new RevitServerEntry { Path = Combine(folder, name), IsModel = true });
                if (folderLoaded != null) folderLoaded(++loaded);
            }
            SaveCache(cache);
            return cache;
        }

        public static string ModelPath(string host, string path)
        {
            return "RSN://" + host + "/" + path;
        }

        private static string Combine(string folder, string name)
        {
            // For example, "" and "A" give "A", while "A" and "B" give "A/B".
            return folder.Length == 0 ? name : folder + "/" + name;
        }

        /// <summary>
        /// Yields the non-empty string "Name" of every row stored under key. Yields nothing when
        /// contents is null, when the key is absent or when the value is not a list. Rows of any
        /// other shape are skipped.
        /// </summary>
        private static IEnumerable<string> Names(Dictionary<string, object> contents, string key)
        {
            if (contents != null && contents.TryGetValue(key, out var value) && value is System.Collections.IEnumerable list)
            {
                foreach (var item in list)
                {
                    if (item is Dictionary<string, object> row &&
                        row.TryGetValue("Name", out var n) && n is string text && text.Length > 0)
                        yield return text;
                }
            }
        }

        private static Dictionary<string, object> Contents(string host, string year, string folder)
        {
            // The URL separates path segments with '|', and the root is a lone '|'. Each segment
            // is escaped first, so "A/B C" becomes "A|B%20C".
            var escaped = folder.Length == 0 ? "|" :
                string.Join("|", folder.Split('/').Select(Uri.EscapeDataString));
            // The service name includes the year, so each Revit Server year is addressed at its
            // own endpoint on the same host.
            var url = "http://" + host + "/RevitServerAdminRESTService" + year + "/AdminRESTService.svc/" + escaped + "/contents";
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            // Both timeouts are 20 seconds. Hitting either one throws a WebException that ends
            // Download.
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;
            // These headers identify the calling user and machine. Every request carries a new
            // GUID.
            request.Headers.Add("User-Name", Environment.UserName);
            request.Headers.Add("User-Machine-Name", Environment.MachineName);
            request.Headers.Add("Operation-GUID", Guid.NewGuid().ToString());
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = new StreamReader(response.GetResponseStream()))
            {
                // MaxJsonLength is raised to int.MaxValue so that large folder listings are not
                // rejected by the serializer's default length limit.
                return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                    .Deserialize<Dictionary<string, object>>(stream.ReadToEnd());
            }
        }
    }
}
