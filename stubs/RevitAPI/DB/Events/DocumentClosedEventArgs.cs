// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB.Events
{
    public class DocumentClosedEventArgs : EventArgs
    {
        internal DocumentClosedEventArgs() { }
    }
}
