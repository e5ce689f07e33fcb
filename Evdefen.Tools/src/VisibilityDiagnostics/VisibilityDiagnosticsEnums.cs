using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.VisibilityDiagnostics
{
    /// <summary>
    /// Whether a diagnostic run begins or resumes.
    /// </summary>
    internal enum DiagnosticAction
    {
        Start,
        Continue
    }

    /// <summary>
    /// Result of one visibility check.
    /// </summary>
    internal enum DiagnosticState
    {
        Problem,
        Passed,
        Attention
    }

    /// <summary>
    /// Whether diagnostics run every check or stop at the first problem.
    /// </summary>
    internal enum DiagnosticRunMode
    {
        Full,
        UntilProblem
    }
}
