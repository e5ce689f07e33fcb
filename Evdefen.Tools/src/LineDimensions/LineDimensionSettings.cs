using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Evdefen.Commands.LineDimensions
{
    /// <summary>
    /// Settings of «Размеры по линии», kept in %LOCALAPPDATA%\Evdefen\LineDimensions\settings.json.
    /// FamilyCategories is keyed by BuiltInCategory numbers; empty means doors and windows.
    /// </summary>
    [DataContract]
    internal sealed class LineDimensionSettings
    {
        [DataMember] public bool IncludeWalls { get; set; } = true;
        [DataMember] public bool IncludeGrids { get; set; } = true;
        [DataMember] public bool IncludeOpenings { get; set; } = true;
        [DataMember] public bool SeparateDimensions { get; set; }
        [DataMember] public WallDimensionMode WallMode { get; set; }
        [DataMember] public bool IgnoreThinWalls { get; set; }
        [DataMember] public double IgnoreWallsUpToMillimeters { get; set; } = 50;
        [DataMember] public double SkipWallsUpToMillimeters { get; set; }
        [DataMember] public double OpeningProximityMillimeters { get; set; } = 500;
        [DataMember] public OpeningSideMode FamilySideMode { get; set; } = OpeningSideMode.BothSides;
        [DataMember] public Dictionary<int, FamilyDimensionMode> FamilyCategories { get; set; } = new Dictionary<int, FamilyDimensionMode>();
        [DataMember] public List<string> SkipFamilyWords { get; set; } = new List<string>();

        /// <summary>
        /// A missing or unreadable file gives the defaults; collections are never null.
        /// </summary>
        public static LineDimensionSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    using (FileStream stream = File.OpenRead(FilePath))
                    {
                        var settings = (LineDimensionSettings)new DataContractJsonSerializer(typeof(LineDimensionSettings)).ReadObject(stream);
                        settings.FamilyCategories = settings.FamilyCategories ?? new Dictionary<int, FamilyDimensionMode>();
                        settings.SkipFamilyWords = settings.SkipFamilyWords ?? new List<string>();
                        return settings;
                    }
            }
            catch
            {
            }
            return new LineDimensionSettings();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (FileStream stream = File.Create(FilePath))
                new DataContractJsonSerializer(typeof(LineDimensionSettings)).WriteObject(stream, this);
        }

        private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evdefen", "LineDimensions", "settings.json");
    }
}
