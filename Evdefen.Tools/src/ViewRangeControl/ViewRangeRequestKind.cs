using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.ViewRangeControl
{
    /// <summary>
    /// View-range change requested; Refresh only rereads the current state.
    /// </summary>
    internal enum ViewRangeRequestKind
    {
        Refresh,
        ApplyPlan,
        ApplySection,
        FlipSection,
        RotateSection90
    }
}
