using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.BatchLinks
{
    /// <summary>
    /// Where a linked model is placed when several links are loaded in one batch.
    /// </summary>
    internal enum LinkPlacement
    {
        Shared,
        Origin,
        Center,
        BasePoint
    }
}
