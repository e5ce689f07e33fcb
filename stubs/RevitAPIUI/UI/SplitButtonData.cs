// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.UI
{
    public class SplitButtonData : PulldownButtonData
    {
        public SplitButtonData(string name, string text) : base(name, text)
        {
        }

        internal override RecordedItem ToRecord()
        {
            return new RecordedItem { Kind = "SplitButton", Name = Name, Text = Text };
        }
    }
}
