using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.DynamoTools
{
    /// <summary>
    /// Parameter tool a request runs; the trailing comma allows adding members.
    /// </summary>
    internal enum ParameterToolAction
    {
        HostBase,
        WallComposition,
        OpeningVisibility,
        Workset,
        MaterialReport,
    }
}
