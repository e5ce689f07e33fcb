// Stand-in for the host's API, written from the add-in's calls.
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }
}
