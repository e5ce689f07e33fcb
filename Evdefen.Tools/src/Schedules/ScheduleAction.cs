using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.Schedules
{
    /// <summary>
    /// Change made to a schedule's layout on a sheet.
    /// </summary>
    internal enum ScheduleAction
    {
        Add,
        Remove,
        Move,
        Hide,
        RenameAndFormat
    }
}
