/*
 * Plain option holders that EvdefenProduct keeps: shell callbacks, changelog and logo settings,
 * and the update channel locations with a package name prefix.
 */
using System;
using System.Windows;

namespace Evdefen
{
    public sealed class ProductShellOptions
    {
        public Func<bool> GetTesterMode { get; set; }
        public Action<bool> SetTesterMode { get; set; }
        /// <summary>
        /// Defaults to an empty array, so readers can enumerate it without a null check.
        /// </summary>
        public string[][] ChangeLog { get; set; } = new string[0][];
        public string Logo { get; set; }
        public string AnimatedLogo { get; set; }
        public string LogoDark { get; set; }
        public string AnimatedLogoDark { get; set; }
        public string ExtraActionText { get; set; }
        public Func<string> ExtraActionStatus { get; set; }
        // Kept as object, so the options (and EvdefenProduct, which holds them) load where WPF
        // does not exist, as in the tests under Mono.
        private object _extraAction;
        /// <summary>
        /// The getter casts the stored object back; an unset field gives a null delegate.
        /// </summary>
        public Action<Window> ExtraAction { get => (Action<Window>)_extraAction; set => _extraAction = value; }
    }

    public sealed class ProductUpdateChannel
    {
        public string YandexFolderUrl { get; set; }
        public string GoogleFolderId { get; set; }
        public string GoogleFolderUrl
        {
            get
            {
                // A null or empty id gives null instead of a Google Drive link with no folder in
                // it.
                if (string.IsNullOrEmpty(GoogleFolderId)) return null;
                return "https://drive.google.com/drive/folders/" + GoogleFolderId + "?usp=sharing";
            }
        }
        /// <summary>
        /// Defaults to "Evdefen-" unless the host sets another prefix.
        /// </summary>
        public string PackagePrefix { get; set; } = "Evdefen-";
    }
}
