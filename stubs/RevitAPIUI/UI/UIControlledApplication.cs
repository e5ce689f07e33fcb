// Stand-in for the host's API, written from the add-in's calls.
using System;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>What OnStartup/OnShutdown get: a view of the session's UIApplication for set-up work.</summary>
    public partial class UIControlledApplication
    {
        private readonly UIApplication _application;

        internal UIControlledApplication() : this(new UIApplication())
        {
        }

        internal UIControlledApplication(UIApplication application)
        {
            _application = application;
        }

        internal UIApplication UIApplication { get { return _application; } }

        /// <summary>What the ribbon calls built (tabs, panels, items); see RibbonRecord.Write.</summary>
        internal RibbonRecord Ribbon { get { return _application.Ribbon; } }

        /// <summary>The session's Idling event; handlers get the UIApplication as sender.</summary>
        public event EventHandler<IdlingEventArgs> Idling
        {
            add { _application.Idling += value; }
            remove { _application.Idling -= value; }
        }

        public void CreateRibbonTab(string tabName)
        {
            Ribbon.AddTab(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            return new RibbonPanel(Ribbon, Ribbon.AddPanel(tabName, panelName));
        }

        /// <summary>Calls the provider's SetupDockablePane now and keeps the pane for GetDockablePane.</summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            _application.AddDockablePane(id, new DockablePane(id, title, data.VisibleByDefault));
        }
    }
}
