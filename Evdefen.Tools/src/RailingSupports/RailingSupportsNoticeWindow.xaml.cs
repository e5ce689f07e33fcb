using System.Collections.Generic;
using System.Windows;

namespace Evdefen.Commands.RailingSupports
{
    // Окно примечаний: показывает ограждения, оставшиеся без изменений после расстановки.
    internal sealed partial class RailingSupportsNoticeWindow : Window
    {
        /// <summary>
        /// The list is shown as given, one wrapped text block per notice.
        /// </summary>
        public RailingSupportsNoticeWindow(List<string> notices)
        {
            InitializeComponent();
            _items.ItemsSource = notices;
            _ok.Click += delegate { Close(); };
        }
    }
}
