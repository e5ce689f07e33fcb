using System;
using System.Diagnostics;

namespace Evdefen.Licensing
{
    /// <summary>
    /// Вход в Pro-инструмент: с лицензией пропускает сразу, без неё объясняет, что делать.
    /// </summary>
    public static class LicenseGate
    {
        /// <summary>
        /// True when Pro works now or after the licence window the user opened from the Pro
        /// message. Each launch also starts the throttled background re-check, so a computer
        /// released in the account loses Pro without a Revit restart.
        /// </summary>
        public static bool Allow(Type commandType)
        {
            LicenseService.CheckInBackground(true);
            LicenseStatus status = LicenseService.Status;
            if (status.IsPro) return true;

            string toolName;
            if (commandType == null || !EvdefenProduct.ToolNames.TryGetValue(commandType.FullName, out toolName))
                toolName = "Этот инструмент";
            return ProRequiredWindow.ShowFor(Process.GetCurrentProcess().MainWindowHandle, toolName, status);
        }
    }
}
