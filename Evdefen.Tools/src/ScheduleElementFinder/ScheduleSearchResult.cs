using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.ScheduleElementFinder
{
    /// <summary>
    /// One placement of a schedule on a sheet. The handler's session and the window share the
    /// same objects, so Status changes in place as batches are checked.
    /// </summary>
    internal sealed class SchedulePlacementRow
    {
        public ElementId SheetId { get; set; }
        public ElementId ScheduleId { get; set; }
        public string SheetNumber { get; set; }
        public string SheetName { get; set; }
        public string ScheduleName { get; set; }
        public string Status { get; set; }
    }

    internal sealed class ScheduleSearchResult
    {
        public string Message { get; set; }
        public string ElementDescription { get; set; }
        /// <summary>Set by Start only: the full placement list, which replaces the window's rows.</summary>
        public List<SchedulePlacementRow> Rows { get; set; }
        /// <summary>Set by Continue: the rows whose Status the batch has just set.</summary>
        public List<SchedulePlacementRow> UpdatedRows { get; set; }
        public bool HasMore { get; set; }
        public int Total { get; set; }
        public int Checked { get; set; }
    }
}
