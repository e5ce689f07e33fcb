/*
 * Asks for a view code in a multiline window centered on screen, returning the trimmed text, or
 * null when the dialog is cancelled.
 */
using System.Windows;
using Evdefen.UI;

namespace Evdefen.Commands.ViewCodes
{
    internal static class ViewCodeInputDialog
    {
        public static string Show(string initialText)
        {
            var dialog = new TextInputWindow("Восстановить вид по коду", "Код вида", initialText, multiline: true);
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            if (dialog.ShowDialog() != true)
                return null;

            return dialog.Value.Trim();
        }
    }
}
