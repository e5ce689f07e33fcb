// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Groups the transactions started between Start and Assimilate; disposed while open, it rolls them all back.</summary>
    public class TransactionGroup : IDisposable
    {
        private readonly Document _document;
        private Document.Snapshot _snapshot;
        private TransactionStatus _status = TransactionState.Uninitialized;

        /// <summary>
        /// The name argument is dropped in this stub, while Revit keeps a transaction group's name,
        /// which then labels the assimilated group in undo.
        /// </summary>
        public TransactionGroup(Document document, string name) { _document = document; }

        public TransactionStatus Start()
        {
            if (_status != TransactionState.Uninitialized) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has already been started.");
            if (_document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is open in the document.");
            _snapshot = _document.TakeSnapshot();
            return _status = TransactionState.Started;
        }

        public TransactionStatus Assimilate()
        {
            if (_status != TransactionState.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not been started or has already ended.");
            if (_document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction of the group is still open.");
            _snapshot = null;
            return _status = TransactionStatus.Committed;
        }

        public void Dispose()
        {
            if (_status != TransactionState.Started || _document.IsModifiable) return;
            _snapshot.Restore();
            _status = TransactionState.RolledBack;
        }
    }
}
