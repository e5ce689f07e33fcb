// Stand-in for the host's API, written from the add-in's calls.
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public class PulldownButtonData
    {
        // Images are kept as object so the class loads where WPF does not exist.
        private object _image;
        private object _largeImage;

        public PulldownButtonData(string name, string text)
        {
            Name = name;
            Text = text;
        }

        internal string Name { get; }

        internal string Text { get; }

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

        internal virtual RecordedItem ToRecord()
        {
            return new RecordedItem { Kind = "PulldownButton", Name = Name, Text = Text };
        }
    }
}
