// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// A document open in the session: its selection, active view and open view windows.
    /// ActiveView is the document's; setting it (or RequestViewChange) opens that view's window and raises ViewActivated.
    /// </summary>
    public class UIDocument
    {
        private readonly List<UIView> _openViews = new List<UIView>();

        /// <summary>A document on its own, outside any session.</summary>
        internal UIDocument(Document document) : this(document, null)
        {
        }

        internal UIDocument(Document document, UIApplication application)
        {
            Document = document;
            Application = application;
            Selection = new Autodesk.Revit.UI.Selection.Selection();
        }

        internal UIApplication Application { get; }

        public Document Document { get; }

        public Autodesk.Revit.UI.Selection.Selection Selection { get; }

        public View ActiveView
        {
            get { return Document?.ActiveView; }
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The view is null.");
                if (value.Document != null && value.Document != Document)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The view belongs to another document.");
                if (!_openViews.Any(item => item.ViewId == value.Id)) _openViews.Add(new UIView(value.Id));
                var changed = Document.ActiveView == null || Document.ActiveView.Id != value.Id;
                Document.ActiveView = value;
                if (changed) Application?.RaiseViewActivated(Document);
            }
        }

        /// <summary>The ids of the last ShowElements call.</summary>
        internal ICollection<ElementId> ShownElementIds { get; private set; } = new List<ElementId>();

        /// <summary>How many times RefreshActiveView ran.</summary>
        internal int RefreshCount { get; private set; }

        public IList<UIView> GetOpenUIViews()
        {
            return _openViews.ToList();
        }

        public void RefreshActiveView()
        {
            RefreshCount++;
        }

        public void ShowElements(ICollection<ElementId> elementIds)
        {
            ShownElementIds = elementIds.ToList();
        }

        public void RequestViewChange(View view)
        {
            ActiveView = view;
        }
    }
}
