/*
 * Holds the tag manager's user settings and stores them as JSON in settings.json under the user's
 * local application data folder. Load returns defaults when the file is missing or cannot be read.
 * It also replaces null collections and a null Common, so callers need no null checks. Save writes
 * the whole object except CategoryTagTypeIds, which is marked ScriptIgnore and never written.
 * TagHostProfile holds per-category rules with parameter conditions and tag type rules, and Clone
 * copies a profile through a JSON round trip.
 */
namespace Evdefen.Commands.TagManager
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Web.Script.Serialization;

    internal sealed class TagManagerSettings
    {
        public bool HasLeader { get; set; }
        public double OffsetMm { get; set; }
        public bool IncludeLinked { get; set; }
        public bool IncludeNested { get; set; }
        public bool AvoidOverlaps { get; set; } = true;
        public List<int> CategoryIds { get; set; } = new();
        /// <summary>
        /// This is not serialized, so after Load it is always an empty dictionary, and values set
        /// at runtime are lost between sessions.
        /// </summary>
        [ScriptIgnore] public Dictionary<int, int> CategoryTagTypeIds { get; set; } = new();
        public List<TagHostProfile> Profiles { get; set; } = new();
        public TagCommonSettings Common { get; set; } = new();

        public static TagManagerSettings Load()
        {
            try
            {
                var path = GetPath();
                if (File.Exists(path))
                {
                    // A file holding JSON null gives a fresh default object. Malformed JSON throws
                    // and falls through to the defaults returned at the end.
                    var settings = new JavaScriptSerializer().Deserialize<TagManagerSettings>(File.ReadAllText(path)) ?? new TagManagerSettings();
                    // Explicit nulls in the JSON override the property initializers, so each
                    // collection and Common is restored here.
                    settings.CategoryIds = settings.CategoryIds ?? new List<int>();
                    settings.CategoryTagTypeIds = settings.CategoryTagTypeIds ?? new Dictionary<int, int>();
                    settings.Profiles = settings.Profiles ?? new List<TagHostProfile>();
                    settings.Common = settings.Common ?? new TagCommonSettings();
                    return settings;
                }
            }
            catch
            {
            }

            return new TagManagerSettings();
        }

        public void Save()
        {
            try
            {
                var path = GetPath();
                // Creates the Evdefen\TagManager folder under local app data on first save;
                // failures to write are silently ignored.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(this));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The folder belongs to the current Windows user, so each account keeps its own settings.
        /// </summary>
        private static string GetPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evdefen", "TagManager", "settings.json");
        }
    }

    internal sealed class TagHostProfile
    {
        /// <summary>
        /// Each new profile gets a 32-hex-digit id without dashes ("N" format). Deserialization
        /// replaces it with the stored id when one is present.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Новая настройка";
        public bool Enabled { get; set; } = true;
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public bool TagLinkedElements { get; set; }
        public bool ExcludeNotOnViewLevel { get; set; }
        public bool TagNestedComponents { get; set; }
        public double MinOffsetMm { get; set; } = 100;
        public double MaxOffsetMm { get; set; } = 300;
        public List<TagParameterCondition> Conditions { get; set; } = new();
        public List<TagTypeRule> TagTypes { get; set; } = new();
        public List<string> AllowedPositions { get; set; } = new() { "Top", "Right", "Bottom", "Left" };
        public bool UseLeaders { get; set; } = true;
        public double MaxLeaderAngle { get; set; } = 45;
        public double MinLeaderAngle { get; set; }
        public bool GroupNearbyHosts { get; set; }
        public double GroupingDistanceMm { get; set; } = 2000;

        /// <summary>
        /// The serialize and deserialize round trip copies the lists, conditions and rules rather
        /// than sharing them. The copy then gets its own Id and a suffixed name so it can sit
        /// beside the original.
        /// </summary>
        public TagHostProfile Clone()
        {
            var json = new JavaScriptSerializer().Serialize(this);
            var copy = new JavaScriptSerializer().Deserialize<TagHostProfile>(json);
            copy.Id = Guid.NewGuid().ToString("N");
            copy.Name += " — копия";
            return copy;
        }
    }

    internal sealed class TagParameterCondition
    {
        public string Scope { get; set; } = "Экземпляр";
        public string ParameterName { get; set; }
        public string Operator { get; set; } = "Равно";
        public string Value { get; set; }
    }

    internal sealed class TagTypeRule
    {
        /// <summary>
        /// -1 is the unset value, the same one TagTypeChoice.IntId gives for a missing id.
        /// </summary>
        public int TagTypeId { get; set; } = -1;
        public string TagTypeName { get; set; }
        public string TargetMode { get; set; } = "Отдельные элементы";
    }

    internal sealed class TagCommonSettings
    {
        public bool CleanBadTags { get; set; }
        public bool SkipEmptyTags { get; set; } = true;
        public bool SkipExcessiveOverlap { get; set; }
        public int MaximumOverlapCount { get; set; } = 3;
        public bool DeleteExistingTags { get; set; } = true;
        public bool KeepDifferentTagTypes { get; set; }
        public string GroupStyle { get; set; } = "Несколько выносок";
        public int OptionCount { get; set; } = 20;
        public bool IncludeLinkedUnderlays { get; set; }
        public List<int> UnderlayCategoryIds { get; set; } = new();
    }
}
