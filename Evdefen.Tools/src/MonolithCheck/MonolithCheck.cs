using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Evdefen.Commands.MonolithCheck
{
    /// <summary>
    /// Model side whose monolithic elements are compared.
    /// </summary>
    internal enum MonolithSide
    {
        Ar,
        Kr,
    }

    /// <summary>
    /// How much of a difference is shown, widening step by step up to linked participants.
    /// </summary>
    internal enum MonolithShowMode
    {
        DifferenceOnly,
        Participants,
        ParticipantsWithLink
    }
}
