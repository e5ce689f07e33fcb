using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.RailingSupports
{
    internal enum SupportsOperation
    {
        Apply,
        Restore,
        ListGroups,
        ListParameters,
        CopyParameters
    }
}
