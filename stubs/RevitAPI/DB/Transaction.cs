// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A transaction: keeps its status, rolls the document back to its start (element set, parameter values, type
    /// ids), hands posted failures to its failures preprocessor on commit and raises Application.DocumentChanged.
    /// Only one transaction of a document can be open at a time.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private readonly string _name;
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        private Document.Snapshot _snapshot;

        public Transaction(Document document, string name)
        {
            _document = document;
            _name = name;
        }

        internal TransactionStatus Status { get; private set; } = TransactionState.Uninitialized;

        public TransactionStatus Start()
        {
            if (Status != TransactionState.Uninitialized) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            if (_document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open in the document.");
            if (_document.IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only.");
            _snapshot = _document.TakeSnapshot();
            _document.OpenTransactions++;
            _document.PendingFailures.Clear();
            return Status = TransactionState.Started;
        }

        public TransactionStatus Commit()
        {
            EnsureStarted();
            if (!_document.ProcessFailures(_options.Preprocessor)) return RollBack();
            _document.OpenTransactions--;
            Status = TransactionStatus.Committed;
            var added = _snapshot.Added.ToList();
            _snapshot = null;
            _document.Application.RaiseDocumentChanged(new Events.DocumentChangedEventArgs(_document, new[] { _name }, added));
            return Status;
        }

        public TransactionStatus RollBack()
        {
            EnsureStarted();
            _snapshot.Restore();
            _snapshot = null;
            _document.OpenTransactions--;
            _document.PendingFailures.Clear();
            return Status = TransactionState.RolledBack;
        }

        public FailureHandlingOptions GetFailureHandlingOptions() { return _options; }

        public void SetFailureHandlingOptions(FailureHandlingOptions options) { _options = options ?? new FailureHandlingOptions(); }

        /// <summary>A transaction still open when disposed is rolled back.</summary>
        public void Dispose()
        {
            if (Status == TransactionState.Started) RollBack();
        }

        private void EnsureStarted()
        {
            if (Status != TransactionState.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started or has already ended.");
        }
    }
}
