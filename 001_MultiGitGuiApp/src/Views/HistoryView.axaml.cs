/*
 * The HistoryView code-behind turns pointer and key input on the commit grid and the file list
 * into calls on HistoryViewModel. It also keeps the detail panel's grid columns and rows matched
 * to the widths and heights the view model holds. When the data context changes, the
 * DetailLayoutChanged subscription moves to the new model and the layout is applied at once; later
 * layout changes are deferred through SplitterPersistence.DeferApply. Splitter releases and host
 * size changes pass the grid, an orientation flag, indices and view-model callbacks to
 * SplitterPersistence. ApplyDetailColumns writes the column widths and then calls
 * ApplyDetailBodyRows to write the row heights.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MultiGitGui.App.ViewModels;
using MultiGitGui.Core.Models;

namespace MultiGitGui.App.Views;

public partial class HistoryView : UserControl
{
    /// <summary>
    /// Passed by reference into SplitterPersistence.TryApply each time the columns are applied;
    /// nothing else in this class reads or writes it.
    /// </summary>
    private bool _applyingDetailColumns;
    /// <summary>
    /// Remembers which model holds our DetailLayoutChanged handler, so the handler can be removed
    /// from that exact model when the data context changes.
    /// </summary>
    private HistoryViewModel? _subscribedModel;

    /// <summary>
    /// Only the releases of the three splitters are hooked up in code here.
    /// </summary>
    public HistoryView()
    {
        this.InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        DetailSplitter.PointerReleased += OnDetailSplitterPointerReleased;
        DetailMetaSplitter.PointerReleased += OnDetailMetaSplitterPointerReleased;
        DetailFileListSplitter.PointerReleased += OnDetailFileListSplitterPointerReleased;
    }

    /// <summary>
    /// On a right press, walks up from the hit element to its DataGridRow and makes that row's data
    /// the selected detail file. Left presses and presses outside any row change nothing. A row
    /// whose data is not a CommitFileChange sets the selection to null.
    /// </summary>
    private void OnDetailFileListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control listHost || !e.GetCurrentPoint(listHost).Properties.IsRightButtonPressed)
        {
            return;
        }

        if (e.Source is not Control hit)
        {
            return;
        }

        var row = hit.GetVisualAncestors().OfType<DataGridRow>().FirstOrDefault();
        if (row is not null && DataContext is HistoryViewModel vm)
        {
            vm.SelectedDetailFile = row.DataContext as CommitFileChange;
        }
    }

    /// <summary>
    /// Only a left press on the commit that is already selected triggers a reload. The returned
    /// task is discarded, so this handler neither awaits it nor sees its errors.
    /// </summary>
    private void OnCommitCellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        if (DataContext is not HistoryViewModel vm ||
            e.Row?.DataContext is not CommitRowViewModel row ||
            !ReferenceEquals(row, vm.SelectedCommit) ||
            !e.PointerPressedEventArgs.GetCurrentPoint(e.Row).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _ = vm.ReloadSelectedDetailsAsync();
    }

    /// <summary>
    /// Enter reloads the selected commit's details and is marked handled. With no commit selected,
    /// the key passes through unhandled.
    /// </summary>
    private void OnCommitGridKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        if (DataContext is not HistoryViewModel vm || vm.SelectedCommit is null)
        {
            return;
        }

        _ = vm.ReloadSelectedDetailsAsync();
        e.Handled = true;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribing before subscribing means switching models never leaves the handler
        // attached to two models.
        if (_subscribedModel is not null)
        {
            _subscribedModel.DetailLayoutChanged -= OnDetailLayoutChanged;
            _subscribedModel = null;
        }

        if (DataContext is not HistoryViewModel model)
        {
            return;
        }

        _subscribedModel = model;
        model.DetailLayoutChanged += OnDetailLayoutChanged;
        // Applies the layout right away instead of waiting for the new model's first change event.
        ApplyDetailColumns(model);
    }

    private void OnDetailLayoutChanged(object? sender, EventArgs e)
    {
        // Uses the current DataContext rather than the sender, and defers the apply.
        var dataContext = DataContext;
        if (dataContext is HistoryViewModel model)
        {
            SplitterPersistence.DeferApply(() => ApplyDetailColumns(model));
        }
    }

    private void OnDetailSplitterPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // The view model's CanResizeDetailPanel is passed as the gate and PersistDetailWidth as
        // the store; ApplyDetailColumns is passed last.
        SplitterPersistence.OnSplitterReleased(
            DetailSplitter,
            DataContext as HistoryViewModel,
            true,
            2,
            3,
            vm => vm.CanResizeDetailPanel,
            (vm, width) => vm.PersistDetailWidth(width),
            ApplyDetailColumns);
    }

    /// <summary>
    /// Index 2 is the same detail column that ApplyDetailColumns sizes from DetailColumnWidth.
    /// </summary>
    private void OnDetailLayoutGridSizeChanged(object? sender, SizeChangedEventArgs e) =>
        SplitterPersistence.OnHostSizeChanged(
            DataContext as HistoryViewModel,
            e.NewSize.Width,
            DetailLayoutGrid,
            true,
            2,
            (vm, width) => vm.UpdateDetailAvailableWidth(width),
            (vm, actual) => vm.SyncDetailWidthFromActual(actual));

    private void OnDetailBodyGridSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (DataContext is not HistoryViewModel vm)
        {
            return;
        }

        // The one height feeds two calls, with index 1 (the meta row) and index 3 (the file-list
        // row). UpdateDetailBodyAvailableHeight is therefore passed to both calls.
        var bodyHeight = e.NewSize.Height;
        SplitterPersistence.OnHostSizeChanged(
            vm,
            bodyHeight,
            DetailBodyGrid,
            false,
            1,
            (m, avail) => m.UpdateDetailBodyAvailableHeight(avail),
            (m, actual) => m.SyncDetailMetaHeightFromActual(actual));

        SplitterPersistence.OnHostSizeChanged(
            vm,
            bodyHeight,
            DetailBodyGrid,
            false,
            3,
            (m, avail) => m.UpdateDetailBodyAvailableHeight(avail),
            (m, actual) => m.SyncDetailFileListHeightFromActual(actual));
    }

    /// <summary>
    /// Both row splitters share the CanResizeDetailRows gate and pass ApplyDetailColumns, which
    /// also rewrites the body rows.
    /// </summary>
    private void OnDetailMetaSplitterPointerReleased(object? sender, PointerReleasedEventArgs e) =>
        SplitterPersistence.OnSplitterReleased(
            DetailMetaSplitter,
            DataContext as HistoryViewModel,
            false,
            1,
            6,
            vm => vm.CanResizeDetailRows,
            (vm, height) => vm.PersistDetailMetaHeight(height),
            ApplyDetailColumns);

    private void OnDetailFileListSplitterPointerReleased(object? sender, PointerReleasedEventArgs e) =>
        SplitterPersistence.OnSplitterReleased(
            DetailFileListSplitter,
            DataContext as HistoryViewModel,
            false,
            3,
            6,
            vm => vm.CanResizeDetailRows,
            (vm, height) => vm.PersistDetailFileListHeight(height),
            ApplyDetailColumns);

    private void ApplyDetailColumns(HistoryViewModel model)
    {
        SplitterPersistence.TryApply(DetailLayoutGrid, true, 4, ref _applyingDetailColumns, () =>
        {
            // The available width is refreshed from the current bounds before any width is read
            // from the model.
            model.UpdateDetailAvailableWidth(DetailLayoutGrid.Bounds.Width);

            var detailColumns = DetailLayoutGrid.ColumnDefinitions;
            var commitColumn = detailColumns[0];
            var detailColumn = detailColumns[2];
            var railColumn = detailColumns[3];

            commitColumn.Width = model.CommitListColumnWidth;
            // The 220-pixel minimum applies only while the commit list is shown; otherwise it is
            // zero so the column can shrink to nothing.
            commitColumn.MinWidth = model.EffectiveShowCommitList ? 220 : 0;
            detailColumns[1].Width = model.DetailSplitterColumnWidth;
            // With the commit list hidden, a positive pixel width already on the detail column is
            // stored before it is overwritten. For example, 480 pixels leads to
            // PersistDetailWidth(480), and then the column takes DetailColumnWidth.
            if (!model.EffectiveShowCommitList && detailColumn.Width.IsAbsolute && detailColumn.Width.Value > 0)
            {
                model.PersistDetailWidth(detailColumn.Width.Value);
            }

            detailColumn.Width = model.DetailColumnWidth;
            railColumn.Width = model.DetailRailColumnWidth;

            ApplyDetailBodyRows(model);
        });
    }

    private void ApplyDetailBodyRows(HistoryViewModel model)
    {
        // Rows 0 through 5 are indexed below, so a grid with fewer than six rows is left
        // untouched.
        if (DetailBodyGrid.RowDefinitions.Count < 6)
        {
            return;
        }

        var metaRow = DetailBodyGrid.RowDefinitions[1];
        var metaSplitterRow = DetailBodyGrid.RowDefinitions[2];
        var fileListRow = DetailBodyGrid.RowDefinitions[3];
        var fileListSplitterRow = DetailBodyGrid.RowDefinitions[4];
        var diffRow = DetailBodyGrid.RowDefinitions[5];

        // Meta and file-list rows take the model's pixel heights with minimums of 22 and 36,
        // splitter rows are 4 pixels, and the diff row takes the remaining star space with a
        // minimum of 24.
        if (model.EffectiveShowDetailChrome)
        {
            DetailBodyGrid.RowDefinitions[0].Height = GridLength.Auto;
            metaRow.Height = new GridLength(model.DetailMetaHeight, GridUnitType.Pixel);
            metaRow.MinHeight = 22;
            metaSplitterRow.Height = new GridLength(4, GridUnitType.Pixel);
            fileListRow.Height = new GridLength(model.DetailFileListHeight, GridUnitType.Pixel);
            fileListRow.MinHeight = 36;
            fileListSplitterRow.Height = new GridLength(4, GridUnitType.Pixel);
            diffRow.Height = new GridLength(1, GridUnitType.Star);
            diffRow.MinHeight = 24;
        }
        else
        {
            // Every row except the diff row collapses to zero with its minimum cleared, so the
            // diff row fills the body.
            DetailBodyGrid.RowDefinitions[0].Height = new GridLength(0);
            metaRow.Height = new GridLength(0);
            metaRow.MinHeight = 0;
            metaSplitterRow.Height = new GridLength(0);
            fileListRow.Height = new GridLength(0);
            fileListRow.MinHeight = 0;
            fileListSplitterRow.Height = new GridLength(0);
            diffRow.Height = new GridLength(1, GridUnitType.Star);
            diffRow.MinHeight = 0;
        }
    }
}
