/*
 * Shows text under the given title; the copy button puts that text on the clipboard.
 */
using System.Windows;

namespace Evdefen.Commands.DynamoTools;

internal sealed partial class TextReportWindow : Window
{
    public TextReportWindow(string title, string content)
    {
        InitializeComponent();
        Title = title;
        _frame.Heading = title;
        _text.Text = content;
        _copy.Click += (_, _) => Clipboard.SetText(content ?? "");
    }
}
