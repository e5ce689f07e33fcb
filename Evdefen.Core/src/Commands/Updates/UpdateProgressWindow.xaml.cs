/*
 * Displays update status text and raises CancelRequested if the window closes before
 * CompleteAndClose sets the completed flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Evdefen.Commands.Updates {

internal sealed partial class UpdateProgressWindow : Window {
  private bool _completed;

  public event Action CancelRequested;

  public UpdateProgressWindow() {
    InitializeComponent();

    Closed += (sender, args) => {
      if ( !_completed ) CancelRequested?.Invoke();
    };
  }

  public void SetStatus( string text ) {
    _status.Text = text ?? string.Empty;
  }

  public void CompleteAndClose() {
    // Set before Close so the Closed handler does not raise the cancel event.
    _completed = true;
    Close();
  }
}
}
