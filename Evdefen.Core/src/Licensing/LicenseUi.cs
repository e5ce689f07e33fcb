using System;
using System.Windows;
using Evdefen.Commands.Updates;

namespace Evdefen.Licensing
{
    /// <summary>
    /// Кнопка «Лицензия…» в окне обновления и строка состояния под ней.
    /// </summary>
    public static class LicenseUi
    {
        public static string ShortStatus()
        {
            LicenseStatus status = LicenseService.Status;
            if (!status.IsPro) return "Бесплатная версия" + (string.IsNullOrWhiteSpace(status.Problem) ? "" : ". " + status.Problem);
            return EvdefenProduct.Name + " Pro" + (status.License.IsTrial ? " — пробный период" : "")
                   + " до " + status.License.Expires.ToString("dd.MM.yyyy");
        }

        /// <summary>
        /// The licence window may connect or drop the site profile, so the calling settings
        /// window refreshes its status line and computer list afterwards.
        /// </summary>
        public static void Open(Window owner)
        {
            LicenseWindow.ShowFor(IntPtr.Zero, owner);
            (owner as UpdateSettingsWindow)?.RefreshExtraStatus();
        }
    }
}
