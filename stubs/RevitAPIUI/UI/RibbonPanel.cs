// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    /// <summary>A panel on a tab; the items added are recorded (RibbonRecord) and mirrored in AdWindows.</summary>
    public class RibbonPanel
    {
        private readonly RibbonRecord _ribbon;

        internal RibbonPanel(RibbonRecord ribbon, RecordedPanel record)
        {
            _ribbon = ribbon;
            Record = record;
        }

        internal RecordedPanel Record { get; }

        public PushButton AddItem(PushButtonData itemData)
        {
            return new PushButton(_ribbon.AddItem(Record, itemData.ToRecord()));
        }

        public PulldownButton AddItem(PulldownButtonData itemData)
        {
            return new PulldownButton(_ribbon, _ribbon.AddItem(Record, itemData.ToRecord()));
        }

        public SplitButton AddItem(SplitButtonData itemData)
        {
            return new SplitButton(_ribbon, _ribbon.AddItem(Record, itemData.ToRecord()));
        }

        /// <summary>
        /// Revit takes any RibbonItemData here and returns RibbonItem objects; this stub takes only
        /// push buttons, records them under one Stacked item, and returns PushButton objects.
        /// </summary>
        public IList<PushButton> AddStackedItems(PushButtonData item1, PushButtonData item2)
        {
            return AddStacked(item1, item2);
        }

        public IList<PushButton> AddStackedItems(PushButtonData item1, PushButtonData item2, PushButtonData item3)
        {
            return AddStacked(item1, item2, item3);
        }

        private IList<PushButton> AddStacked(params PushButtonData[] items)
        {
            var group = _ribbon.AddItem(Record, new RecordedItem { Kind = "Stacked" });
            var buttons = new List<PushButton>();
            foreach (var item in items) buttons.Add(new PushButton(_ribbon.AddChild(group, item.ToRecord())));
            return buttons;
        }
    }
}
