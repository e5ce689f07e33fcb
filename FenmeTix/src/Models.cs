/*
 * Holds the fixed names, identifiers and file lists that describe the add-in package, plus the
 * choice between a machine-wide and a per-user install. The installer reads these values to build
 * folder paths, find and write the manifest, and decide which files to delete.
 */
namespace FenmeTix
{
    static class Product
    {
        public const string Name = "CalneRex";
        public const string AddInId = "A3F1C7D2-5B84-4E6A-9C1F-2D7E8B4A6F10";
        public const string YandexFolder = "https://disk.yandex.ru/d/SHARE_ID";
        public const string GoogleFolderId = "";
        public const string ConflictingManifest = "Evdefen.addin";
        public const string ConflictingName = "Evdefen";
        public const string MainDll = "CalneRex.dll";
        public const string Folder = "CalneRex";
        public const string Manifest = "CalneRex.addin";
        public const string FullClassName = "CalneRex.App";
        public const string PackagePrefix = "CalneRex-";
        public const string FallbackResource = "FenmeTix.Fallback.zip";
        public static readonly string[] DataFolders = { "CalneRex" };
        /// <summary>
        /// Only the files named here are deleted when the plugin is removed, so any other extracted
        /// file stays in the add-in folder.
        /// </summary>
        public static readonly string[] Payload = { "CalneRex.dll", "CalneRex.pdb", "Evdefen.Core.dll", "Evdefen.Core.pdb", "Evdefen.Tools.dll", "Evdefen.Tools.pdb", "Evdefen.TagManager.Core.dll", "Evdefen.TagManager.Core.pdb", "HtmlAgilityPack.dll", "HtmlAgilityPack.pdb", "HtmlAgilityPack.xml", "zxing.dll", "zxing.pdb", "zxing.xml", "Отверстия.zip" };
        /// <summary>
        /// Order matters: the first year is the fallback install target and the base of the folder
        /// label, and top-level archive folders named after these years are treated as
        /// year-specific content.
        /// </summary>
        public static readonly string[] RevitYears = { "2021", "2022", "2023", "2024" };
    }
    /// <summary>
    /// AllUsers maps to the common application data folder and CurrentUser to the roaming per-user
    /// one.
    /// </summary>
    enum InstallScope { AllUsers, CurrentUser }
}
