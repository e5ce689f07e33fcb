/*
 * Installs, inspects and removes a Revit add-in packaged as a zip, working per Revit year and
 * install scope. Callers can detect which Revit years are present, validate an archive and read
 * its main DLL version, then install into each target year. Installing extracts the shared entries
 * and then the entries for that year into the add-in folder, and writes a manifest next to that
 * folder. The version of an installed copy is read back by finding the main DLL on disk or through
 * manifests. No state is kept in memory; the file system and the registry are the only shared
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Xml;

namespace FenmeTix
{
    static class PackageInstaller
    {
        /// <summary>
        /// For example, AllUsers and year 2023 give &lt;common application
        /// data&gt;\Autodesk\Revit\Addins\2023.
        /// </summary>
        public static string AddinsDirectory(string revitYear, InstallScope scope) { return Path.Combine(Environment.GetFolderPath(scope == InstallScope.AllUsers ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins", revitYear); }
        /// <summary>
        /// Counts as installed when the manifest file exists; the DLL itself is not checked.
        /// </summary>
        public static bool IsInstalled(string revitYear, InstallScope scope) { return File.Exists(Path.Combine(AddinsDirectory(revitYear, scope), Product.Manifest)); }
        public static bool IsInstalled(InstallScope scope) { return Product.RevitYears.Any(year => IsInstalled(year, scope)); }
        public static string[] InstalledRevitYears() { return Product.RevitYears.Where(IsRevitInstalled).ToArray(); }
        /// <summary>
        /// Checks each ready fixed drive for Program Files\Autodesk\Revit &lt;year&gt;\Revit.exe,
        /// then the 64- and 32-bit uninstall registry keys for a DisplayName starting with
        /// "Autodesk Revit &lt;year&gt;" whose InstallLocation holds Revit.exe. Any exception ends
        /// the search and reports the year as absent.
        /// </summary>
        static bool IsRevitInstalled(string year) { try { foreach (var drive in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady)) { if (File.Exists(Path.Combine(drive.RootDirectory.FullName, "Program Files", "Autodesk", "Revit " + year, "Revit.exe"))) return true; } foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)) using (var uninstall = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) { if (uninstall == null) continue; foreach (var name in uninstall.GetSubKeyNames()) using (var product = uninstall.OpenSubKey(name)) { var displayName = product == null ? null : product.GetValue("DisplayName") as string; var location = product == null ? null : product.GetValue("InstallLocation") as string; if (displayName != null && location != null && displayName.StartsWith("Autodesk Revit " + year, StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(location, "Revit.exe"))) return true; } } } catch {} return false; }
        /// <summary>
        /// When no Revit is detected, the first listed year is returned so an install still has one
        /// target.
        /// </summary>
        public static string[] TargetYears() { var installed = InstalledRevitYears(); return installed.Length == 0 ? new[] { Product.RevitYears[0] } : installed; }
        /// <summary>
        /// Takes the parent of the first year's folder, the Addins directory, and appends the
        /// target years, e.g. "...\Addins\2022, 2024".
        /// </summary>
        public static string AddinsLabel(InstallScope scope) { return Path.GetDirectoryName(AddinsDirectory(Product.RevitYears[0], scope)) + "\\" + string.Join(", ", TargetYears()); }
        /// <summary>
        /// Returns the highest parseable file version among the candidate assemblies that exist, or
        /// null when none exist or none parse.
        /// </summary>
        public static Version ReadInstalledVersion(string revitYear, InstallScope scope)
        {
            var directory = AddinsDirectory(revitYear, scope);
            return new[] { directory }
                .SelectMany(FindInstalledAssemblies)
                .Where(File.Exists)
                .Select(path => { Version version; return Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out version) ? version : null; })
                .Where(version => version != null)
                .OrderByDescending(version => version)
                .FirstOrDefault();
        }
        /// <summary>
        /// May yield the same path twice and paths that do not exist; ReadInstalledVersion filters
        /// with File.Exists.
        /// </summary>
        static IEnumerable<string> FindInstalledAssemblies(string addinsDirectory)
        {
            if (!Directory.Exists(addinsDirectory)) yield break;
            foreach (var file in Directory.EnumerateFiles(addinsDirectory, Product.MainDll, SearchOption.AllDirectories)) yield return file;
            foreach (var manifest in Directory.EnumerateFiles(addinsDirectory, "*.addin", SearchOption.TopDirectoryOnly))
            {
                // A manifest that fails to load is skipped rather than aborting the search.
                var document = new XmlDocument(); try { document.Load(manifest); } catch { continue; }
                // Only AddIn elements named CalneRex count. Relative paths are resolved against
                // the Addins directory, so the manifest Install writes, "CalneRex\CalneRex.dll",
                // points to <addins>\CalneRex\CalneRex.dll.
                foreach (XmlNode node in document.SelectNodes("//AddIn[Name='CalneRex']/Assembly")) { string assembly = (node.InnerText ?? string.Empty).Trim(); if (!string.IsNullOrWhiteSpace(assembly)) yield return Path.IsPathRooted(assembly) ? assembly : Path.GetFullPath(Path.Combine(addinsDirectory, assembly)); }
            }
        }
        /// <summary>
        /// Throws InvalidDataException when no entry has the main DLL's file name, or when any
        /// entry path is rooted or contains "..".
        /// </summary>
        public static Version ValidateArchive(string archivePath, string certificateThumbprint)
        {
            using (var archive = System.IO.Compression.ZipFile.OpenRead(archivePath))
            {
                if (!archive.Entries.Any(e => string.Equals(Path.GetFileName(e.FullName), Product.MainDll, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("В архиве отсутствует " + Product.MainDll + ".");
                foreach (var entry in archive.Entries) EnsureSafe(entry.FullName);
            }
            return ReadVersion(archivePath);
        }
        /// <summary>
        /// The entry is copied to a temporary file because FileVersionInfo reads only from a path.
        /// The Version constructor throws if the DLL has no valid file version. The temporary file
        /// is deleted even on failure.
        /// </summary>
        static Version ReadVersion(string archivePath) { var temp = Path.GetTempFileName(); try { using (var archive = System.IO.Compression.ZipFile.OpenRead(archivePath)) using (var source = archive.Entries.First(x => string.Equals(Path.GetFileName(x.FullName), Product.MainDll, StringComparison.OrdinalIgnoreCase)).Open()) using (var target = File.Create(temp)) source.CopyTo(target); return new Version(FileVersionInfo.GetVersionInfo(temp).FileVersion); } finally { try { File.Delete(temp); } catch {} } }
        /// <summary>
        /// Extracts into &lt;addins&gt;\CalneRex, then overwrites the manifest with fixed XML
        /// encoded as UTF-8 without a byte order mark.
        /// </summary>
        public static void Install(string archivePath, string revitYear, InstallScope scope) { var addins = AddinsDirectory(revitYear, scope); Extract(archivePath, revitYear, Path.Combine(addins, Product.Folder)); const string manifest = @"<?xml version=""1.0"" encoding=""utf-8"" standalone=""no""?><RevitAddIns><AddIn Type=""Application""><Name>CalneRex</Name><Assembly>CalneRex\CalneRex.dll</Assembly><AddInId>A3F1C7D2-5B84-4E6A-9C1F-2D7E8B4A6F10</AddInId><FullClassName>CalneRex.App</FullClassName><VendorId>EVDEFEN</VendorId><VendorDescription>Evdefen BIM Tools</VendorDescription></AddIn></RevitAddIns>"; File.WriteAllText(Path.Combine(addins, Product.Manifest), manifest, new System.Text.UTF8Encoding(false)); }
        internal static void Extract(string archivePath, string revitYear, string target)
        {
            Directory.CreateDirectory(target);
            // Year-named subfolders from an earlier extraction are removed first; a failed delete
            // is ignored.
            foreach (var year in Product.RevitYears)
            {
                string yearDirectory = Path.Combine(target, year);
                if (Directory.Exists(yearDirectory)) { try { Directory.Delete(yearDirectory, true); } catch {} }
            }
            using (var archive = System.IO.Compression.ZipFile.OpenRead(archivePath))
            {
                // Entries with an empty Name are directory records and are dropped.
                var entries = archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
                entries.RemoveAll(entry => Evdefen.Packaging.CommercialPackageSignature.IsMetadata(entry.FullName));
                foreach (var entry in entries) EnsureSafe(entry.FullName);
                // Shared entries are written first, so year-specific entries written next
                // overwrite files of the same name.
                foreach (var entry in entries.Where(e => VersionFolder(e) == null)) ExtractTo(entry, Path.Combine(target, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                // For example, with year "2023" the entry "2023/CalneRex.dll" loses its first 5
                // characters and lands at target\CalneRex.dll. Entries for other years are not
                // extracted.
                foreach (var entry in entries.Where(e => VersionFolder(e) == revitYear)) ExtractTo(entry, Path.Combine(target, entry.FullName.Replace('\\', '/').Substring(revitYear.Length + 1).Replace('/', Path.DirectorySeparatorChar)));
            }
        }
        static void ExtractTo(System.IO.Compression.ZipArchiveEntry entry, string destination) { Directory.CreateDirectory(Path.GetDirectoryName(destination)); System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, destination, true); }
        /// <summary>
        /// Deletes the per-user local CalneRex\Updates folder; failures are ignored.
        /// </summary>
        public static void CleanupUpdateCache() { string cacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalneRex", "Updates"); try { if (Directory.Exists(cacheDirectory)) Directory.Delete(cacheDirectory, true); } catch {} }
        /// <summary>
        /// Exceptions from File.Delete propagate. The add-in folder itself is left in place.
        /// </summary>
        public static void RemovePluginFiles(string revitYear, InstallScope scope) { var addins = AddinsDirectory(revitYear, scope); var addinDirectory = Path.Combine(addins, Product.Folder); foreach (var file in Product.Payload) { string path = Path.Combine(addinDirectory, file); if (File.Exists(path)) File.Delete(path); } string manifest = Path.Combine(addins, Product.Manifest); if (File.Exists(manifest)) File.Delete(manifest); }
        /// <summary>
        /// Forward slashes are normalized first so both separator styles are checked for ".."
        /// segments.
        /// </summary>
        static void EnsureSafe(string value) { string normalized = value.Replace('/', '\\'); if (Path.IsPathRooted(normalized) || normalized.Split('\\').Any(x => x == "..")) throw new InvalidDataException("Небезопасный путь в архиве: " + value); }
        static string Normalize(string value) { return (value ?? "").Replace(" ", ""); }
        /// <summary>
        /// "2022/x.dll" gives "2022", while an entry named just "2022" or one in a folder not in
        /// the year list gives null.
        /// </summary>
        internal static string VersionFolder(System.IO.Compression.ZipArchiveEntry e) { string first=e.FullName.Replace('\\','/').Split('/')[0]; return Product.RevitYears.Contains(first) && e.FullName.Length>first.Length ? first : null; }
    }
}
