// Stands in for the Revit Server Admin REST service
// (http://<host>/RevitServerAdminRESTService<year>/AdminRESTService.svc/<path>/contents) that
// BatchLinks' RevitServerBrowser walks: it serves a local folder tree as server folders and models.
// A .rvt file is a model, as is a folder named *.rvt (the form a real server stores models in);
// other files are listed as Files. RSN.ini names the host as "127.0.0.1:<port>".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Evdefen.Stubs
{
    /// <summary>
    /// Serves nothing but GET requests for folder contents and answers any other path with 404;
    /// every folder and model it lists reports lock state 0, no lock context and a support size of
    /// 0, unlike a real Revit Server, whose lock fields follow the models' actual locks.
    /// </summary>
    public sealed class RevitServerAdminService : IDisposable
    {
        private static readonly Regex ContentsUrl = new Regex(
            @"^/RevitServerAdminRESTService(\d{4})/AdminRESTService\.svc/(.+)/contents$", RegexOptions.IgnoreCase);
        private static readonly string[] RequiredHeaders = { "User-Name", "User-Machine-Name", "Operation-GUID" };
        private readonly LocalHttpServer _http;
        private readonly string _year;

        public string Root { get; private set; }
        public int Port { get { return _http.Port; } }
        /// <summary>"127.0.0.1:PORT", the line RSN.ini holds for this server.</summary>
        public string Host { get { return "127.0.0.1:" + Port; } }

        private RevitServerAdminService(string root, int port, string year)
        {
            Root = Path.GetFullPath(root);
            _year = year;
            _http = LocalHttpServer.Start(port, Handle);
        }

        /// <summary>Serves <paramref name="root"/> as the server's root; port 0 picks a free one; a year limits the service to that Revit version.</summary>
        public static RevitServerAdminService Start(string root, int port = 0, string year = null)
        {
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException(root);
            return new RevitServerAdminService(root, port, year);
        }

        public void Dispose() { _http.Dispose(); }

        private void Handle(HttpListenerContext context)
        {
            Match match = ContentsUrl.Match(LocalHttpServer.RawPath(context.Request));
            if (!match.Success || (_year != null && match.Groups[1].Value != _year)) { Fail(context, 404, "Not found."); return; }
            if (context.Request.HttpMethod != "GET") { Fail(context, 405, "Method not allowed."); return; }
            string missing = RequiredHeaders.FirstOrDefault(h => string.IsNullOrEmpty(context.Request.Headers[h]));
            if (missing != null) { Fail(context, 400, "Missing header " + missing + "."); return; }
            // '|' separates the escaped segments; a lone '|' is the root. Clients may send it as %7C.
            string[] segments = Regex.Replace(match.Groups[2].Value, "%7C", "|", RegexOptions.IgnoreCase)
                .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            string folder = Path.Combine(new[] { Root }.Concat(segments).ToArray());
            if (segments.Any(s => s == ".." || s == "." || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                || !Directory.Exists(folder) || IsModel(new DirectoryInfo(folder)))
            {
                Fail(context, 404, "Folder not found.");
                return;
            }
            var directory = new DirectoryInfo(folder);
            var folders = directory.GetDirectories().Where(d => !IsModel(d)).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase);
            var models = directory.GetFileSystemInfos().Where(IsModel).OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase);
            var files = directory.GetFiles().Where(f => !IsModel(f)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase);
            LocalHttpServer.WriteJson(context, 200, new Dictionary<string, object> {
                { "Path", segments.Length == 0 ? "|" : string.Join("|", segments) },
                { "LockContext", null }, { "LockState", 0 }, { "ModelLocksInProgress", null },
                { "Folders", folders.Select(d => new Dictionary<string, object> {
                    { "Name", d.Name }, { "HasContents", d.EnumerateFileSystemInfos().Any() }, { "Size", Size(d) },
                    { "LockContext", null }, { "LockState", 0 }, { "ModelLocksInProgress", null } }).ToArray() },
                { "Models", models.Select(m => new Dictionary<string, object> {
                    { "Name", m.Name }, { "ModelSize", Size(m) }, { "SupportSize", 0 },
                    { "LockContext", null }, { "LockState", 0 }, { "ModelLocksInProgress", null } }).ToArray() },
                { "Files", files.Select(f => new Dictionary<string, object> { { "Name", f.Name }, { "Size", f.Length } }).ToArray() }
            });
        }

        private static bool IsModel(FileSystemInfo entry)
        {
            return string.Equals(entry.Extension, ".rvt", StringComparison.OrdinalIgnoreCase);
        }

        private static long Size(FileSystemInfo entry)
        {
            var file = entry as FileInfo;
            return file != null ? file.Length : ((DirectoryInfo)entry).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        private static void Fail(HttpListenerContext context, int status, string message)
        {
            LocalHttpServer.WriteJson(context, status, new Dictionary<string, object> { { "Message", message } });
        }

        /// <summary>RevitServer.exe ROOT [PORT] [YEAR]: serves ROOT until killed.</summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: RevitServer.exe <root folder> [port] [year]");
                return 2;
            }
            int port = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 0;
            using (RevitServerAdminService server = Start(args[0], port, args.Length > 2 ? args[2] : null))
            {
                Console.WriteLine("RSN.ini line: " + server.Host);
                Console.WriteLine("contents of the root: http://" + server.Host + "/RevitServerAdminRESTService" + (args.Length > 2 ? args[2] : "2024") + "/AdminRESTService.svc/|/contents");
                LocalHttpServer.WaitForever();
            }
            return 0;
        }
    }
}
