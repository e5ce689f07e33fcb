// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.UI
{
    [Flags]
    public enum TaskDialogCommonButtons
    {
        Yes = 1,
        No = 2
    }
}
