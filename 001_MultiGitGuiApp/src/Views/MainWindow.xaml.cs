/*
 * Routes main-window events: size changes request a frame clip, escape raises EscapePressed, and
 * dialog focus goes to a preferred control or a fallback tab stop.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace MultiGitGui.App.Views;

public partial class MainWindow : Window
{
    private void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        RequestWindowFrameClip();
    }

    private void OnEscapeRequested(object? sender, RoutedEventArgs e)
    {
        EscapePressed?.Invoke(this, EventArgs.Empty);
    }

    private void FocusDialogContent()
    {
        // Visual descendants are scanned in tree order, so the first visible, focusable control
        // marked "preferredFocus" wins.
        var focusTarget = DialogChrome.GetVisualDescendants()
            .OfType<Control>()
            .FirstOrDefault(control => control.Classes.Contains("preferredFocus") && control.IsVisible && control.Focusable);

        if (focusTarget is not null)
        {
            focusTarget.Focus();
            if (focusTarget is TextBox textBox && textBox.Classes.Contains("selectAllOnFocus"))
            {
                textBox.SelectAll();
            }

            return;
        }

        // With no preferred target, focus falls to the first visible, focusable tab stop; if none
        // exists, focus is left unchanged.
        DialogChrome.GetVisualDescendants()
            .OfType<Control>()
            .FirstOrDefault(control => control.IsVisible && control.Focusable && control.IsTabStop)
            ?.Focus();
    }
}
