/*
 * Prompt dialog showing a label and an editable text field prefilled with a value, returning the
 * edited text once accepted.
 */
using System.Windows;

namespace Evdefen.UI
{
    internal sealed partial class TextInputWindow
    {
        public TextInputWindow(
            string title,
            string label,
            string value,
            bool multiline = false)
            : this(title, label, value, multiline, null)
        {
        }

        /// <summary>
        /// A null value shows as empty text, and a blank acceptText keeps the accept button's label
        /// from the markup.
        /// </summary>
        public TextInputWindow(
            string title,
            string label,
            string value,
            bool multiline,
            string acceptText)
        {
            IsMultiline = multiline;
            InitializeComponent();
            Title = title;
            _label.Text = label;
            _value.Text = value ?? "";
            if (!string.IsNullOrWhiteSpace(acceptText))
                _accept.Content = acceptText;
            _accept.Click += (s, e) => { DialogResult = true; };
            // Focusing and selecting all once the window loads lets the first keystroke replace
            // the prefilled text.
            Loaded += (s, e) => { _value.Focus(); _value.SelectAll(); };
        }

        public string Value => _value.Text;

        public bool IsMultiline { get; }
    }
}
