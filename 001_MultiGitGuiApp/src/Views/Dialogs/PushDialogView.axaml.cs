using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MultiGitGui.App.ViewModels.Dialogs;

namespace MultiGitGui.App.Views.Dialogs;

public partial class PushDialogView : UserControl
{
    private readonly DataGridTextColumn _topicColumn;
    private readonly DataGridTextColumn _commentColumn;
    private PushDialogViewModel? _viewModel;
    private string? _labelsSelectionAtOpen;
    private string _labelsTextAtOpen = string.Empty;
    private bool _labelsSelectionCancelled;

    public PushDialogView()
    {
        InitializeComponent();

        // Looked up so visibility can follow the view-model's review mode.
        _topicColumn = PreviewGrid.Columns.OfType<DataGridTextColumn>()
            .Single(c => c.SortMemberPath == nameof(PushPreviewRowViewModel.Topic));
        // Single throws unless exactly one column uses this sort path.
        _commentColumn = PreviewGrid.Columns.OfType<DataGridTextColumn>()
            .Single(c => c.SortMemberPath == nameof(PushPreviewRowViewModel.Comment));

        // Watch for Escape on the combobox directly, before it handles the key.
        LabelsComboBox.AddHandler(InputElement.KeyDownEvent, OnLabelsKeyDown, RoutingStrategies.Tunnel);

        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (_viewModel is not null)
        {
            // Detach from the old view-model so it no longer drives these columns.
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = DataContext as PushDialogViewModel;

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            // Apply the current mode now, because no change event fires for a value that is
            // already set.
            SyncReviewColumns(_viewModel.IsReviewMode);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PushDialogViewModel.IsReviewMode) && _viewModel is not null)
        {
            SyncReviewColumns(_viewModel.IsReviewMode);
        }
    }

    /// <summary>
    /// Shows the topic + comment columns only in review mode.
    /// </summary>
    private void SyncReviewColumns(bool isReviewMode)
    {
        _topicColumn.IsVisible = isReviewMode;
        _commentColumn.IsVisible = isReviewMode;
    }

    /// <summary>
    /// A committed cell edit is applied to the row; any other ending
    /// rolls the row back.
    /// </summary>
    private void OnCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Edits on rows without a preview row context are ignored.
        if (DataContext is not PushDialogViewModel viewModel
            || e.Row.DataContext is not PushPreviewRowViewModel row)
        {
            return;
        }

        if (e.EditAction == DataGridEditAction.Commit)
        {
            viewModel.CommitRowEdit(row);
        }
        else
        {
            viewModel.RevertRowEdit(row);
        }
    }

    /// <summary>Remembers what the selection combobox holds once its dropdown opens.</summary>
    private void OnLabelsDropDownOpened(object? sender, System.EventArgs e)
    {
        if (DataContext is not PushDialogViewModel viewModel || sender is not ComboBox comboBox)
        {
            return;
        }

        // An item that is not a string is read as null.
        _labelsSelectionAtOpen = comboBox.SelectedItem as string;
        _labelsTextAtOpen = viewModel.Labels;
        // Reset here so an Escape pressed before this opening cannot cancel this selection.
        _labelsSelectionCancelled = false;
    }

    /// <summary>Escape dismisses the dropdown without merging a label.</summary>
    private void OnLabelsKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            _labelsSelectionCancelled = true;
        }
    }

    /// <summary>
    /// Routes the label dropdown's result through <see cref="PushDialogViewModel.MergeLabel"/>
    /// and always clears the selection so the combobox can be used again.
    /// </summary>
    private void OnLabelsDropDownClosed(object? sender, System.EventArgs e)
    {
        if (DataContext is not PushDialogViewModel viewModel || sender is not ComboBox comboBox)
        {
            return;
        }

        if (_labelsSelectionCancelled)
        {
            // Reset so the next close is not also treated as cancelled.
            _labelsSelectionCancelled = false;
            comboBox.SelectedItem = null;
            comboBox.Text = _labelsTextAtOpen;
            return;
        }

        var selectedLabel = comboBox.SelectedItem as string;
        // Merge only a non-empty label that differs from the one selected at open. Merging starts
        // from the text captured at open, not the current text. Otherwise the current Labels value
        // is kept.
        var updatedLabels = !string.IsNullOrEmpty(selectedLabel)
            && !string.Equals(selectedLabel, _labelsSelectionAtOpen, System.StringComparison.Ordinal)
                ? viewModel.MergeLabel(_labelsTextAtOpen, selectedLabel)
                : viewModel.Labels;
        comboBox.SelectedItem = null;
        // Set after clearing the selection so the box shows the label list rather than the picked
        // item.
        comboBox.Text = updatedLabels;
    }
}
