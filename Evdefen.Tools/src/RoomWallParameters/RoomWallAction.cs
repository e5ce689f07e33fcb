using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.RoomWallParameters
{
    /// <summary>
    /// Step of the room-wall parameter run; Start and Continue split long work into passes.
    /// </summary>
    internal enum RoomWallAction
    {
        Initialize,
        Start,
        Continue,
        Apply,
        ApplySelected,
        Select
    }
}
