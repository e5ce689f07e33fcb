/*
 * Dialog that lists the given items under a heading and subtitle and exposes whichever items the
 * user selected.
 */
using System.Collections;
using System.Collections.Generic;

namespace Evdefen.UI
{
    internal sealed partial class SelectionWindow
    {
        public SelectionWindow(string title, string subtitle, IEnumerable items, string displayMember = "")
        {
            InitializeComponent();
            Title = title;
            _frame.Heading = title;
            _frame.Subtitle = subtitle;
            _list.ItemsSource = items;
            _list.DisplayMemberPath = displayMember;
            // Setting DialogResult to true closes a window shown with ShowDialog and makes that
            // call return true.
            _accept.Click += (s, e) => { DialogResult = true; };
        }

        public IList SelectedItems => _list.SelectedItems;
    }
}
