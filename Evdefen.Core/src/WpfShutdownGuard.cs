/*
 * Switches the current WPF Application, if there is one, to explicit shutdown so that closing its
 * last window does not shut it down, and logs the change. It returns early when there is no
 * Application or the mode is already explicit, and any exception is logged rather than thrown, so
 * calling it more than once is harmless.
 */
using System;
using System.Windows;
using Evdefen.Commands.Collisions;

namespace Evdefen
{
    /// <summary>
    /// Не даёт WPF Application завершить Revit при закрытии последнего окна.
    /// </summary>
    internal static class WpfShutdownGuard
    {
        internal static void Ensure()
        {
            try
            {
                var application = Application.Current;
                if (application == null || application.ShutdownMode == ShutdownMode.OnExplicitShutdown)
                    return;

                EvdefenLogger.Info(
                    "WPF Application " + application.GetType().FullName +
                    " (" + application.GetType().Assembly.GetName().Name +
                    ") завершал бы Revit при закрытии последнего окна; ShutdownMode переключён на OnExplicitShutdown.");
                // From here on, only an explicit Shutdown call ends the Application.
                application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            }
            catch (Exception ex)
            {
                EvdefenLogger.Info("Не удалось проверить WPF Application: " + ex.Message);
            }
        }
    }
}
