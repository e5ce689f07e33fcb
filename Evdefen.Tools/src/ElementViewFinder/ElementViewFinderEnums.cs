using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.ElementViewFinder
{
    /// <summary>
    /// Step of a view search: begin, resume after a pause, or open a found view.
    /// </summary>
    internal enum FinderAction
    {
        StartSearch,
        ContinueSearch,
        OpenView,
    }

    /// <summary>
    /// Filters views by whether they are placed on a sheet.
    /// </summary>
    internal enum PlacementMode
    {
        All,
        Placed,
        Unplaced,
    }
}
