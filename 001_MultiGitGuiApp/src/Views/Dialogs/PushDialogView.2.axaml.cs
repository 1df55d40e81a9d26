/*
 * Handles push dialog events: opening the labels drop-down refreshes label suggestions for a
 * primary-save-target view model, and closing it or committing a cell edit returns focus to a
 * grid.
 */
using Avalonia.Controls;
using MultiGitGui.App.ViewModels.Dialogs;

namespace MultiGitGui.App.Views.Dialogs;

public partial class PushDialogView : UserControl
{
    private void OnLabelsDropDownOpened(object? sender, System.EventArgs e)
    {
        if (DataContext is PushDialogViewModel { IsPrimarySaveTarget: true } vm)
            vm.RefreshLabelSuggestions();
    }

    /// <summary>
    /// If no DataGrid named PreviewGrid is found, nothing gets focus.
    /// </summary>
    private void OnLabelsDropDownClosed(object? sender, System.EventArgs e) => this.FindControl<DataGrid>("PreviewGrid")?.Focus();

    private void OnCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits leave focus where it is.
        if (e.EditAction != DataGridEditAction.Commit)
            return;

        ((DataGrid)sender!).Focus();
    }
}
