// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A schedule placed on a sheet (the sheet owns it).</summary>
    public class ScheduleSheetInstance : Element
    {
        /// <summary>Places a schedule on a sheet; used by tests.</summary>
        internal ScheduleSheetInstance(ElementId sheetId, ElementId scheduleId)
        {
            OwnerViewId = sheetId;
            ScheduleId = scheduleId;
        }

        public ElementId ScheduleId { get; }

        public bool IsTitleblockRevisionSchedule { get; internal set; }

        internal override bool DependsOn(ElementId id)
        {
            return base.DependsOn(id) || ScheduleId == id;
        }
    }
}
