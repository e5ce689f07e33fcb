using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.ViewCodes
{
    /// <summary>
    /// What a view capture produces: code, image, or both.
    /// </summary>
    internal enum ViewCaptureMode
    {
        CodeOnly,
        ScreenshotOnly,
        ScreenshotWithCode
    }
}
