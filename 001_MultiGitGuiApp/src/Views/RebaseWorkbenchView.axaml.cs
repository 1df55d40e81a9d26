/*
 * Drives the rebase plan grid and the commit-details pane. It shows the view model's replay
 * progress on grid rows as style classes, turns left-button drags on plan rows into an in-process
 * drag-and-drop that ends in ReorderRow, and maps Alt+Up/Down/Home/End to the move commands.
 * TrackModel follows one view model at a time: it subscribes to PropertyChanged and
 * Rows.CollectionChanged, and unsubscribes when the DataContext changes or the view is detached.
 * Each row's handler is stored in _replayRowLinks so it can be removed when the row unloads,
 * leaves the collection or the model changes. Drag state is set on pointer press and cleared on
 * release, on capture loss or when the drag finishes.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MultiGitGui.App.ViewModels;

namespace MultiGitGui.App.Views;

/// <summary>Code-behind: plan editing drag and drop.</summary>
public partial class RebaseWorkbenchView : UserControl
{
    /// <summary>
    /// Carries the dragged row's source index in-process. Only drags started here carry this
    /// format, so DragOver and Drop ignore any other data.
    /// </summary>
    private static readonly DataFormat<RebaseRowDrag> RowIndexFormat =
        DataFormat.CreateInProcessFormat<RebaseRowDrag>("multigitgui-rebase-row-index");

    /// <summary>
    /// A press becomes a drag once either axis moves at least this far. For example, a move of (3,
    /// 5) starts a drag because Y reached 4.
    /// </summary>
    private const double DragThreshold = 4;
    private const int DefaultCommitFileVisibleRows = 8;

    /// <summary>
    /// The original press event is kept because DoDragDropAsync needs the pointer event that began
    /// the gesture.
    /// </summary>
    private PointerPressedEventArgs? _pressArgs;
    private Point _pressPoint;
    private RebasePlanRowViewModel? _pressRow;
    /// <summary>
    /// Set while a drag is running so further moves during the awaited drag start no second one.
    /// </summary>
    private bool _dragStarted;
    /// <summary>
    /// Becomes true on the first splitter release. After that, size changes no longer reset the
    /// details row height, so the user's split is kept.
    /// </summary>
    private bool _commitDetailsSplitByUser;
    private RebaseWorkbenchViewModel? _trackedModel;
    /// <summary>
    /// One entry per row view model: the grid row currently showing it and the handler subscribed
    /// on it, so the handler can be removed later.
    /// </summary>
    private readonly Dictionary<RebasePlanRowViewModel, (DataGridRow GridRow, PropertyChangedEventHandler Handler)>
        _replayRowLinks = [];

    public RebaseWorkbenchView()
    {
        InitializeComponent();
        // Tunnel routing lets Escape reach OnViewKeyDown before child controls can mark it
        // handled.
        AddHandler(KeyDownEvent, OnViewKeyDown, RoutingStrategies.Tunnel);
        DataContextChanged += OnDataContextChanged;
        DetachedFromVisualTree += OnDetachedFromTree;
        PlanDetailsGrid.SizeChanged += OnPlanDetailsGridSizeChanged;
        PlanDetailsSplitter.PointerReleased += OnPlanDetailsSplitterPointerReleased;
        PlanGrid.LoadingRow += OnPlanGridLoadingRow;
        PlanGrid.UnloadingRow += OnPlanGridUnloadingRow;
        PlanGrid.AddHandler(DragDrop.DragOverEvent, OnPlanGridDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        PlanGrid.AddHandler(DragDrop.DropEvent, OnPlanGridDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Tunnel routing records the press before the DataGrid's own handling runs.
        PlanGrid.AddHandler(PointerPressedEvent, OnPlanGridPointerPressed, RoutingStrategies.Tunnel);
        PlanGrid.AddHandler(PointerMovedEvent, OnPlanGridPointerMoved, RoutingStrategies.Tunnel);
        PlanGrid.AddHandler(PointerReleasedEvent, OnPlanGridPointerReleased, RoutingStrategies.Tunnel);
        PlanGrid.AddHandler(PointerCaptureLostEvent, OnPlanGridPointerCaptureLost, RoutingStrategies.Tunnel);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        TrackModel(DataContext as RebaseWorkbenchViewModel);
    }

    private void OnDetachedFromTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Dropping the subscriptions on detach stops the model and its rows from holding
        // references to this view.
        TrackModel(null);
        ClearReplayRowLinks();
    }

    private void TrackModel(RebaseWorkbenchViewModel? model)
    {
        // Same model, or null twice: the subscriptions are already correct.
        if (ReferenceEquals(_trackedModel, model))
        {
            return;
        }

        if (_trackedModel is not null)
        {
            _trackedModel.PropertyChanged -= OnModelPropertyChanged;
            _trackedModel.Rows.CollectionChanged -= OnPlanRowsChanged;
        }

        _trackedModel = model;
        // Existing links belong to the old model's rows, so they are removed before the new model
        // is wired up.
        ClearReplayRowLinks();

        if (model is not null)
        {
            model.PropertyChanged += OnModelPropertyChanged;
            model.Rows.CollectionChanged += OnPlanRowsChanged;
        }

        // A model that arrives mid-replay gets its current row scrolled into view at once.
        if (model?.ReplayCurrentRow is { } current)
        {
            PostScrollTo(current);
        }
    }

    private void OnPlanRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Reset supplies no OldItems, so every link is dropped.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            ClearReplayRowLinks();
            return;
        }

        if (e.OldItems is null)
        {
            return;
        }

        // Rows that left the collection lose their handlers, so removed view models stop updating
        // grid rows.
        foreach (var row in e.OldItems.OfType<RebasePlanRowViewModel>())
        {
            if (_replayRowLinks.TryGetValue(row, out var link))
            {
                row.PropertyChanged -= link.Handler;
                _replayRowLinks.Remove(row);
            }
        }
    }

    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(RebaseWorkbenchViewModel.ReplayCurrentRow))
        {
            return;
        }

        if (_trackedModel?.ReplayCurrentRow is { } current)
        {
            PostScrollTo(current);
        }
    }

    private void PostScrollTo(RebasePlanRowViewModel row)
    {
        // Posting at Loaded priority lets the grid lay out its rows before scrolling. Failures are
        // ignored, and row classes are still set when a row loads.
        Dispatcher.UIThread.Post(
            () =>
            {
                try
                {
                    PlanGrid.ScrollIntoView(row, null);
                }
                catch
                {
                    // Row may not be materialized yet; LoadingRow will refresh class.
                }
            },
            DispatcherPriority.Loaded);
    }

    private void OnPlanGridLoadingRow(object? sender, DataGridRowEventArgs e)
    {
        if (e.Row.DataContext is not RebasePlanRowViewModel row)
        {
            return;
        }

        // Classes are set right away so a reused grid row never shows the previous item's state.
        SyncReplayRowClasses(e.Row, row);

        // The local function captures this grid row and view model, so each subscription updates
        // only its own pair.
        void HandleReplayStateChanged(object? _, PropertyChangedEventArgs args)
        {
            if (args.PropertyName is nameof(RebasePlanRowViewModel.IsReplayCurrent)
                or nameof(RebasePlanRowViewModel.IsReplayDone))
            {
                SyncReplayRowClasses(e.Row, row);
            }
        }

        // The same view model can be loaded again into another grid row. The older handler is
        // removed first so each row keeps one subscription.
        if (_replayRowLinks.TryGetValue(row, out var previous))
        {
            row.PropertyChanged -= previous.Handler;
        }

        row.PropertyChanged += HandleReplayStateChanged;
        _replayRowLinks[row] = (e.Row, HandleReplayStateChanged);
    }

    private void OnPlanGridUnloadingRow(object? sender, DataGridRowEventArgs e)
    {
        if (e.Row.DataContext is not RebasePlanRowViewModel row)
        {
            return;
        }

        // The link is removed only if it points at this grid row. A newer link made when the item
        // loaded into another row stays in place.
        if (_replayRowLinks.TryGetValue(row, out var link) && ReferenceEquals(link.GridRow, e.Row))
        {
            row.PropertyChanged -= link.Handler;
            _replayRowLinks.Remove(row);
        }

        // The classes are cleared so the container does not carry them to the next item it shows.
        e.Row.Classes.Remove("rebaseCurrent");
        e.Row.Classes.Remove("rebaseDone");
    }

    private static void SyncReplayRowClasses(DataGridRow gridRow, RebasePlanRowViewModel row)
    {
        // Current wins: rebaseDone is set only when the row is not current, so a done and current
        // row shows only rebaseCurrent.
        gridRow.Classes.Set("rebaseCurrent", row.IsReplayCurrent);
        gridRow.Classes.Set("rebaseDone", row.IsReplayDone && !row.IsReplayCurrent);
    }

    private void ClearReplayRowLinks()
    {
        foreach (var (row, link) in _replayRowLinks)
        {
            row.PropertyChanged -= link.Handler;
        }

        _replayRowLinks.Clear();
    }

    private void OnPlanGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not RebaseWorkbenchViewModel vm || sender is not DataGrid grid)
        {
            return;
        }

        // Every row is cleared first, then the grid's selected items are marked, so rows
        // deselected in the grid lose their flag.
        foreach (var row in vm.Rows)
        {
            row.IsSelected = false;
        }

        foreach (var row in grid.SelectedItems.OfType<RebasePlanRowViewModel>())
        {
            row.IsSelected = true;
        }
    }

    private void OnPlanGridKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not RebaseWorkbenchViewModel vm || !vm.CanEditPlan)
        {
            return;
        }

        // Exact equality means Alt alone; for example Alt+Shift+Up does not match.
        if (e.KeyModifiers != KeyModifiers.Alt)
        {
            return;
        }

        // A command whose CanExecute is false leaves the key unhandled, so the grid's normal key
        // handling still runs.
        if (e.Key == Key.Up && vm.MoveUpCommand.CanExecute(null))
        {
            vm.MoveUpCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Down && vm.MoveDownCommand.CanExecute(null))
        {
            vm.MoveDownCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Home && vm.MoveTopCommand.CanExecute(null))
        {
            vm.MoveTopCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.End && vm.MoveBottomCommand.CanExecute(null))
        {
            vm.MoveBottomCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnPlanGridPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Every press starts with no pending drag, even one that is rejected below.
        ClearPress();

        if (DataContext is not RebaseWorkbenchViewModel vm || !vm.CanEditPlan
            || sender is not DataGrid grid)
        {
            return;
        }

        // Double-clicks and non-left presses are never drag candidates.
        if (!e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed || e.ClickCount != 1)
        {
            return;
        }

        // Presses on combo boxes, text boxes or buttons inside cells are left to those controls.
        if (IsInteractiveChrome(e.Source))
        {
            return;
        }

        if (e.Source is not Control { DataContext: RebasePlanRowViewModel row })
        {
            return;
        }

        // Merge rows cannot be dragged, and the row must still be in Rows.
        if (vm.Rows.IndexOf(row) < 0 || row.IsMerge)
        {
            return;
        }

        _pressArgs = e;
        _pressPoint = e.GetPosition(grid);
        _pressRow = row;
        _dragStarted = false;
    }

    private async void OnPlanGridPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pressArgs is null || _pressRow is null || _dragStarted
            || DataContext is not RebaseWorkbenchViewModel vm || !vm.CanEditPlan
            || sender is not DataGrid grid)
        {
            return;
        }

        // If the left button is no longer down, the pending press is dropped.
        if (!e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed)
        {
            ClearPress();
            return;
        }

        var position = e.GetPosition(grid);
        var delta = position - _pressPoint;
        if (Math.Abs(delta.X) < DragThreshold && Math.Abs(delta.Y) < DragThreshold)
        {
            return;
        }

        // The index is read when the drag starts, not at press time, so it matches Rows at that
        // moment.
        var sourceIndex = vm.Rows.IndexOf(_pressRow);
        if (sourceIndex < 0)
        {
            ClearPress();
            return;
        }

        // Set before the await so moves during the drag return early.
        _dragStarted = true;
        var data = new DataTransfer();
        data.Add(DataTransferItem.Create(RowIndexFormat, new RebaseRowDrag(sourceIndex)));

        var pressed = _pressArgs;
        try
        {
            // Completes when the drag ends. The finally block then clears the press state however
            // the drag ended.
            await DragDrop.DoDragDropAsync(pressed, data, DragDropEffects.Move);
        }
        catch (Exception)
        {
            // Drag cancelled or not supported on the platform.
        }
        finally
        {
            ClearPress();
        }
    }

    private void OnPlanGridPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        ClearPress();
    }

    private void OnPlanGridPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        ClearPress();
    }

    private void ClearPress()
    {
        _pressArgs = null;
        _pressRow = null;
        _dragStarted = false;
    }

    private static bool IsInteractiveChrome(object? source)
    {
        // Walks up from the pressed element through its visual parents and stops at the DataGrid,
        // so controls outside the grid never count.
        for (var current = source as Visual; current is not null; current = current.GetVisualParent())
        {
            if (current is ComboBox or TextBox or Button)
            {
                return true;
            }

            if (current is DataGrid)
            {
                break;
            }
        }

        return false;
    }

    private void OnPlanGridDragOver(object? sender, DragEventArgs e)
    {
        if (!e.DataTransfer.Contains(RowIndexFormat)
            || DataContext is not RebaseWorkbenchViewModel { CanEditPlan: true })
        {
            // Foreign data, or a plan that cannot be edited, is refused with None and marked
            // handled.
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        e.DragEffects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void OnPlanGridDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not RebaseWorkbenchViewModel vm || !vm.CanEditPlan
            || !e.DataTransfer.Contains(RowIndexFormat))
        {
            return;
        }

        // The payload holds the source index and the target is the row under the pointer. For
        // example, dragging row 5 onto row 2 calls ReorderRow(5, 2). A drop on empty grid space
        // has no row DataContext and does nothing.
        var payload = e.DataTransfer.TryGetValue(RowIndexFormat);
        if (payload is null || e.Source is not Control { DataContext: RebasePlanRowViewModel target })
        {
            return;
        }

        var targetIndex = vm.Rows.IndexOf(target);
        vm.ReorderRow(payload.Index, targetIndex);
        e.Handled = true;
    }

    private void OnCommitDetailsFilesDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not RebaseWorkbenchViewModel model
            || (e.Source as Control) is not { } source)
        {
            return;
        }

        // Finds the DataGridRow that holds the tapped element, or uses the source itself if it is
        // a row.
        if ((source.GetVisualAncestors().OfType<DataGridRow>().FirstOrDefault()
            ?? source as DataGridRow) is { DataContext: RebaseCommitFileRow fileRow })
        {
            // The tapped file is selected before the command's CanExecute is checked.
            model.SelectedDetailRow = fileRow;
            if (!model.CompareInDiffToolCommand.CanExecute(null))
            {
                return;
            }

            // Avalonia may keep pointer capture on the grid after the double-click.
            // Release it so the external diff tool stays in the foreground.
            try
            {
                e.Pointer.Capture(null);
            }
            catch (Exception)
            {
                // Best-effort; pointer may already be released.
            }

            // Background priority runs the command after the current input event finishes.
            // CanExecute is checked again because state may have changed in between.
            Dispatcher.UIThread.Post(
                () =>
                {
                    if (model.CompareInDiffToolCommand.CanExecute(null))
                    {
                        model.CompareInDiffToolCommand.Execute(null);
                    }
                },
                DispatcherPriority.Background);

            e.Handled = true;
        }
    }

    private void OnViewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        if (DataContext is RebaseWorkbenchViewModel vm)
        {
            // Escape anywhere inside the view requests cancel, including from focused text boxes,
            // thanks to the tunnel handler.
            vm.RequestCancel();
            e.Handled = true;
        }
    }

    private void OnPlanDetailsSplitterPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Any release on the splitter counts as a user split, even one with no movement.
        _commitDetailsSplitByUser = true;
    }

    private void OnPlanDetailsGridSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Sizes of zero or less come before measurement and are skipped.
        if (_commitDetailsSplitByUser || e.NewSize.Height <= 0)
        {
            return;
        }

        ApplyDefaultCommitDetailsLayout(e.NewSize.Height);
    }

    /// <summary>
    /// Commit Details defaults to the files grid: heading + eight file rows, with the rest
    /// of the detail panel available for the message.
    /// </summary>
    private void ApplyDefaultCommitDetailsLayout(double availableHeight)
    {
        var denseRow = ReadThemeDouble("MggDenseRowHeight", 18);
        var gridRow = ReadThemeDouble("MggDataGridRowHeight", 24);
        // Measured header + the eight rows.
        var filesPartDefault = gridRow + DefaultCommitFileVisibleRows * denseRow;

        // Heading height comes from the arranged bounds, then the desired size, then font size
        // plus 12 (14 + 12 = 26).
        var headingHeight = CommitDetailsHeading.Bounds.Height;
        if (headingHeight <= 0)
        {
            headingHeight = CommitDetailsHeading.DesiredSize.Height;
        }

        if (headingHeight <= 0)
        {
            headingHeight = ReadThemeDouble("MggHeadingFontSize", 14) + 12;
        }

        const double metaSplitterHeight = 4;
        var layoutRows = CommitDetailsLayoutGrid.RowDefinitions;
        var messageMin = layoutRows[1].MinHeight;
        var metaSplitterHeightActual = AbsoluteRowHeight(layoutRows[2], metaSplitterHeight);
        // With the fallbacks, a 26 heading, a message minimum of 0 and a 4 splitter give 26 + 0 +
        // 4 + 168 = 198.
        var chromeHeight = headingHeight + messageMin + metaSplitterHeightActual + filesPartDefault;

        const double splitterHeight = 4;
        var planRows = PlanDetailsGrid.RowDefinitions;
        var planMin = planRows[0].MinHeight;
        var planSplitterHeight = AbsoluteRowHeight(planRows[1], splitterHeight);
        var detailsMin = planRows[2].MinHeight;
        // Leaves the plan row its minimum plus the splitter. Math.Max keeps the upper bound at
        // least detailsMin, since Math.Clamp throws when min exceeds max.
        var detailsMax = Math.Max(detailsMin, availableHeight - planMin - planSplitterHeight);
        // For example, with height 500, planMin 100 and a splitter of 4, the maximum is 396 and
        // 198 is kept. With height 250 the maximum is 146, so 146 is used, provided detailsMin is
        // at most 146.
        var desired = Math.Clamp(chromeHeight, detailsMin, detailsMax);

        var detailsRow = planRows[2];
        // A change under one unit is skipped so the row height is not rewritten on every small
        // resize.
        if (detailsRow.Height.IsAbsolute
            && Math.Abs(detailsRow.Height.Value - desired) < 1)
        {
            return;
        }

        detailsRow.Height = new GridLength(desired);
    }

    private static double AbsoluteRowHeight(RowDefinition row, double fallback)
    {
        // Star and Auto rows have no fixed value, so the fallback is used.
        return row.Height.IsAbsolute ? row.Height.Value : fallback;
    }

    private double ReadThemeDouble(string key, double fallback)
    {
        // Looks up the key for the current theme variant. A missing or non-double value returns
        // the fallback.
        return this.TryGetResource(key, ActualThemeVariant, out var value) && value is double number
            ? number
            : fallback;
    }
}
