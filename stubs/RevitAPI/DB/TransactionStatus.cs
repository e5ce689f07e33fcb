// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A transaction's status; the add-in names Committed only, the other states are internal (TransactionState).</summary>
    public enum TransactionStatus
    {
        Committed = 3,
    }

    internal static class TransactionState
    {
        internal const TransactionStatus Uninitialized = 0;
        internal const TransactionStatus Started = (TransactionStatus)1;
        internal const TransactionStatus RolledBack = (TransactionStatus)2;
    }
}
