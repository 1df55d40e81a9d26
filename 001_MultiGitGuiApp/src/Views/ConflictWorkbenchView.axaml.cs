/*
 * Code-behind that connects the conflict list to the view model for pointer and keyboard use.
 * Handlers for double-tap, key presses and context requests are attached to the named ListBox when
 * the view loads and removed when it unloads, so a view that is loaded again does not get
 * duplicate handlers. A context request first selects the row under the pointer in both the list
 * and the view model. Double-tap and Enter run the view model's merge-editor command on the list's
 * selected row, or on the view model's selected conflict when the list has none.
 */
#pragma warning disable AVLN3002
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MultiGitGui.App.ViewModels;
using MultiGitGui.Core.Models;

namespace MultiGitGui.App.Views;

public partial class ConflictWorkbenchView : UserControl
{
    public ConflictWorkbenchView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (this.FindControl<ListBox>("ConflictList") is not { } list)
        {
            return;
        }

        list.DoubleTapped += OnListDoubleTapped;
        list.KeyDown += OnListKeyDown;
        // Tunnel routing runs this before the list's own handlers, so the row is selected before
        // any context menu opens.
        list.AddHandler(ContextRequestedEvent,
            OnContextRequested, RoutingStrategies.Tunnel);
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (this.FindControl<ListBox>("ConflictList") is not { } list)
        {
            return;
        }

        list.DoubleTapped -= OnListDoubleTapped;
        list.KeyDown -= OnListKeyDown;
        list.RemoveHandler(ContextRequestedEvent, OnContextRequested);
    }

    /// <summary>
    /// Walks up the parent chain from the event source to the first control bound to a FileChange;
    /// returns null when the source sits outside any row, such as empty list space.
    /// </summary>
    private static FileChange? FindFileChange(Control? control)
    {
        while (control is not null)
        {
            if (control.DataContext is FileChange row)
            {
                return row;
            }

            control = control.Parent as Control;
        }

        return null;
    }

    private void OnContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (this.FindControl<ListBox>("ConflictList") is not { } list ||
            DataContext is not ConflictWorkbenchViewModel vm)
        {
            return;
        }

        // Falls back to the current selection when the request did not come from a row, for
        // example from the keyboard.
        var row = FindFileChange(e.Source as Control) ?? vm.SelectedConflict;

        if (row is null)
        {
            return;
        }

        list.SelectedItem = row;
        vm.SelectedConflict = row;
    }

    private async void OnListDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not ConflictWorkbenchViewModel vm)
        {
            return;
        }

        var row = (this.FindControl<ListBox>("ConflictList"))?.SelectedItem
            as FileChange ?? vm.SelectedConflict;

        if (row is null)
        {
            return;
        }

        // Checking CanExecute skips the call while the command is disabled instead of running it
        // anyway.
        if (vm.OpenMergeEditorCommand.CanExecute(row))
        {
            await vm.OpenMergeEditorCommand.ExecuteAsync(row);
        }
    }

    private async void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Return is acted on; every other key passes through untouched.
        if (e.Key != Key.Return || DataContext is not ConflictWorkbenchViewModel vm)
        {
            return;
        }

        var row = (this.FindControl<ListBox>("ConflictList"))?.SelectedItem
            as FileChange ?? vm.SelectedConflict;

        if (row is null)
        {
            return;
        }

        if (vm.OpenMergeEditorCommand.CanExecute(row))
        {
            await vm.OpenMergeEditorCommand.ExecuteAsync(row);
        }
    }
}
