/*
 * Holds the user's viewer preferences, keyboard shortcut strings and project source list, and
 * round-trips them through a settings.xml document with LINQ to XML. Load creates an instance with
 * defaults, then overwrites each value it can parse from the file, passing numbers through the
 * same clamping setters used at run time. Save writes every value back to FilePath, which Load
 * sets to the writable location even when the file was read from elsewhere. Bound views learn of
 * changes through PropertyChanged for the setter-backed properties and through SourcesChanged,
 * which fires only when NotifySourcesChanged is called.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Evdefen.Commands.Collisions;

namespace Evdefen.Commands.Collisions
{
    /// <summary>
    /// Сохраняемые настройки в settings.xml.
    /// </summary>
    public sealed class EvdefenSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// These initializers are the values kept when settings.xml is missing or unreadable, or
        /// lacks an attribute; they bypass the setters, so they are neither clamped nor announced.
        /// </summary>
        private bool _imageZoomEnabled = true;
        private double _imageZoomFactor = 2.0;
        private bool _cropByIntersection = true;
        private double _cropScaleFactor = 4.0;
        private int _ageAlertDays = 30;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler SourcesChanged;

        public bool ImageZoomEnabled
        {
            get => _imageZoomEnabled;
            set
            {
                if (_imageZoomEnabled == value) return;
                _imageZoomEnabled = value;
                OnPropertyChanged();
            }
        }

        public double ImageZoomFactor
        {
            get => _imageZoomFactor;
            set
            {
                // Out-of-range input is clamped to 1..4 rather than rejected, e.g. 7.5 is stored
                // as 4 and 0.5 as 1; a change smaller than 0.001 counts as equal and raises no
                // event.
                var normalized = Math.Max(1, Math.Min(4, value));
                if (Math.Abs(_imageZoomFactor - normalized) < 0.001) return;
                _imageZoomFactor = normalized;
                OnPropertyChanged();
            }
        }

        public bool CropByIntersection
        {
            get => _cropByIntersection;
            set
            {
                if (_cropByIntersection == value) return;
                _cropByIntersection = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Диапазон: 1..10.</summary>
        public double CropScaleFactor
        {
            get => _cropScaleFactor;
            set
            {
                // Same clamping pattern with a 1..10 range, so 12 is stored as 10.
                var normalized = Math.Max(1, Math.Min(10, value));
                if (Math.Abs(_cropScaleFactor - normalized) < 0.001) return;
                _cropScaleFactor = normalized;
                OnPropertyChanged();
            }
        }

        public int AgeAlertDays
        {
            get => _ageAlertDays;
            set
            {
                // Clamped to 2..365, so 0 or a negative number in the file loads as 2 and 1000
                // loads as 365.
                var normalized = Math.Max(2, Math.Min(365, value));
                if (_ageAlertDays == normalized) return;
                _ageAlertDays = normalized;
                // The static ClashItem.AgeAlertDays is written only here, after the equality
                // check, so it changes only when the clamped value differs from the current one;
                // setting the current value again, including the initial 30, leaves the static
                // untouched.
                ClashItem.AgeAlertDays = normalized;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Destination used by Save; assigned only inside Load, from the writable storage path.
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// Shortcut strings are plain text and are not validated here; Load replaces a missing or
        /// blank attribute with the same default shown on each property.
        /// </summary>
        public string PreviousGroupShortcut { get; set; } = "Left";
        public string NextGroupShortcut { get; set; } = "Right";
        public string ActiveStatusShortcut { get; set; } = "1";
        public string CheckedStatusShortcut { get; set; } = "2";
        public string ApprovedStatusShortcut { get; set; } = "3";
        public string FixedStatusShortcut { get; set; } = "4";
        public string IsolateShortcut { get; set; } = "I";
        public string CropShortcut { get; set; } = "C";
        public string CropGroupShortcut { get; set; } = "G";

        /// <summary>
        /// Filled by Load from Projects/Project elements in file order; edits to the collection or
        /// to its items do not raise SourcesChanged by themselves.
        /// </summary>
        public ObservableCollection<ProjectSourceSetting> ProjectSources { get; } = new ObservableCollection<ProjectSourceSetting>();

        /// <summary>
        /// Reads from whichever path ResolveForRead returns but records the writable path, so a
        /// later Save goes to the writable location. Any exception while parsing is logged and
        /// swallowed, and the instance is returned as far as it got: values applied before the
        /// failing step keep their file values, the rest keep defaults.
        /// </summary>
        public static EvdefenSettings Load()
        {
            var defaultPath = EvdefenStoragePaths.GetWritablePath("settings.xml");
            var existingPath = EvdefenStoragePaths.ResolveForRead("settings.xml");
            var settings = new EvdefenSettings { FilePath = defaultPath };
            if (!File.Exists(existingPath)) return settings;

            try
            {
                var root = XDocument.Load(existingPath).Root;
                if (root == null) return settings;
                bool zoom;
                // A failed TryParse leaves the default in place; bool.TryParse ignores case, so
                // the "true"/"false" text Save writes reads back.
                if (bool.TryParse((string)root.Attribute("ImageZoomEnabled"), out zoom)) settings.ImageZoomEnabled = zoom;
                double factor;
                // Numbers use the invariant culture on both read and write, so "2.5" parses the
                // same on a machine whose decimal separator is a comma.
                if (double.TryParse((string)root.Attribute("ImageZoomFactor"), NumberStyles.Float, CultureInfo.InvariantCulture, out factor))
                    settings.ImageZoomFactor = factor;
                bool byIntersection;
                if (bool.TryParse((string)root.Attribute("CropByIntersection"), out byIntersection)) settings.CropByIntersection = byIntersection;
                double scaleFactor;
                if (double.TryParse((string)root.Attribute("CropScaleFactor"), NumberStyles.Float, CultureInfo.InvariantCulture, out scaleFactor))
                    settings.CropScaleFactor = scaleFactor;
                int alertDays;
                if (int.TryParse((string)root.Attribute("AgeAlertDays"), NumberStyles.Integer, CultureInfo.InvariantCulture, out alertDays))
                    settings.AgeAlertDays = alertDays;
                settings.PreviousGroupShortcut = ReadShortcut(root, "PreviousGroupShortcut", "Left");
                settings.NextGroupShortcut = ReadShortcut(root, "NextGroupShortcut", "Right");
                settings.ActiveStatusShortcut = ReadShortcut(root, "ActiveStatusShortcut", "1");
                settings.CheckedStatusShortcut = ReadShortcut(root, "CheckedStatusShortcut", "2");
                settings.ApprovedStatusShortcut = ReadShortcut(root, "ApprovedStatusShortcut", "3");
                settings.FixedStatusShortcut = ReadShortcut(root, "FixedStatusShortcut", "4");
                settings.IsolateShortcut = ReadShortcut(root, "IsolateShortcut", "I");
                settings.CropShortcut = ReadShortcut(root, "CropShortcut", "C");
                settings.CropGroupShortcut = ReadShortcut(root, "CropGroupShortcut", "G");

                // A missing Projects element yields an empty sequence instead of a null reference;
                // each missing attribute becomes an empty string, except Name, which falls back to
                // "Проект".
                foreach (var projectNode in root.Element("Projects")?.Elements("Project") ?? Enumerable.Empty<XElement>())
                {
                    settings.ProjectSources.Add(new ProjectSourceSetting
                    {
                        Name = (string)projectNode.Attribute("Name") ?? "Проект",
                        RootPath = (string)projectNode.Attribute("RootPath") ?? "",
                        PublicArchiveUrl = (string)projectNode.Attribute("PublicArchiveUrl") ?? "",
                        LastSelectedVersion = (string)projectNode.Attribute("LastSelectedVersion") ?? "",
                        LastKnownVersion = (string)projectNode.Attribute("LastKnownVersion") ?? ""
                    });
                }
            }
            catch (Exception ex)
            {
                EvdefenLogger.Error("Не удалось прочитать настройки: " + existingPath, ex);
            }
            return settings;
        }

        /// <summary>
        /// Creates the target directory first, then rebuilds the whole document from current
        /// values, so elements or attributes in the old file that this class does not know are not
        /// carried over. Null shortcut or project fields are written as empty strings, and on the
        /// next Load blank shortcuts revert to their defaults.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var root = new XElement("EvdefenSettings",
                new XAttribute("ImageZoomEnabled", ImageZoomEnabled),
                new XAttribute("ImageZoomFactor", ImageZoomFactor.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("CropByIntersection", CropByIntersection),
                new XAttribute("CropScaleFactor", CropScaleFactor.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("AgeAlertDays", AgeAlertDays.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("PreviousGroupShortcut", PreviousGroupShortcut ?? ""),
                new XAttribute("NextGroupShortcut", NextGroupShortcut ?? ""),
                new XAttribute("ActiveStatusShortcut", ActiveStatusShortcut ?? ""),
                new XAttribute("CheckedStatusShortcut", CheckedStatusShortcut ?? ""),
                new XAttribute("ApprovedStatusShortcut", ApprovedStatusShortcut ?? ""),
                new XAttribute("FixedStatusShortcut", FixedStatusShortcut ?? ""),
                new XAttribute("IsolateShortcut", IsolateShortcut ?? ""),
                new XAttribute("CropShortcut", CropShortcut ?? ""),
                new XAttribute("CropGroupShortcut", CropGroupShortcut ?? ""));
            root.Add(new XElement("Projects", ProjectSources.Select(project => new XElement("Project",
                new XAttribute("Name", project.Name ?? ""),
                new XAttribute("RootPath", project.RootPath ?? ""),
                new XAttribute("PublicArchiveUrl", project.PublicArchiveUrl ?? ""),
                new XAttribute("LastSelectedVersion", project.LastSelectedVersion ?? ""),
                new XAttribute("LastKnownVersion", project.LastKnownVersion ?? "")))));
            // The write itself is delegated to SafeXmlFile.Save; nothing in this method catches
            // exceptions, so they reach the caller.
            SafeXmlFile.Save(new XDocument(root), FilePath);
        }

        /// <summary>
        /// This is the only place SourcesChanged is raised, so listeners refresh only when a caller
        /// invokes it after changing ProjectSources or its items.
        /// </summary>
        public void NotifySourcesChanged()
        {
            SourcesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Treats a missing attribute and a whitespace-only value alike, e.g. CropShortcut=" "
        /// loads as the fallback "C".
        /// </summary>
        private static string ReadShortcut(XElement root, string name, string fallback)
        {
            var value = (string)root.Attribute(name);
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each setter raises
        /// PropertyChanged for itself without passing a string.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Plain data for one project source entry, written and read as a Project element; it raises no
    /// change notifications.
    /// </summary>
    public sealed class ProjectSourceSetting
    {
        public string Name { get; set; }
        public string RootPath { get; set; }
        public string PublicArchiveUrl { get; set; }
        public string LastSelectedVersion { get; set; }
        public string LastKnownVersion { get; set; }

        /// <summary>
        /// Converting an item to text yields its Name, which may be null for instances not created
        /// by Load.
        /// </summary>
        public override string ToString() { return Name; }
    }
}
