/*
 * Shows a modal notice when a Pro tool is blocked. It gives the tool name, the license problem and
 * one hint chosen from the license state. The "license" button sets a flag and closes the notice.
 * Only after the notice has closed does ShowFor open the license window with the same Revit
 * handle.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Evdefen.Commands.Collisions;
using Evdefen.UI;

namespace Evdefen.Licensing
{
    /// <summary>Сообщение о выключенном Pro-инструменте: отдельный диалог
    /// с понятной причиной и подсказкой, что делать.</summary>
    internal partial class ProRequiredWindow : Window
    {
        /// <summary>
        /// Set only by the license button. Closing any other way leaves it false.
        /// </summary>
        private bool _openLicense;

        public ProRequiredWindow(string toolName, LicenseStatus status)
        {
            InitializeComponent();
            Title = EvdefenProduct.Name + " Pro";
            _frame.Heading = EvdefenProduct.Name + " Pro";
            _title.Text = toolName + " входит в " + EvdefenProduct.Name + " Pro";
            // A null status gets the generic problem text and the hint for the None state.
            _problem.Text = status?.Problem ?? "Pro-инструменты откроются с ключом лицензии.";
            _hint.Text = Hint(status?.State ?? LicenseState.None);
            _open.Click += (s, e) => { _openLicense = true; Close(); };
            _close.Click += (s, e) => Close();
        }

        /// <summary>Показывает сообщение поверх главного окна Revit.
        /// Если пользователь нажал «Лицензия» — открывает LicenseWindow и возвращает
        /// его результат (true − Pro активен после закрытия).</summary>
        public static bool ShowFor(IntPtr revitWindow, string toolName, LicenseStatus status)
        {
            ProRequiredWindow window = new ProRequiredWindow(toolName, status);
            if (revitWindow != IntPtr.Zero)
                new WindowInteropHelper(window).Owner = revitWindow;
            window.ShowDialog();
            // The && operator stops at a false flag, so the license window opens only after the
            // user asked for it. The result is then the Pro status read after that window closes.
            return window._openLicense && LicenseWindow.ShowFor(revitWindow);
        }

        /// <summary>Сводит все состояния к одному действию: ключ, профиль, активация.</summary>
        private static string Hint(LicenseState state)
        {
            // Some states share one hint: OtherProduct with Invalid, and NoProfile with
            // EmailMismatch. Any state not listed gets the general text.
            switch (state)
            {
                case LicenseState.None:
                    return "В окне лицензии подключите профиль сайта — Pro откроется на "
                           + 30 + " дней бесплатно. Купленный ключ тоже вводится там.";
                case LicenseState.OtherProduct:
                case LicenseState.Invalid:
                    return "В окне лицензии вставьте ключ из письма. Бесплатные инструменты работают и без него.";
                case LicenseState.NoProfile:
                case LicenseState.EmailMismatch:
                    return "В окне лицензии подключите профиль сайта по коду из личного кабинета.";
                case LicenseState.NotActivated:
                    return "В окне лицензии нажмите «Активировать этот компьютер» (нужен интернет).";
                case LicenseState.Expired:
                    return "Купите или продлите лицензию и вставьте ключ в окне лицензии.";
                default:
                    return "Подробности и настройки — в окне лицензии.";
            }
        }
    }
}
