using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Evdefen.Commands.Collisions
{
    /// <summary>
    /// Kind of entry written to a clash's activity history.
    /// </summary>
    public enum ClashActivityType
    {
        Comment,
        StatusChanged,
        AssignmentChanged
    }

    /// <summary>
    /// Review state of a clash; members are numbered by order, so reordering changes stored values.
    /// </summary>
    public enum ClashStatus
    {
        Active,
        Checked,
        Approved,
        Fixed
    }
}
