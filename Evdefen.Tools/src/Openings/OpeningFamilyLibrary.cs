/*
 * Keeps four cube families and four opening families present and up to date in a project by
 * loading them from Отверстия.zip, which sits next to the plugin DLL. The Ensure methods find
 * required families that are absent by name and load only those. GetOutdated reads each loaded
 * family's version from its types and reports those below RequiredVersion, and OfferUpdate asks
 * the user before reloading them with replacement. Both paths go through LoadFromArchive, which
 * unpacks the archive's .rfa files into a fresh temp folder, loads them in one named transaction
 * and then deletes the folder. Null and family documents get empty results throughout.
 */
using Autodesk.Revit.DB;
using Evdefen.Commands.Collisions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace Evdefen.Commands.Openings;

/// <summary>
/// Загружает из поставки Evdefen-Tools недостающие семейства кубиков и отверстий
/// перед расчётом. Пользователь не выбирает файлы: плагин знает, какие семейства
/// являются обязательными для работы команд.
/// </summary>
internal static class OpeningFamilyLibrary
{
    /// <summary>
    /// Looked up in the directory of the executing assembly, not inside the assembly's resources.
    /// </summary>
    private const string ArchiveName = "Отверстия.zip";
    /// <summary>
    /// Compared numerically by CompareVersions, so "2", "2.0" and "2,0" all count as this version.
    /// </summary>
    internal const string RequiredVersion = "2.0";

    /// <summary>
    /// Each name must equal both the Family name in the project and the .rfa file name in the
    /// archive without its extension, ignoring case.
    /// </summary>
    internal static readonly string[] CubeFamilyNames =
    {
        "Кубик_Перекрытие_Круг",
        "Кубик_Перекрытие_Прямоугольный",
        "Кубик_Стена_Круг",
        "Кубик_Стена_Прямоугольный"
    };

    internal static readonly string[] OpeningFamilyNames =
    {
        "Отверстие_Перекрытие_Круг",
        "Отверстие_Перекрытие_Прямоугольный",
        "Отверстие_Стена_Круг",
        "Отверстие_Стена_Прямоугольный"
    };

    /// <summary>
    /// The shared parameter found by this GUID is read first. The name list below is only a
    /// fallback for types where that lookup finds nothing usable.
    /// </summary>
    private static readonly Guid FamilyVersionGuid = new("85cd0032-c9ee-4cd3-8ffa-b2f1a05328e3");
    private static readonly string[] VersionParameterNames = { "ADSK_Версия семейства" };

    public static IList<string> EnsureCubeFamilies(Document document) =>
        EnsureFamilies(document, CubeFamilyNames);

    public static IList<string> EnsureOpeningFamilies(Document document) =>
        EnsureFamilies(document, OpeningFamilyNames);

    /// <summary>
    /// Both sets go through one EnsureFamilies call, so every missing family is loaded in a single
    /// transaction.
    /// </summary>
    public static IList<string> EnsureAllFamilies(Document document) =>
        EnsureFamilies(document, CubeFamilyNames.Concat(OpeningFamilyNames));

    public static IList<string> GetMissingCubeFamilies(Document document) =>
        GetMissingFamilies(document, CubeFamilyNames);

    public static IList<string> GetMissingOpeningFamilies(Document document) =>
        GetMissingFamilies(document, OpeningFamilyNames);

    /// <summary>Обязательные семейства, загруженные в версии ниже 2.0.</summary>
    public static IList<FamilyVersionIssue> GetOutdatedCubeFamilies(Document document) =>
        GetOutdatedFamilies(document, CubeFamilyNames);

    public static IList<FamilyVersionIssue> GetOutdatedOpeningFamilies(Document document) =>
        GetOutdatedFamilies(document, OpeningFamilyNames);

