/*
 * Drives a grid of repository rows with child commit and message rows beneath them. The
 * constructor subscribes the grid events and gives every sortable column its own
 * OverviewHierarchyComparer. OnSorting then sets that comparer's direction, using the per-column
 * direction and last-sorted-column state kept in the fields. Double-tap and Enter activate a
 * repository's Owner or a commit row through the view model's commands. Right-click selects a row,
 * left-click on an "overviewExpanderHit" element toggles a repository, and Left/Right expand,
 * collapse or jump to the parent.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MultiGitGui.App.ViewModels;

namespace MultiGitGui.App.Views;

public partial class OverviewView : UserControl
{
    /// <summary>
    /// Holds only columns whose SortMemberPath matched a known member, so OnSorting ignores any
    /// column missing here.
    /// </summary>
    private readonly Dictionary<DataGridColumn, OverviewHierarchyComparer> _comparers;
    private readonly Dictionary<DataGridColumn, ListSortDirection> _sortDirections;
    /// <summary>
    /// Direction flips only when the same column is sorted twice in a row, so this is compared
    /// against the column being sorted.
    /// </summary>
    private DataGridColumn? _lastSortedColumn;

    public OverviewView()
    {
        _comparers = new Dictionary<DataGridColumn, OverviewHierarchyComparer>();
        _sortDirections = new Dictionary<DataGridColumn, ListSortDirection>();
        // Grid and its Columns exist only after InitializeComponent, so the subscriptions and
        // ConfigureSortComparers must come after it.
        InitializeComponent();
        // handledEventsToo lets double taps that the grid or its cells already marked handled
        // still reach OnDoubleTapped.
        AddHandler(DoubleTappedEvent, OnDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        Grid.CellPointerPressed += OnCellPointerPressed;
        Grid.LoadingRow += OnLoadingRow;
        Grid.Sorting += OnSorting;
        Grid.KeyDown += OnGridKeyDown;
        // Runs once, so columns added to the grid later get no custom comparer.
        ConfigureSortComparers();
    }

    private void ConfigureSortComparers()
    {
        foreach (var column in Grid.Columns)
        {
            // Columns with an empty or unrecognised sort path keep the grid's default sorting.
            if (string.IsNullOrEmpty(column.SortMemberPath) || !TryCreateKeySelector(column.SortMemberPath, out var keySelector, out var valueComparer))
            {
                continue;
            }

            var comparer = new OverviewHierarchyComparer(keySelector, valueComparer);
            // The same instance is stored in _comparers so OnSorting can change its Direction
            // later.
            column.CustomSortComparer = comparer;
            _comparers[column] = comparer;
        }
    }

    /// <summary>
    /// String members get a current-culture, case-insensitive comparer; numeric members and
    /// LastCommitWhen leave valueComparer null.
    /// </summary>
    private static bool TryCreateKeySelector(string sortMemberPath, out Func<RepositoryStatusViewModel, object?> keySelector, out System.Collections.IComparer? valueComparer)
    {
        valueComparer = null;
        switch (sortMemberPath)
        {
            case nameof(RepositoryStatusViewModel.DisplayName):
                keySelector = row => row.DisplayName;
                valueComparer = System.StringComparer.CurrentCultureIgnoreCase;
                return true;
            case nameof(RepositoryStatusViewModel.BranchLabel):
                keySelector = row => row.BranchLabel;
                valueComparer = System.StringComparer.CurrentCultureIgnoreCase;
                return true;
            case nameof(RepositoryStatusViewModel.UpstreamLabel):
                keySelector = row => row.UpstreamLabel;
                valueComparer = System.StringComparer.CurrentCultureIgnoreCase;
                return true;
            case nameof(RepositoryStatusViewModel.Ahead):
                keySelector = row => row.Ahead;
                return true;
            case nameof(RepositoryStatusViewModel.Behind):
                keySelector = row => row.Behind;
                return true;
            case nameof(RepositoryStatusViewModel.StagedCount):
                keySelector = row => row.StagedCount;
                return true;
            case nameof(RepositoryStatusViewModel.UnstagedCount):
                keySelector = row => row.UnstagedCount;
                return true;
            case nameof(RepositoryStatusViewModel.UntrackedCount):
                keySelector = row => row.UntrackedCount;
                return true;
            case nameof(RepositoryStatusViewModel.ConflictCount):
                keySelector = row => row.ConflictCount;
                return true;
            case nameof(RepositoryStatusViewModel.StashCount):
                keySelector = row => row.StashCount;
                return true;
            case nameof(RepositoryStatusViewModel.LastCommitSummary):
                keySelector = row => row.LastCommitSummary;
                valueComparer = System.StringComparer.CurrentCultureIgnoreCase;
                return true;
            case nameof(RepositoryStatusViewModel.LastCommitAuthor):
                keySelector = row => row.LastCommitAuthor;
                valueComparer = System.StringComparer.CurrentCultureIgnoreCase;
                return true;
            case nameof(RepositoryStatusViewModel.LastCommitWhen):
                keySelector = row => row.LastCommitWhen;
                return true;
            default:
                // The selector is null on a false return, and the caller skips the column before
                // using it.
                keySelector = null!;
                return false;
        }
    }

    private void OnSorting(object? sender, EventArgs e)
    {
        if (e is not DataGridColumnEventArgs args || !_comparers.TryGetValue(args.Column, out var comparer))
        {
            return;
        }

        // Example: the first sort of Ahead gives Ascending, and a second sort of Ahead gives
        // Descending. If Branch is sorted in between, Ahead restarts at Ascending, because
        // _lastSortedColumn no longer matches.
        var direction = _lastSortedColumn == args.Column && _sortDirections.TryGetValue(args.Column, out var previousDirection) && previousDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;
        // Direction goes on the shared comparer instance that the column uses as its
        // CustomSortComparer.
        comparer.Direction = direction;
        _sortDirections[args.Column] = direction;
        _lastSortedColumn = args.Column;
    }

    private void OnLoadingRow(object? sender, DataGridRowEventArgs e)
    {
        if (e.Row.DataContext is not OverviewRowViewModel row)
        {
            return;
        }

        // Set both adds and removes the class, so a row reused for a different kind of item loses
        // a class it no longer fits.
        e.Row.Classes.Set("overviewCommit", row.IsCommitRow);
        e.Row.Classes.Set("overviewMessage", row.IsMessageRow);
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not OverviewViewModel vm)
        {
            return;
        }

        // Repository rows are checked first. A double tap on a message row matches neither case
        // and stays unhandled.
        if (FindRepositoryRow(e.Source) is { } repositoryRow)
        {
            vm.ActivateCommand.Execute(repositoryRow.Owner);
            e.Handled = true;
            return;
        }

        if (FindCommitRow(e.Source) is { } commitRow)
        {
            vm.ActivateUnpushedCommitCommand.Execute(commitRow);
            e.Handled = true;
        }
    }

    private static OverviewRepositoryRowViewModel? FindRepositoryRow(object? source)
    {
        // Walks up from the tapped element to the first enclosing DataGridRow. If that row holds
        // another row type, the walk continues upward and normally ends with null.
        for (var visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is DataGridRow && visual.DataContext is OverviewRepositoryRowViewModel row)
            {
                return row;
            }
        }

        return null;
    }

    private static OverviewCommitRowViewModel? FindCommitRow(object? source)
    {
        for (var visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is DataGridRow && visual.DataContext is OverviewCommitRowViewModel row)
            {
                return row;
            }
        }

        return null;
    }

    private void OnCellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        // A right press selects the row in the grid and in the view model, then returns without
        // any expander handling.
        if (e.Row?.DataContext is OverviewRowViewModel row && e.PointerPressedEventArgs.GetCurrentPoint(e.Row).Properties.IsRightButtonPressed)
        {
            Grid.SelectedItem = row;
            if (DataContext is OverviewViewModel vm)
            {
                vm.SelectedSlot = row;
            }

            return;
        }

        // Expansion toggles only for a repository row that has children, with the left button,
        // when the press lands inside an element carrying the "overviewExpanderHit" class. Any
        // other press is left to the grid.
        if (e.Row?.DataContext is not OverviewRepositoryRowViewModel repositoryRow || !repositoryRow.HasChildren || !e.PointerPressedEventArgs.GetCurrentPoint(e.Row).Properties.IsLeftButtonPressed || !IsExpanderHit(e.PointerPressedEventArgs.Source))
        {
            return;
        }

        repositoryRow.ToggleExpanded();
        // Marking the press handled stops the grid from processing this expander click further.
        e.PointerPressedEventArgs.Handled = true;
    }

    private static bool IsExpanderHit(object? source)
    {
        for (var visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is StyledElement element && element.Classes.Contains("overviewExpanderHit"))
            {
                return true;
            }
        }

        return false;
    }

    private void OnGridKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys act on the view model's SelectedSlot, not on Grid.SelectedItem, and do nothing when
        // no slot is selected.
        if (DataContext is not OverviewViewModel vm || vm.SelectedSlot is not { } selectedSlot)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Enter when selectedSlot is OverviewRepositoryRowViewModel repositoryRow:
                vm.ActivateCommand.Execute(repositoryRow.Owner);
                e.Handled = true;
                return;
            case Key.Enter when selectedSlot is OverviewCommitRowViewModel commitRow:
                vm.ActivateUnpushedCommitCommand.Execute(commitRow);
                e.Handled = true;
                return;
            // Right only expands a collapsed repository that has children. Any other Right press
            // is left unhandled.
            case Key.Right when selectedSlot is OverviewRepositoryRowViewModel { HasChildren: true, IsExpanded: false } repositoryRow:
                repositoryRow.ToggleExpanded();
                e.Handled = true;
                return;
            case Key.Left:
                if (selectedSlot is OverviewRepositoryRowViewModel { IsExpanded: true } expandedRow)
                {
                    expandedRow.ToggleExpanded();
                    e.Handled = true;
                    return;
                }

                // Example: Left on a commit row under an expanded repository selects that
                // repository's row, matched by the same Owner reference. It then collapses the
                // repository, so the child rows disappear.
                if (selectedSlot is not null && !selectedSlot.IsRepositoryRow && selectedSlot.Owner.HasChildren)
                {
                    vm.SelectedSlot = vm.Slots.FirstOrDefault(slot => slot.IsRepositoryRow && ReferenceEquals(slot.Owner, selectedSlot.Owner));
                    if (selectedSlot.Owner.IsExpanded)
                    {
                        selectedSlot.Owner.ToggleExpanded();
                    }

                    e.Handled = true;
                }

                // A Left press that matches neither case stays unhandled for the grid's own key
                // handling.
                break;
        }
    }
}
