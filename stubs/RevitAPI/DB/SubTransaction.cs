// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A part of an open transaction that can be rolled back alone (element set, parameter values, type ids).</summary>
    public class SubTransaction : IDisposable
    {
        private readonly Document _document;
        private Document.Snapshot _snapshot;
        private TransactionStatus _status = TransactionState.Uninitialized;

        public SubTransaction(Document document) { _document = document; }

        public TransactionStatus Start()
        {
            if (_status != TransactionState.Uninitialized) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has already been started.");
            if (!_document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            _snapshot = _document.TakeSnapshot();
            return _status = TransactionState.Started;
        }

        public TransactionStatus Commit()
        {
            EnsureStarted();
            _snapshot = null;
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            EnsureStarted();
            _snapshot.Restore();
            _snapshot = null;
            return _status = TransactionState.RolledBack;
        }

        public bool HasStarted() { return _status != TransactionState.Uninitialized; }

        public bool HasEnded() { return _status == TransactionStatus.Committed || _status == TransactionState.RolledBack; }

        /// <summary>A sub-transaction still open when disposed is rolled back.</summary>
        public void Dispose()
        {
            if (_status == TransactionState.Started) RollBack();
        }

        private void EnsureStarted()
        {
            if (_status != TransactionState.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started or has already ended.");
        }
    }
}
