// Stand-in for the host's API, written from the add-in's calls.
using System;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The application as add-ins see it at startup; RevitHost raises ApplicationInitialized.</summary>
    public class ControlledApplication
    {
        internal ControlledApplication() { }

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;

        internal void RaiseApplicationInitialized() { ApplicationInitialized?.Invoke(this, new ApplicationInitializedEventArgs()); }
    }
}
