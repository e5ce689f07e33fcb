// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Events
{
    /// <summary>Raised by a committed transaction: its document, its name and the elements it added.</summary>
    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document _document;
        private readonly List<string> _names;
        private readonly List<ElementId> _added;

        internal DocumentChangedEventArgs(Document document, IEnumerable<string> transactionNames, IEnumerable<ElementId> added)
        {
            _document = document;
            _names = transactionNames.ToList();
            _added = added.ToList();
        }

        public UndoOperation Operation { get { return UndoOperation.TransactionCommitted; } }

        public Document GetDocument() { return _document; }

        public ICollection<ElementId> GetAddedElementIds() { return _added.ToList(); }

        public IList<string> GetTransactionNames() { return _names.ToList(); }
    }
}
