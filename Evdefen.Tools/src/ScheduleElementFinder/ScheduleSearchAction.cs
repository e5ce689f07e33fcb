using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.ScheduleElementFinder
{
    /// <summary>
    /// Step of a schedule element search, ending by opening the sheet found.
    /// </summary>
    internal enum ScheduleSearchAction
    {
        Start,
        Continue,
        OpenSheet
    }
}
