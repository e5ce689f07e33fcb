// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.UI
{
    public class SplitButton : PulldownButton
    {
        internal SplitButton(RibbonRecord ribbon, RecordedItem record) : base(ribbon, record)
        {
        }

        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }
}
