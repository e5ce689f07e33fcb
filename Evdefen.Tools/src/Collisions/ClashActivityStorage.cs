/*
 * Stores clash activity entries as XML, both in per-report files and in a shared file whose path
 * comes from ClashIdentity. Loading resolves the path and, if the shared file is missing, first
 * builds it from every *.evdefen-data.xml in the report folder. It then reads the shared file if
 * it exists, otherwise the local one. Merging writes a snapshot into the given file and then into
 * the shared file, dropping entries whose key, type, time, author and text all match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Evdefen.Commands.Collisions;

public class ClashActivity
{
    public string ClashKey { get; set; }
    public ClashActivityType Type { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Author { get; set; }
    public string Text { get; set; }
    /// <summary>
    /// Renders as the creation time in dd.MM.yyyy HH:mm form, a middle dot and the author, then the
    /// text on a new line.
    /// </summary>
    public string DisplayText => string.Format("{0:dd.MM.yyyy HH:mm} · {1}\n{2}", CreatedAt, Author, Text);
}

public static class ClashActivityStorage
{
    internal const string SharedFileName = "evdefen-version-data.xml";

    /// <summary>
    /// Places the data file in a 000_Исправления subfolder next to the report. ResolveExistingPath
    /// falls back from that subfolder to the report's own folder when the file is absent there.
    /// </summary>
    public static string GetDataFilePath(string reportPath)
    {
        return Path.Combine(Path.GetDirectoryName(reportPath), "000_Исправления", SharedFileName);
    }

    /// <summary>
    /// Never throws: any failure while resolving, migrating or parsing is logged and becomes an
    /// empty list, so callers cannot tell a corrupt file from an absent one.
    /// </summary>
    public static List<ClashActivity> Load(string path)
    {
        try
        {
            return LoadCore(path);
        }
        catch (Exception ex)
        {
            EvdefenLogger.Error("Файл истории повреждён или недоступен: " + path, ex);
            return new List<ClashActivity>();
        }
    }

    /// <summary>
    /// Reads only the given file, after fallback resolution, without touching or creating the
    /// shared file.
    /// </summary>
    internal static List<ClashActivity> LoadReportOnly(string path)
    {
        try
        {
            path = ResolveExistingPath(path);
            return File.Exists(path) ? ParseDocument(XDocument.Load(path)) : new List<ClashActivity>();
        }
        catch (Exception ex)
        {
            EvdefenLogger.Error("Не удалось прочитать локальную историю отчёта: " + path, ex);
            return new List<ClashActivity>();
        }
    }

    private static List<ClashActivity> LoadCore(string path)
    {
        path = ResolveExistingPath(path);
        var sharedPath = ClashIdentity.GetSharedActivityPath(path);
        // Must run before the existence checks, because it may create the shared file that the
        // next lines prefer.
        EnsureSharedActivities(path, sharedPath);
        if (!File.Exists(sharedPath) && !File.Exists(path)) return new List<ClashActivity>();
        // The shared file wins whenever it exists; the local file is read only when there is no
        // shared one.
        var xmlPath = File.Exists(sharedPath) ? sharedPath : path;
        return ParseDocument(XDocument.Load(xmlPath));
    }

    /// <summary>
    /// A document without a root yields an empty list. Entries come back oldest first, so undated
    /// ones, which hold DateTime.MinValue, sort to the front.
    /// </summary>
    private static List<ClashActivity> ParseDocument(XDocument document)
    {
        return document.Root?.Elements("Activity").Select(element => new ClashActivity
        {
            ClashKey = ClashIdentity.NormalizeSavedKey((string)element.Attribute("ClashKey")),
            Type = ParseType((string)element.Attribute("Type")),
            CreatedAt = ParseDate((string)element.Attribute("CreatedAt")),
            Author = (string)element.Attribute("Author") ?? "",
            Text = element.Value
        }).OrderBy(activity => activity.CreatedAt).ToList() ?? new List<ClashActivity>();
    }

    /// <summary>
    /// Example: for a missing .../Report/000_Исправления/x.xml this returns .../Report/x.xml if
    /// that exists; otherwise the original, nonexistent path comes back unchanged.
    /// </summary>
    private static string ResolveExistingPath(string path)
    {
        if (File.Exists(path)) return path;
        var folder = Path.GetDirectoryName(path);
        if (String.Equals(Path.GetFileName(folder), "000_Исправления", StringComparison.OrdinalIgnoreCase))
        {
            var rootPath = Path.Combine(Path.GetDirectoryName(folder), Path.GetFileName(path));
            if (File.Exists(rootPath)) return rootPath;
        }
        return path;
    }

    public static void Save(string path, IEnumerable<ClashActivity> activities)
    {
        SaveDocument(path, CreateDocument(activities));
    }

    /// <summary>
    /// Writes format version 1 with entries sorted by time. CreatedAt uses the round-trip "o"
    /// format so ParseDate can read it back, and a null sequence gives an empty root.
    /// </summary>
    internal static XDocument CreateDocument(IEnumerable<ClashActivity> activities)
    {
        var root = new XElement("EvdefenClashData", new XAttribute("Version", "1"));
        foreach (var activity in (activities ?? Enumerable.Empty<ClashActivity>())
                 .OrderBy(item => item.CreatedAt))
            root.Add(new XElement("Activity",
                new XAttribute("ClashKey", ClashIdentity.NormalizeSavedKey(activity.ClashKey)),
                new XAttribute("Type", activity.Type),
                new XAttribute("CreatedAt", activity.CreatedAt.ToString("o")),
                new XAttribute("Author", activity.Author ?? ""), activity.Text ?? ""));
        return new XDocument(new XDeclaration("1.0", "utf-8", "yes"), root);
    }

    internal static void SaveDocument(string path, XDocument document)
    {
        // A null document is ignored rather than written.
        if (document == null) return;
        SafeXmlFile.Save(document, path);
    }

    internal static void MergeAndSaveDocument(string path, XDocument snapshot)
    {
        // Merges into the given file first, then into the shared file unless both paths name the
        // same file, compared case-insensitively.
        if (snapshot?.Root == null) return;
        MergeIntoFile(path, snapshot);
        var shared = ClashIdentity.GetSharedActivityPath(path);
        if (!String.Equals(path, shared, StringComparison.OrdinalIgnoreCase)) MergeIntoFile(shared, snapshot);
    }

    private static void MergeIntoFile(string path, XDocument snapshot)
    {
        SafeXmlFile.ExecuteWithLock(path, () =>
        {
            var actualPath = ResolveExistingPath(path);
            var merged = new List<XElement>();
            if (File.Exists(actualPath))
            {
                var current = XDocument.Load(actualPath).Root;
                if (current != null) merged.AddRange(current.Elements("Activity").Select(element => new XElement(element)));
            }
            // Existing entries are added before the snapshot, so for a duplicate identity
            // group.Last() keeps the snapshot's element; the result is reordered by CreatedAt.
            merged.AddRange(snapshot.Root.Elements("Activity").Select(NormalizeActivity));
            var unique = merged.Select(NormalizeActivity).GroupBy(ActivityIdentity, StringComparer.Ordinal).Select(group => group.Last())
                .OrderBy(element => ParseDate((string)element.Attribute("CreatedAt"))).ToList();
            var document = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), new XElement("EvdefenClashData",
                new XAttribute("Version", "1"), unique));
            // The read may come from the fallback path, but the result is written to the requested
            // path.
            SafeXmlFile.Save(document, path);
        });
    }

    private static string ActivityIdentity(XElement element)
    {
        // U+001F separates the fields so values cannot run together: keys "a"+"bc" and "ab"+"c"
        // stay distinct. CreatedAt is compared as a raw string, so one moment written in two
        // formats counts as two entries.
        return String.Join("\u001F",
            ClashIdentity.NormalizeSavedKey((string)element.Attribute("ClashKey")),
            (string)element.Attribute("Type") ?? "",
            (string)element.Attribute("CreatedAt") ?? "",
            (string)element.Attribute("Author") ?? "",
            element.Value ?? "");
    }

    private static XElement NormalizeActivity(XElement element)
    {
        // Works on a deep copy so elements of the source document are not modified.
        var copy = new XElement(element);
        copy.SetAttributeValue("ClashKey", ClashIdentity.NormalizeSavedKey((string)copy.Attribute("ClashKey")));
        return copy;
    }

    private static void EnsureSharedActivities(string localPath, string sharedPath)
    {
        var folder = Path.GetDirectoryName(localPath);
        // Runs only when the report folder exists and the shared file does not yet exist.
        if (String.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
        if (File.Exists(sharedPath)) return;

        var merged = new List<XElement>();
        // Oldest files are read first. A file that fails to load throws out of here, and Load
        // catches it.
        var localReports = Directory.EnumerateFiles(folder, "*.evdefen-data.xml")
            .OrderBy(File.GetLastWriteTimeUtc);
        foreach (var path in localReports)
        {
            var document = XDocument.Load(path);
            merged.AddRange(document.Root?.Elements("Activity").Select(NormalizeActivity) ??
                            Enumerable.Empty<XElement>());
        }

        var unique = merged.GroupBy(ActivityIdentity, StringComparer.Ordinal).Select(group => group.Last())
            .OrderBy(element => ParseDate((string)element.Attribute("CreatedAt"))).ToList();
        // Writes nothing when no entries were found, so the shared file stays absent and the local
        // file is read instead.
        if (unique.Count == 0) return;
        SafeXmlFile.Save(new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
            new XElement("EvdefenClashData", new XAttribute("Version", "2"), unique)), sharedPath);
    }

    private static ClashActivityType ParseType(string value)
    {
        ClashActivityType result;
        // Case-insensitive; an absent or unknown type falls back to Comment.
        return Enum.TryParse(value, true, out result) ? result : ClashActivityType.Comment;
    }

    private static DateTime ParseDate(string value)
    {
        DateTime result;
        // Missing or unparsable dates become DateTime.MinValue instead of failing the whole load.
        return DateTime.TryParse(value, out result) ? result : DateTime.MinValue;
    }
}
