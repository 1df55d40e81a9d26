/*
 * Code-behind for a files panel with two DataGrids, a tree and a search grid, that sends user
 * input to the FilesViewModel in DataContext. It finds the size and modified columns once by their
 * sort member path. It restores their widths from the view model on load, and saves the widths
 * from whichever grid is showing when the view leaves the visual tree. Header clicks become
 * view-model sort toggles instead of grid sorting. A right-click selects a row, and a double tap
 * on a row or Enter opens the selection.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MultiGitGui.App.ViewModels;

namespace MultiGitGui.App.Views;

public partial class FilesView : UserControl
{
    private readonly DataGridTextColumn _treeSizeColumn;
    private readonly DataGridTextColumn _treeModifiedColumn;
    private readonly DataGridTextColumn _searchSizeColumn;
    private readonly DataGridTextColumn _searchModifiedColumn;

    public FilesView()
    {
        InitializeComponent();

        // The columns come from markup, so they can only be looked up after InitializeComponent.
        // Single throws if a grid has zero or several text columns with that path.
        _treeSizeColumn = Column(Tree, nameof(FileTreeNodeViewModel.SizeBytes));
        _treeModifiedColumn = Column(Tree, nameof(FileTreeNodeViewModel.LastWriteTime));
        _searchSizeColumn = Column(SearchGrid, nameof(FileTreeNodeViewModel.SizeBytes));
        _searchModifiedColumn = Column(SearchGrid, nameof(FileTreeNodeViewModel.LastWriteTime));

        // With handledEventsToo, the double tap still reaches this handler after a child control
        // has marked it handled.
        AddHandler(InputElement.DoubleTappedEvent, OnDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        Tree.CellPointerPressed += OnCellPointerPressed;
        SearchGrid.CellPointerPressed += OnCellPointerPressed;
        Tree.KeyDown += OnGridKeyDown;
        SearchGrid.KeyDown += OnGridKeyDown;
        Tree.Sorting += OnSorting;
        SearchGrid.Sorting += OnSorting;
        Loaded += OnLoaded;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private static DataGridTextColumn Column(DataGrid grid, string sortMemberPath)
        => grid.Columns.OfType<DataGridTextColumn>().Single(c => c.SortMemberPath == sortMemberPath);

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not FilesViewModel vm)
        {
            return;
        }

        // Both grids get the same saved pixel widths, so tree and search columns start out equal.
        _treeSizeColumn.Width = new DataGridLength(vm.SavedSizeColumnWidth);
        _treeModifiedColumn.Width = new DataGridLength(vm.SavedModifiedColumnWidth);
        _searchSizeColumn.Width = new DataGridLength(vm.SavedSizeColumnWidth);
        _searchModifiedColumn.Width = new DataGridLength(vm.SavedModifiedColumnWidth);
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (DataContext is not FilesViewModel vm)
        {
            return;
        }

        // Only the visible grid's widths are saved. While searching, resized search columns are
        // stored and any tree column changes are dropped.
        var size = vm.IsSearching ? _searchSizeColumn : _treeSizeColumn;
        var modified = vm.IsSearching ? _searchModifiedColumn : _treeModifiedColumn;
        vm.PersistColumnWidths(size.Width.Value, modified.Width.Value);
    }

    private void OnSorting(object? sender, DataGridColumnEventArgs e)
    {
        // The event is marked handled before the DataContext check, so the grid's own sort is
        // suppressed even without a view model.
        e.Handled = true;
        if (DataContext is not FilesViewModel vm)
        {
            return;
        }

        // Name and RelativePath headers both map to the Name sort. Any other path yields null, and
        // the click changes nothing.
        FilesSortColumn? column = e.Column.SortMemberPath switch
        {
            nameof(FileTreeNodeViewModel.Name) or nameof(FileTreeNodeViewModel.RelativePath) => FilesSortColumn.Name,
            nameof(FileTreeNodeViewModel.SizeBytes) => FilesSortColumn.Size,
            nameof(FileTreeNodeViewModel.LastWriteTime) => FilesSortColumn.Modified,
            _ => null
        };
        if (column is { } sortColumn)
        {
            vm.ToggleSort(sortColumn);
        }
    }

    private void OnCellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        // The row under a right-click becomes the selection.
        if (DataContext is not FilesViewModel vm || e.Row?.DataContext is not FileTreeNodeViewModel node)
        {
            return;
        }

        // A left click returns here and leaves selection to the grid's normal handling.
        if (!e.PointerPressedEventArgs.GetCurrentPoint(e.Row).Properties.IsRightButtonPressed)
        {
            return;
        }

        vm.SelectedNode = node;
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A double tap on a header or on empty grid space finds no row, so only taps inside a row
        // open the selection.
        if (DataContext is not FilesViewModel vm || FindDataRow(e.Source) is null)
        {
            return;
        }

        vm.ActivateSelected();
        e.Handled = true;
    }

    private static DataGridRow? FindDataRow(object? source)
    {
        // The walk climbs visual parents until it reaches a row. A source that is not a Visual
        // gives null at once.
        for (var current = source as Visual; current is not null; current = current.GetVisualParent())
        {
            if (current is DataGridRow row)
            {
                return row;
            }
        }

        return null;
    }

    private void OnGridKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is not Key.Enter)
        {
            return;
        }

        // Enter on a focused toggle button belongs to that toggle, not to the open-action.
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        if (focused is ToggleButton)
        {
            return;
        }

        // Enter is marked handled only when a view model is present; otherwise the grid keeps its
        // default Enter handling.
        if (DataContext is FilesViewModel vm)
        {
            vm.ActivateSelected();
            e.Handled = true;
        }
    }
}
