using System;
using Avalonia.Controls;
using Avalonia.Input;
using MultiGitGui.App.ViewModels;

namespace MultiGitGui.App.Views;

/// <summary>
/// Enter runs the command, Up and Down recall earlier ones; the output keeps its end in view as lines arrive.
/// </summary>
public partial class TerminalPanelView : UserControl
{
    public TerminalPanelView()
    {
        InitializeComponent();
        OutputBox.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
            {
                OutputBox.CaretIndex = OutputBox.Text?.Length ?? 0;
            }
        };
    }

    /// <summary>Puts the keyboard focus in the command box.</summary>
    public void FocusCommandBox() => CommandBox.Focus();

    private void OnCommandKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is TerminalPanelViewModel model && model.RunCommand.CanExecute(null))
        {
            model.RunCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key is Key.Up or Key.Down && DataContext is TerminalPanelViewModel history)
        {
            history.RecallHistory(e.Key == Key.Up ? -1 : 1);
            CommandBox.CaretIndex = CommandBox.Text?.Length ?? 0;
            e.Handled = true;
        }
    }
}
