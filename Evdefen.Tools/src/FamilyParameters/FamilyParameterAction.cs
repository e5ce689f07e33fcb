using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.FamilyParameters
{
    /// <summary>
    /// Operation on family parameters requested from the window.
    /// </summary>
    internal enum FamilyParameterAction
    {
        Read,
        SelectElements,
        Delete,
        ReadSources,
        Import,
    }
}
