// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A sorting/grouping level of a schedule and its header, footer and blank line switches.</summary>
    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder)
        {
            FieldId = fieldId;
            SortOrder = sortOrder;
        }

        public ScheduleFieldId FieldId { get; }

        public ScheduleSortOrder SortOrder { get; }

        public bool ShowHeader { get; set; }

        public bool ShowFooter { get; set; }

        public bool ShowFooterCount { get; set; }

        public bool ShowFooterTitle { get; set; }

        public bool ShowBlankLine { get; set; }
    }
}
