// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A failure posted in a transaction (tests and stand-in operations post them with Document.PostFailure).</summary>
    public class FailureMessageAccessor
    {
        private readonly FailureSeverity _severity;
        private readonly string _text;

        internal FailureMessageAccessor(FailureSeverity severity, string text)
        {
            _severity = severity;
            _text = text;
        }

        public FailureSeverity GetSeverity() { return _severity; }

        public string GetDescriptionText() { return _text; }
    }
}
