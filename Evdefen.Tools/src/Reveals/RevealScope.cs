using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.Reveals
{
    /// <summary>
    /// Range of elements reveals are processed in.
    /// </summary>
    public enum RevealScope
    {
        Selection,
        ActiveView,
        Document,
    }
}
