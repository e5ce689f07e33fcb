// Stand-in for the host's API, written from the add-in's calls.
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public class PushButtonData
    {
        // Images are kept as object so the class loads where WPF does not exist.
        private object _image;
        private object _largeImage;

        /// <summary>
        /// Revit exposes the name, text, assembly name and class name publicly; this stub keeps
        /// them internal.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        internal string Name { get; }

        internal string Text { get; }

        internal string AssemblyName { get; }

        internal string ClassName { get; }

        public string AvailabilityClassName { get; set; }

        public ImageSource Image
        {
            get { return (ImageSource)_image; }
            set { _image = value; }
        }

        public ImageSource LargeImage
        {
            get { return (ImageSource)_largeImage; }
            set { _largeImage = value; }
        }

        internal RecordedItem ToRecord()
        {
            return new RecordedItem
            {
                Kind = "PushButton",
                Name = Name,
                Text = Text,
                AssemblyName = AssemblyName,
                ClassName = ClassName,
                AvailabilityClassName = AvailabilityClassName
            };
        }
    }
}
