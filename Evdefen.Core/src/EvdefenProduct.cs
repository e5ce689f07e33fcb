/*
 * Holds process-wide product settings in static state that the host add-in fills through
 * Configure, and that other code reads back through the properties and internal helpers. Until
 * Configure runs, every value has a default: the executing assembly, an empty tool map, no ignored
 * ids, no work tools and zero completed lessons. Configure copies the tool names and ignored ids
 * into new case-insensitive collections, so later changes to the caller's collections do not reach
 * them. The callback wrappers catch any exception from the supplied delegates and return the same
 * defaults, so such an exception never reaches their callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Evdefen
{
    /// <summary>
    /// Идентификатор Revit-продукта: имя, основная сборка, папка уроков, канал обновлений и параметры оболочки.
    /// </summary>
    public static class EvdefenProduct
    {
        public const string RevitYear = "2024";

        private static Assembly _mainAssembly;
        private static IReadOnlyDictionary<string, string> _toolNames = new Dictionary<string, string>();
        private static ISet<string> _ignoredUsageIds = new HashSet<string>();
        private static Func<string, bool> _isWorkTool = id => false;
        private static Func<int> _completedLessons = () => 0;

        public static string Name { get; private set; } = "Evdefen";
        public static string LessonsFolder { get; private set; }
        public static ProductUpdateChannel Updates { get; private set; }
        public static ProductShellOptions Shell { get; private set; } = new ProductShellOptions();

        /// <summary>
        /// Falls back to the assembly containing this class until Configure supplies one; Directory
        /// and MainAssemblyFileName are derived from its Location.
        /// </summary>
        public static Assembly MainAssembly => _mainAssembly ?? Assembly.GetExecutingAssembly();
        public static string MainAssemblyFileName => Path.GetFileName(MainAssembly.Location);
        public static string Directory => Path.GetDirectoryName(MainAssembly.Location);
        public static Version Version => MainAssembly.GetName().Version ?? new Version(0, 0, 0, 0);
        internal static IReadOnlyDictionary<string, string> ToolNames => _toolNames;

        public static void ConfigureShell(ProductShellOptions options)
        {
            // Passing null resets Shell to a fresh default instance instead of leaving it null.
            Shell = options ?? new ProductShellOptions();
        }

        internal static bool IsIgnoredUsage(string id) =>
            _ignoredUsageIds.Contains(id);

        internal static bool IsWorkTool(string id)
        {
            try { return _isWorkTool(id); }
            catch { return false; }
        }

        internal static int CompletedLessons()
        {
            try { return _completedLessons(); }
            catch { return 0; }
        }

        public static void Configure(
            Assembly mainAssembly,
            IDictionary<string, string> toolNames,
            IEnumerable<string> ignoredUsageIds,
            Func<string, bool> isWorkTool,
            Func<int> completedLessons,
            string name,
            string lessonsFolder,
            ProductUpdateChannel updates)
        {
            Name = string.IsNullOrWhiteSpace(name) ? "Evdefen" : name;
            // Blank or whitespace folder names become null, so readers only need to test for null.
            LessonsFolder = string.IsNullOrWhiteSpace(lessonsFolder) ? null : lessonsFolder;
            Updates = updates;
            // Checked after Name, LessonsFolder and Updates are assigned, so a null assembly
            // throws with those three already changed and the remaining fields left as they were.
            _mainAssembly = mainAssembly ?? throw new ArgumentNullException(nameof(mainAssembly));
            // Lookups ignore case, so "Wall" and "wall" hit the same entry; source keys that
            // differ only in case make this constructor throw.
            _toolNames = new Dictionary<string, string>(
                toolNames ?? new Dictionary<string, string>(),
                StringComparer.OrdinalIgnoreCase);
            // Ids that differ only in case collapse into one entry here without an error.
            _ignoredUsageIds = new HashSet<string>(
                ignoredUsageIds ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
            _isWorkTool = isWorkTool ?? (_ => false);
            _completedLessons = completedLessons ?? (() => 0);
        }
    }
}
