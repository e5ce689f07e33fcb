// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.UI
{
    /// <summary>Writes its text to the console and answers with DefaultButton (no answer when none is set).</summary>
    public class TaskDialog
    {
        private readonly string _title;

        public TaskDialog(string title)
        {
            _title = title;
        }

        public string MainInstruction { get; set; }

        public string MainContent { get; set; }

        public string FooterText { get; set; }

        public TaskDialogCommonButtons CommonButtons { get; set; }

        public TaskDialogResult DefaultButton { get; set; }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
        }

        public TaskDialogResult Show()
        {
            Console.WriteLine("[TaskDialog] " + _title);
            foreach (var text in new[] { MainInstruction, MainContent, FooterText })
            {
                if (!string.IsNullOrEmpty(text)) Console.WriteLine(text);
            }
            return DefaultButton;
        }
    }
}
