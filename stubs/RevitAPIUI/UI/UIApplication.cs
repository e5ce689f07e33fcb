// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// The stand-in session: the open documents, the active one, the Idling/ViewActivated events,
    /// the registered dockable panes and the recorded ribbon. The newest one is Current, which
    /// ExternalEvent.Raise hands to its handler.
    /// </summary>
    public partial class UIApplication
    {
        private readonly List<UIDocument> _documents = new List<UIDocument>();
        private readonly Dictionary<DockablePaneId, DockablePane> _panes = new Dictionary<DockablePaneId, DockablePane>();

        internal UIApplication()
        {
            Current = this;
        }

        /// <summary>A session with this document open and active.</summary>
        internal UIApplication(Document document) : this()
        {
            OpenDocument(document);
        }

        internal static UIApplication Current { get; set; }

        internal RibbonRecord Ribbon { get; } = new RibbonRecord();

        public UIDocument ActiveUIDocument { get; internal set; }

        public IntPtr MainWindowHandle { get; internal set; }

        public event EventHandler<IdlingEventArgs> Idling;

        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        /// <summary>Opens the document in this session (once) and makes it the active one.</summary>
        internal UIDocument OpenDocument(Document document)
        {
            var uiDocument = _documents.Find(item => item.Document == document);
            if (uiDocument == null)
            {
                uiDocument = new UIDocument(document, this);
                _documents.Add(uiDocument);
            }
            ActiveUIDocument = uiDocument;
            return uiDocument;
        }

        /// <summary>One idle pass: runs the Idling handlers with this application as sender.</summary>
        internal void RaiseIdling()
        {
            Idling?.Invoke(this, new IdlingEventArgs());
        }

        internal void RaiseViewActivated(Document document)
        {
            ViewActivated?.Invoke(this, new ViewActivatedEventArgs(document));
        }

        internal void AddDockablePane(DockablePaneId id, DockablePane pane)
        {
            if (_panes.ContainsKey(id)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The dockable pane is already registered.");
            _panes.Add(id, pane);
        }

        public DockablePane GetDockablePane(DockablePaneId id)
        {
            DockablePane pane;
            if (id == null || !_panes.TryGetValue(id, out pane))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The dockable pane is not registered.");
            return pane;
        }
    }
}