    /// <summary>
    /// Only families already loaded are checked, so a missing required family never appears here.
    /// Use GetMissing for those.
    /// </summary>
    private static IList<FamilyVersionIssue> GetOutdatedFamilies(Document document, IEnumerable<string> names)
    {
        var result = new List<FamilyVersionIssue>();
        if (document is null || document.IsFamilyDocument) return result;

        var wanted = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        foreach (Family family in new FilteredElementCollector(document).OfClass(typeof(Family))
                     .Cast<Family>().Where(x => wanted.Contains(x.Name)))
        {
            // The version comes from the first type with a non-blank value. A family with no
            // version on any type gets "", which sorts below every valid version and is reported
            // as "version not specified".
            var version = family.GetFamilySymbolIds()
                .Select(document.GetElement)
                .Select(VersionOf)
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
            // Example: "1.9" parses to [1,9] and "2.0" to [2,0]. At index 0, 1 < 2 gives -1, so
            // the family is reported as outdated.
            if (CompareVersions(version, RequiredVersion) < 0)
                result.Add(new FamilyVersionIssue { Family = family.Name, Version = version });
        }
        return result.OrderBy(x => x.Family).ToList();
    }

    /// <summary>
    /// Returns the trimmed first non-blank value among the GUID parameter and then the named
    /// parameters, or null. Non-string parameters are read through AsValueString, their formatted
    /// display text.
    /// </summary>
    internal static string VersionOf(Element symbol)
    {
        if (symbol is null) return null;
        var parameters = new List<Parameter> { symbol.get_Parameter(FamilyVersionGuid) };
        parameters.AddRange(VersionParameterNames.Select(symbol.LookupParameter));
        foreach (Parameter parameter in parameters.Where(x => x is not null && x.HasValue))
        {
            string value = parameter.StorageType == StorageType.String
                ? parameter.AsString()
                : parameter.AsValueString();
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return null;
    }

    /// <summary>
    /// An unparseable version ranks below any parseable one, and two unparseable versions are
    /// equal. The shorter array is padded with zeros: "2" vs "2.0" gives 0, and "2.1" vs "2.0.5"
    /// gives 1 at index 1.
    /// </summary>
    internal static int CompareVersions(string a, string b)
    {
        int[] left = ParseVersion(a), right = ParseVersion(b);
        if (left is null) return right is null ? 0 : -1;
        if (right is null) return 1;
        for (int i = 0; i < System.Math.Max(left.Length, right.Length); i++)
        {
            int x = i < left.Length ? left[i] : 0, y = i < right.Length ? right[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    /// <summary>
    /// Commas are read as dots. Any part that is not plain digits makes the whole result null,
    /// including signs, letters, empty parts as in "2." or "2..0", and numbers that overflow int.
    /// </summary>
    private static int[] ParseVersion(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string[] parts = value.Trim().Replace(',', '.').Split('.');
        var result = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out result[i]))
                return null;
        }
        return result;
    }

    internal sealed class FamilyVersionIssue
    {
        public string Family { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// This text is what the update dialog lists, one bullet per issue, through string.Join.
        /// </summary>
        public override string ToString() => Family + (string.IsNullOrWhiteSpace(Version) ? " — версия не указана"
            : " — версия " + Version);
    }

    /// <summary>Предложить обновить устаревшие семейства.</summary>
    public static void OfferUpdate(Document document, bool cubes)
    {
        // The user is shown the dialog only when something is outdated, and is asked once per
        // call.
        var outdated = cubes ? GetOutdatedCubeFamilies(document) : GetOutdatedOpeningFamilies(document);
        if (outdated.Count == 0) return;

        var dialog = new Autodesk.Revit.UI.TaskDialog(EvdefenProduct.Name + " — семейства " + (cubes ? "кубиков" : "отверстий"))
        {
            MainInstruction = "Семейства устарели: нужна версия " + RequiredVersion,
            MainContent = "• " + string.Join("\n• ", outdated) + "\n\n" +
                          "В старых семействах нет опорных плоскостей, по которым ставятся размеры и привязки. " +
                          "Обновить их из поставки " + EvdefenProduct.Name + " сейчас? " +
                          "Значения параметров экземпляров сохранятся; действие отменяется через Ctrl+Z.",
            CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Yes | Autodesk.Revit.UI.TaskDialogCommonButtons.No,
            DefaultButton = Autodesk.Revit.UI.TaskDialogResult.Yes,
            FooterText = "«Нет» — продолжить со старыми семействами."
        };
        // Any answer other than Yes, including closing the dialog, leaves the project unchanged.
        if (dialog.Show() != Autodesk.Revit.UI.TaskDialogResult.Yes) return;

        var failures = UpdateFamilies(document, outdated.Select(x => x.Family));

        // Re-checking after the load catches families that loaded without error but are still
        // below the required version, for example when the archive's own copy is old. These are
        // reported with the load warnings.
        var stillOutdated = (cubes ? GetOutdatedCubeFamilies(document) : GetOutdatedOpeningFamilies(document))
            .Select(x => "Не обновлено: " + x)
            .ToList();
        failures = failures.Concat(stillOutdated).ToList();
        Autodesk.Revit.UI.TaskDialog.Show(
            EvdefenProduct.Name + " — семейства",
            failures.Count == 0
                ? "Семейства обновлены до версии " + RequiredVersion + "."
                : "Не всё удалось обновить:\n\n" + string.Join("\n", failures.Distinct()));
    }

    /// <summary>Обновить загруженные семейства из архива поставки с отменяемой транзакцией.</summary>
    public static IList<string> UpdateFamilies(Document document, IEnumerable<string> names) =>
        LoadFromArchive(document, names.ToList(), replace: true,
            EvdefenProduct.Name + " — обновление семейств отверстий");

    /// <summary>
    /// Duplicate required names are collapsed ignoring case, and presence is judged only by
    /// Family.Name.
    /// </summary>
    private static IList<string> GetMissingFamilies(Document document, IEnumerable<string> requiredNames)
    {
        if (document is null || document.IsFamilyDocument)
            return new List<string>();

        var existing = new HashSet<string>(
            new FilteredElementCollector(document)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .Select(x => x.Name),
            StringComparer.OrdinalIgnoreCase);

        return requiredNames.Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(x => !existing.Contains(x))
            .ToList();
    }

    /// <summary>
    /// When nothing is missing, it returns before the archive is touched, so a routine call costs
    /// only one element collection.
    /// </summary>
    private static IList<string> EnsureFamilies(Document document, IEnumerable<string> requiredNames)
    {
        var warnings = new List<string>();
        if (document is null || document.IsFamilyDocument)
            return warnings;

        var missing = GetMissingFamilies(document, requiredNames).ToList();
        if (missing.Count == 0) return warnings;

        return LoadFromArchive(document, missing, replace: false,
            EvdefenProduct.Name + " — загрузка семейств отверстий");
    }

    /// <summary>
    /// Загрузить семейства из вложенного zip-архива (поставка компании) в отменяемой
    /// транзакции. replace: перезагрузить поверх уже имеющихся.
    /// </summary>
    private static IList<string> LoadFromArchive(Document document, IList<string> familyNames,
        bool replace, string transactionName)
    {
        // Problems are returned as warning texts instead of thrown. If extraction fails, the only
        // warning is that exception's message.
        var warnings = new List<string>();
        if (document is null || document.IsFamilyDocument || familyNames.Count == 0)
            return warnings;

        string extracted;
        try
        {
            extracted = ExtractArchive();
        }
        catch (Exception exception)
        {
            warnings.Add(exception.Message);
            EvdefenLogger.Info("Автозагрузка семейств отверстий пропущена: " + exception.Message);
            return warnings;
        }

        try
        {
            // A single transaction covers every family, so one undo reverts the whole batch. A
            // per-family failure is caught inside the loop so the rest still load.
            using var transaction = new Transaction(document, transactionName);
            transaction.Start();
            foreach (string familyName in familyNames)
            {
                // The extracted folder is flat, so this finds at most one file per name. A name
                // with no matching file gets an "absent from archive" warning.
                string file = Directory.EnumerateFiles(extracted, "*.rfa", SearchOption.AllDirectories)
                    .FirstOrDefault(x => string.Equals(
                        Path.GetFileNameWithoutExtension(x), familyName,
                        StringComparison.OrdinalIgnoreCase));
                if (file is null)
                {
                    warnings.Add($"В архиве отсутствует «{familyName}».");
                    continue;
                }

                try
                {
                    Family loaded;
                    // With replace, the options class tells Revit to overwrite a family that is
                    // already loaded. Without it, the plain overload is used for families known to
                    // be absent.
                    bool ok = replace
                        ? document.LoadFamily(file, new ReplaceFamilyOptions(), out loaded)
                        : document.LoadFamily(file, out loaded);
                    if (!ok || loaded is null)
                    {
                        warnings.Add($"Не удалось загрузить «{familyName}».");
                        continue;
                    }
                    EvdefenLogger.Info("Загружено семейство из Отверстия.zip: " + loaded.Name);
                }
                catch (Exception exception)
                {
                    warnings.Add($"«{familyName}»: " + exception.Message);
                    EvdefenLogger.Info("Семейство из Отверстия.zip пропущено: " + familyName + ". " + exception.Message);
                }
            }

            // If Revit does not commit, for example because a failure rolled it back, the loads
            // are lost and a warning is added alongside any per-family ones.
            var status = transaction.Commit();
            if (status != TransactionStatus.Committed)
                warnings.Add("Revit отменил загрузку семейств.");
        }
        finally
        {
            // The temp folder is removed whether loading succeeded or threw.
            TryDeleteDirectory(extracted);
        }

        return warnings;
    }

    /// <summary>Распаковать Отверстия.zip во временную папку. Вызывающий удаляет её.</summary>
    private static string ExtractArchive()
    {
        // A GUID in the folder name gives each call its own folder, so it never mixes with files
        // left by earlier calls.
        string folder = Path.Combine(Path.GetTempPath(), "Evdefen-Openings-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);

        using var archiveStream = OpenArchive()
            ?? throw new FileNotFoundException("Не найден архив семейств «Отверстия.zip».");
        try
        {
            using var archive = new ZipArchive(
                archiveStream, ZipArchiveMode.Read, leaveOpen: false,
                entryNameEncoding: System.Text.Encoding.GetEncoding(866));
            foreach (ZipArchiveEntry entry in archive.Entries
                         .Where(x => x.FullName.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase)))
            {
                // Folder paths inside the archive are dropped. Two entries with the same file name
                // in different folders end up as one file, and the later entry overwrites the
                // earlier through FileMode.Create.
                string name = Path.GetFileName(entry.FullName);
                if (string.IsNullOrWhiteSpace(name)) continue;
                string target = Path.Combine(folder, name);
                using var input = entry.Open();
                using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
                input.CopyTo(output);
            }
        }
        catch
        {
            TryDeleteDirectory(folder);
            throw;
        }
        return folder;
    }

    /// <summary>
    /// Открыть поставленный вместе с плагином архив Отверстия.zip рядом с DLL.
    /// Возвращает поток или null, если файла нет.
    /// </summary>
    private static Stream OpenArchive()
    {
        // The archive is expected in the folder the plugin DLL was loaded from.
        string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        string file = Path.Combine(directory, ArchiveName);
        if (!File.Exists(file)) return null;
        // FileShare.ReadWrite lets the archive open even while another process holds it open for
        // writing.
        return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    }

    private static void TryDeleteDirectory(string path)
    {
        // Cleanup errors are ignored. A leftover temp folder should not hide the result of the
        // load.
        try { if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch { }
    }

    /// <summary>
    /// Used only by UpdateFamilies.
    /// </summary>
    private sealed class ReplaceFamilyOptions : IFamilyLoadOptions
    {
        public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
        {
            // Значения параметров экземпляров — работа пользователя: сохраняем.
            overwriteParameterValues = false;
            // Returning true lets Revit replace the family even when it is already loaded and
            // placed in the project.
            return true;
        }

        public bool OnSharedFamilyFound(Family sharedFamily, bool familyInUse,
            out FamilySource source, out bool overwriteParameterValues)
        {
            // Shared nested families are taken from the file being loaded, so they are updated
            // along with their host family.
            source = FamilySource.Family;
            overwriteParameterValues = false;
            return true;
        }
    }
}
