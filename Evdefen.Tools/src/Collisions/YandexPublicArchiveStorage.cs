/*
 * Lists the ZIP archives in a public Yandex Disk folder through its REST API and installs a chosen
 * archive as a version folder under a project root. GetArchivesAsync pages through the folder
 * listing, keeps .zip items whose base name ReportVersionName.TryParse accepts, and returns them
 * ordered by date. DownloadAndExtractAsync returns early when IsCurrentArchive finds a matching
 * marker. Otherwise it streams the ZIP to a temporary file, extracts it with path checks, and
 * passes the result to InstallReportDirectoryAtomically, which builds a staging folder, keeps the
 * local 000_Исправления folder, writes the marker and swaps folders through a backup. One
 * HttpClient serves every request until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Evdefen.Commands.Collisions
{
    /// <summary>
    /// One .zip entry from the listing; Hash comes from the md5 field and feeds the marker, and a
    /// null DownloadUrl makes the download step ask the API for a link.
    /// </summary>
    public sealed class PublicArchive
    {
        public string Name { get; set; }
        public string VersionName { get; set; }
        public DateTime Date { get; set; }
        public string DownloadUrl { get; set; }
        public string Hash { get; set; }
    }

    public sealed class YandexPublicArchiveStorage : IDisposable
    {
        /// <summary>
        /// Part of every marker string, so changing it makes all existing markers mismatch and
        /// every archive is installed again.
        /// </summary>
        private const string ExtractionFormat = "cp866-v2";

        /// <summary>
        /// Read from the environment on each access, so the variable can be changed between calls;
        /// falls back to the public resources endpoint.
        /// </summary>
        private static string ApiRoot => Environment.GetEnvironmentVariable("EVDEFEN_YANDEX_API") ?? "https://cloud-api.yandex.net/v1/disk/public/resources";
        private readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public async Task<IList<PublicArchive>> GetArchivesAsync(string publicUrl, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(publicUrl))
            {
                throw new ArgumentException("Не указана публичная ссылка на папку.");
            }

            var result = new List<PublicArchive>();
            var offset = 0;
            while (true)
            {
                // Pages of up to 1000 items; with total 2300 the loop requests offsets 0, 1000 and
                // 2000.
                var request = ApiRoot + "?public_key=" + Uri.EscapeDataString(publicUrl.Trim()) + "&limit=1000&offset=" + offset;
                var response = await GetJsonAsync(request, token);
                var embedded = GetDictionary(response, "_embedded");
                object itemsValue;
                // Null when _embedded or items is missing or not enumerable; elements that are not
                // JSON objects are dropped.
                var items = embedded != null && embedded.TryGetValue("items", out itemsValue)
                    ? (itemsValue as System.Collections.IEnumerable)?.Cast<object>()
                        .OfType<Dictionary<string, object>>()
                        .ToList()
                    : null;
                // An empty page ends the loop even if total claims more items.
                if (items == null || items.Count == 0)
                {
                    break;
                }

                foreach (var item in items)
                {
                    var name = GetString(item, "name");
                    // Items without a name give a null extension and are skipped like non-ZIP
                    // files.
                    if (!string.Equals(Path.GetExtension(name), ".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var versionName = Path.GetFileNameWithoutExtension(name);
                    DateTime date;
                    // The parsed date is only used for ordering; unparseable names are left out
                    // entirely.
                    if (!ReportVersionName.TryParse(versionName, out date))
                    {
                        continue;
                    }

                    result.Add(new PublicArchive
                    {
                        Name = name,
                        VersionName = versionName,
                        Date = date,
                        DownloadUrl = GetString(item, "file"),
                        Hash = GetString(item, "md5")
                    });
                }

                // Advances by the raw page size, non-ZIP items included, matching the API offset;
                // a missing total reads as 0 and stops after the first page.
                offset += items.Count;
                if (GetLong(embedded, "total") <= offset)
                {
                    break;
                }
            }

            // Ascending by date; OrderBy is stable, so equal dates keep the listing order.
            return result.OrderBy(archive => archive.Date).ToList();
        }

        public async Task DownloadAndExtractAsync(string publicUrl, PublicArchive archive, string projectRoot, CancellationToken token)
        {
            if (archive == null)
            {
                throw new ArgumentNullException("archive");
            }

            if (string.IsNullOrWhiteSpace(projectRoot))
            {
                throw new ArgumentException("Не указана папка для скачивания.");
            }

            // The root must exist before IsCurrentArchive and before the temporary files are
            // created in it.
            Directory.CreateDirectory(projectRoot);
            var destination = Path.Combine(projectRoot, archive.VersionName);
            // An up-to-date installation costs no network calls at all.
            if (IsCurrentArchive(projectRoot, archive))
            {
                return;
            }

            var downloadUrl = archive.DownloadUrl;
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                // Fallback link request; the path assumes the archive sits at the root of the
                // public folder.
                var request = ApiRoot + "/download?public_key=" + Uri.EscapeDataString(publicUrl.Trim()) +
                    "&path=" + Uri.EscapeDataString("/" + archive.Name);
                var response = await GetJsonAsync(request, token);
                downloadUrl = GetString(response, "href");
            }

            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                throw new InvalidOperationException("Не удалось получить ссылку на архив " + archive.Name + ".");
            }

            // One GUID names the temporary ZIP, extraction folder, staging and backup folders, so
            // concurrent operations in the same root get distinct paths.
            var operationId = Guid.NewGuid().ToString("N");
            var temporaryZip = Path.Combine(projectRoot, ".evdefen-" + operationId + ".zip");
            var temporaryDirectory = Path.Combine(projectRoot, ".evdefen-" + operationId);
            try
            {
                // ResponseHeadersRead lets the body be streamed to disk instead of buffered in
                // memory; CreateNew throws if the temporary file somehow exists.
                using (var response = await _client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = new FileStream(temporaryZip, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        await input.CopyToAsync(output, 81920, token);
                    }
                }

                Directory.CreateDirectory(temporaryDirectory);
                ExtractSafely(temporaryZip, temporaryDirectory);
                var directories = Directory.GetDirectories(temporaryDirectory);
                var files = Directory.GetFiles(temporaryDirectory);
                var source = temporaryDirectory;
                // Unwraps a single top-level folder named like the version: v1.zip holding only
                // v1/ installs v1's contents into root/v1, not root/v1/v1.
                if (directories.Length == 1 && files.Length == 0 &&
                    string.Equals(Path.GetFileName(directories[0]), archive.VersionName, StringComparison.OrdinalIgnoreCase))
                {
                    source = directories[0];
                }

                // Last cancellation point; the folder swap that follows does not observe the
                // token.
                token.ThrowIfCancellationRequested();
                InstallReportDirectoryAtomically(source, destination, BuildMarker(archive), operationId);
            }
            finally
            {
                // Runs on success, failure and cancellation, so temporary download data never
                // outlives the call.
                if (File.Exists(temporaryZip))
                {
                    File.Delete(temporaryZip);
                }

                if (Directory.Exists(temporaryDirectory))
                {
                    Directory.Delete(temporaryDirectory, true);
                }
            }
        }

        /// <summary>
        /// True only when the version folder exists and its marker, trimmed, equals
        /// ExtractionFormat plus the archive hash, compared case-insensitively.
        /// </summary>
        public static bool IsCurrentArchive(string projectRoot, PublicArchive archive)
        {
            if (archive == null || string.IsNullOrWhiteSpace(projectRoot))
            {
                return false;
            }

            var destination = Path.Combine(projectRoot, archive.VersionName);
            var markerPath = GetMarkerPath(projectRoot, archive.VersionName);
            return Directory.Exists(destination) &&
                File.Exists(markerPath) &&
                string.Equals(File.ReadAllText(markerPath).Trim(), BuildMarker(archive), StringComparison.OrdinalIgnoreCase);
        }

        private static string BuildMarker(PublicArchive archive)
        {
            return ExtractionFormat + "|" + archive?.Hash;
        }

        private static string GetMarkerPath(string projectRoot, string versionName)
        {
            // The marker lives inside the version folder, so it is replaced together with that
            // folder.
            return Path.Combine(projectRoot, versionName, ".evdefen-archive.md5");
        }

        /// <summary>
        /// Recursive copy that overwrites files; .evdefen-locks folders are skipped at every depth,
        /// and 000_Исправления only at the top level when the destination already has one.
        /// </summary>
        private static void MergeReportDirectory(string source, string destination, bool topLevel)
        {
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.GetFiles(source))
            {
                var target = Path.Combine(destination, Path.GetFileName(file));
                File.Copy(file, target, true);
            }

            foreach (var directory in Directory.GetDirectories(source))
            {
                var name = Path.GetFileName(directory);
                if (string.Equals(name, ".evdefen-locks", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (topLevel && string.Equals(name, "000_Исправления", StringComparison.OrdinalIgnoreCase) &&
                    Directory.Exists(Path.Combine(destination, name)))
                {
                    continue;
                }

                MergeReportDirectory(directory, Path.Combine(destination, name), false);
            }
        }

        private static void InstallReportDirectoryAtomically(string source, string destination, string marker, string operationId)
        {
            var parent = Path.GetDirectoryName(destination);
            var staging = Path.Combine(parent, ".evdefen-stage-" + operationId);
            var backup = Path.Combine(parent, ".evdefen-backup-" + operationId);
            var replaced = false;
            try
            {
                Directory.CreateDirectory(staging);
                MergeReportDirectory(source, staging, true);
                var corrections = "000_Исправления";
                var existingCorrections = Path.Combine(destination, corrections);
                if (Directory.Exists(existingCorrections))
                {
                    // Merged after the archive contents, so a local correction file overwrites a
                    // same-named file from the archive, and extra archive files remain.
                    MergeReportDirectory(existingCorrections, Path.Combine(staging, corrections), false);
                }

                // Written into staging so the marker appears at the destination only together with
                // a complete installation.
                File.WriteAllText(Path.Combine(staging, ".evdefen-archive.md5"), marker ?? string.Empty);
                // The old folder is moved aside rather than deleted, so it can be restored if
                // moving staging in fails.
                if (Directory.Exists(destination))
                {
                    Directory.Move(destination, backup);
                    replaced = true;
                }

                Directory.Move(staging, destination);
                if (Directory.Exists(backup))
                {
                    try
                    {
                        Directory.Delete(backup, true);
                    }
                    catch (Exception cleanupEx)
                    {
                        // The new version is already in place, so a leftover backup is logged
                        // instead of failing the install.
                        EvdefenLogger.Error("Новая версия установлена, но не удалось удалить резервную папку " + backup + ".", cleanupEx);
                    }
                }
            }
            catch
            {
                // Restores the old folder only when it was moved out and the new one did not
                // arrive, then rethrows the original error.
                if (!Directory.Exists(destination) && replaced && Directory.Exists(backup))
                {
                    Directory.Move(backup, destination);
                }

                throw;
            }
            finally
            {
                // After a successful move staging no longer exists; this only removes it after a
                // failure.
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, true);
                }
            }
        }

        private static void ExtractSafely(string archivePath, string destination)
        {
            // The trailing separator keeps a sibling like tmp2 from passing the prefix test for
            // tmp.
            var fullDestination = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var file = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var archive = new ZipArchive(file, ZipArchiveMode.Read, false, Encoding.GetEncoding(866)))
            {
                foreach (var entry in archive.Entries)
                {
                    var target = Path.GetFullPath(Path.Combine(destination, entry.FullName.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)));
                    // An entry such as ../x resolves outside the folder and aborts the whole
                    // extraction.
                    if (!target.StartsWith(fullDestination, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Архив содержит небезопасный путь: " + entry.FullName);
                    }

                    // An empty Name marks a directory entry.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Overwrite is off, so duplicate entry paths in one archive throw.
                    entry.ExtractToFile(target, false);
                }
            }
        }

        private async Task<Dictionary<string, object>> GetJsonAsync(string request, CancellationToken token)
        {
            // The body is read before the status check; a failure reports only the status code and
            // reason phrase.
            using (var response = await _client.GetAsync(request, token))
            {
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException("Ошибка Яндекс Диска: " + (int)response.StatusCode + " " + response.ReasonPhrase + ".");
                }

                // A null deserialization result becomes an empty dictionary, so callers see
                // missing keys instead of null.
                return _json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
            }
        }

        private static Dictionary<string, object> GetDictionary(Dictionary<string, object> source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        private static string GetString(Dictionary<string, object> source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) ? value?.ToString() : null;
        }

        /// <summary>
        /// Missing or unparseable values read as 0, which the paging loop treats as the end of the
        /// listing.
        /// </summary>
        private static long GetLong(Dictionary<string, object> source, string key)
        {
            object value;
            long result;
            return source != null && source.TryGetValue(key, out value) && long.TryParse(value?.ToString(), out result) ? result : 0;
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
