// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
        internal IdlingEventArgs()
        {
        }
    }
}
