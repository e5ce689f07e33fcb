// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.UI
{
    public class SplitButton
    {
        private readonly RibbonRecord _ribbon;

        internal SplitButton(RibbonRecord ribbon, RecordedItem record)
        {
            _ribbon = ribbon;
            Record = record;
        }

        internal RecordedItem Record { get; }

        public bool IsSynchronizedWithCurrentItem { get; set; } = true;

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            return new PushButton(_ribbon.AddChild(Record, buttonData.ToRecord()));
        }
    }
}
