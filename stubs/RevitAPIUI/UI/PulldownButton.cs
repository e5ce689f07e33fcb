// Stand-in for the host's API, written from the add-in's calls.
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public class PulldownButton
    {
        private readonly RibbonRecord _ribbon;
        private object _image;
        private object _largeImage;

        internal PulldownButton(RibbonRecord ribbon, RecordedItem record)
        {
            _ribbon = ribbon;
            Record = record;
        }

        internal RecordedItem Record { get; }

        public string ToolTip
        {
            get { return Record.ToolTip; }
            set { Record.ToolTip = value; }
        }

        /// <summary>
        /// Stored only on this object; Revit draws it on the ribbon, this stub never does.
        /// </summary>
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

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            return new PushButton(_ribbon.AddChild(Record, buttonData.ToRecord()));
        }
    }
}
