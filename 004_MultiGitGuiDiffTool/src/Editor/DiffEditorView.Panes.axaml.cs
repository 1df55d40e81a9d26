using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using MultiGitGui.Core.Editor;
using MultiGitGui.Ui.Controls;

namespace MultiGitGui.DiffTool.Editor;

public partial class DiffEditorView : UserControl
{
    /// <summary>Set while the code moves the horizontal scroll bar, so the echo is not written back.</summary>
    private bool _updatingHScroll;

    private DiffEditorViewModel? _subscribed;

    /// <summary>The pane that leads scrolling and reveals: the inline pane in inline view, else the left pane.</summary>
    private AlignedDiffView? PrimaryPane => ViewModel?.InlineView == true ? InlinePane : LeftPane;

    /// <summary>True once there is a view model and the leading pane has been laid out.</summary>
    internal bool IsReadyForDisplay => ViewModel is not null && PrimaryPane is { Bounds.Height: > 0 };

    /// <summary>
    /// Moves the view-model subscriptions to the current DataContext; runs on every attach and
    /// again whenever the DataContext changes.
    /// </summary>
    private void SubscribeScroll()
    {
        DataContextChanged -= OnDataContextChangedResubscribe;
        DataContextChanged += OnDataContextChangedResubscribe;
        if (ReferenceEquals(_subscribed, ViewModel))
            return;

        if (_subscribed is { } old)
        {
            old.PropertyChanged -= OnPropertyChanged;
            old.PropertyChanged -= OnViewModelPropertyChanged;
            old.ScrollRequested -= OnScrollRequested;
            old.NavigateRevealRequested -= OnNavigateRevealRequested;
            old.WordLevelSpansUpdated -= InvalidatePanes;
        }

        _subscribed = ViewModel;
        if (_subscribed is { } vm)
        {
            vm.PropertyChanged += OnPropertyChanged;
            vm.PropertyChanged += OnViewModelPropertyChanged;
            vm.ScrollRequested += OnScrollRequested;
            vm.NavigateRevealRequested += OnNavigateRevealRequested;
            vm.WordLevelSpansUpdated += InvalidatePanes;
        }

        foreach (var pane in new[] { LeftPane, RightPane, InlinePane })
        {
            pane.PropertyChanged -= OnPaneScrolled;
            pane.PropertyChanged += OnPaneScrolled;
        }
    }

    private void OnDataContextChangedResubscribe(object? sender, EventArgs e)
    {
        SubscribeScroll();
        InjectClipboard();
        WirePaneClipboard();
        UpdateToolbarStripClasses();
        RecalculateScrollBars();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(DiffEditorViewModel.IsSearchOpen) when ViewModel is { IsSearchOpen: true }:
                FocusSearchBox();
                break;
            case nameof(DiffEditorViewModel.IsGoToLineOpen) when ViewModel is { IsGoToLineOpen: true }:
                FocusGoToLineBox();
                break;
            case nameof(DiffEditorViewModel.CommandStripDensity):
                UpdateToolbarStripClasses();
                break;
        }
    }

    private void OnPaneScrolled(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == AlignedDiffView.ScrollYProperty || e.Property == Visual.BoundsProperty)
        {
            UpdateLocatorViewport();
            RecalculateScrollBars();
        }
    }

    private void InvalidatePanes()
    {
        LeftPane.InvalidateVisual();
        RightPane.InvalidateVisual();
        InlinePane.InvalidateVisual();
        UpdateLineDiffBar();
    }

    /// <summary>Hands the platform clipboard to the view model once the view has a top level.</summary>
    private void InjectClipboard()
    {
        if (ViewModel is { } vm && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            vm.Clipboard = new AvaloniaClipboard(clipboard);
    }

    /// <summary>
    /// The panes copy through the view model, so copied text goes to the same clipboard, and tint
    /// rows by its row kinds.
    /// </summary>
    private void WirePaneClipboard()
    {
        if (ViewModel is not { } vm)
            return;
        LeftPane.ShownKind = vm.ShownKind;
        RightPane.ShownKind = vm.ShownKind;
        LeftPane.CopyTextAsync = vm.CopyPaneText;
        RightPane.CopyTextAsync = vm.CopyPaneText;
        InlinePane.CopyTextAsync = vm.CopyPaneText;
        LeftPane.OppositePane = RightPane;
        RightPane.OppositePane = LeftPane;
        InlinePane.OppositePane = InlinePane;
    }

    /// <summary>
    /// Each pane gets its own menu; before it opens, the view model selects the block under the
    /// pointer so the commands act on it.
    /// </summary>
    private void WirePaneContextMenus()
    {
        if (LeftPane.ContextMenu is not null)
            return;
        LeftPane.ContextMenu = BuildPaneMenu();
        RightPane.ContextMenu = BuildPaneMenu();
        InlinePane.ContextMenu = BuildPaneMenu();
        LeftPane.ContextMenuPrepareRequested += (_, viewLine) => ViewModel?.PreparePaneContextMenu(DiffEditSide.Left, viewLine);
        RightPane.ContextMenuPrepareRequested += (_, viewLine) => ViewModel?.PreparePaneContextMenu(DiffEditSide.Right, viewLine);
        InlinePane.ContextMenuPrepareRequested += (_, viewLine) => ViewModel?.PrepareInlinePaneContextMenu(viewLine);
    }

    private ContextMenu BuildPaneMenu()
    {
        MenuItem Item(string key, string command)
        {
            var item = new MenuItem { Header = MultiGitGui.Ui.Localization.Loc.Get(key) };
            item.Bind(MenuItem.CommandProperty, new Avalonia.Data.Binding(command));
            return item;
        }

        return new ContextMenu
        {
            Items =
            {
                Item("DiffEditorCopy", nameof(DiffEditorViewModel.CopyCommand)),
                Item("DiffEditorCut", nameof(DiffEditorViewModel.CutCommand)),
                Item("DiffEditorPaste", nameof(DiffEditorViewModel.PasteCommand)),
                new Separator(),
                Item("DiffEditorUseThis", nameof(DiffEditorViewModel.ContextUseThisCommand)),
                Item("DiffEditorUseOther", nameof(DiffEditorViewModel.ContextUseOtherCommand)),
                Item("DiffEditorUseBothThisFirst", nameof(DiffEditorViewModel.ContextUseBothFirstCommand)),
                Item("DiffEditorUseBothOtherFirst", nameof(DiffEditorViewModel.ContextUseBothLastCommand)),
                Item("DiffEditorUseWholeOtherFile", nameof(DiffEditorViewModel.ContextUseWholeOtherFileCommand)),
                new Separator(),
                Item("DiffEditorMark", nameof(DiffEditorViewModel.ContextMarkThisCommand)),
                Item("DiffEditorUnmark", nameof(DiffEditorViewModel.ContextUnmarkThisCommand)),
            },
        };
    }

    private void WireLocator()
    {
        Locator.ScrollToViewLine -= OnLocatorScrollToViewLine;
        Locator.ScrollToViewLine += OnLocatorScrollToViewLine;
        UpdateLocatorViewport();
    }

    private void OnLocatorScrollToViewLine(int viewLine)
    {
        LeftPane.ScrollIntoView(viewLine, 0, false);
        UpdateLocatorViewport();
    }

    private void WireLineDiffBar()
    {
        foreach (var pane in new[] { LeftPane, RightPane })
        {
            pane.HoverViewLineChanged -= OnHoverViewLineChanged;
            pane.HoverViewLineChanged += OnHoverViewLineChanged;
        }

        UpdateLineDiffBar();
    }

    private void OnHoverViewLineChanged(object? sender, EventArgs e) => UpdateLineDiffBar();

    /// <summary>Icon-only density hides the button labels through the strip's style class.</summary>
    private void UpdateToolbarStripClasses()
    {
        ToolbarStrip.Classes.Set("iconOnly", ViewModel is { ShowToolbarLabels: false });
    }

    private void OnScrollRequested(DiffEditorViewModel.DiffEditorRevealRequest request)
    {
        if (ViewModel is not { } vm || request.RenderRow < 0 || request.RenderRow >= vm.Rows.Count)
            return;
        var viewLine = vm.Rows[request.RenderRow].SessionIndex;
        if (vm.InlineView && vm.TryGetInlineDisplayLineForSource(viewLine, out var displayLine))
            InlinePane.ScrollIntoView(displayLine, request.Column ?? 0, request.Column is not null);
        else
            ScrollPrimaryIntoView(viewLine, request.Column);
        UpdateLocatorViewport();
    }

    private void OnNavigateRevealRequested(int renderRow)
    {
        if (ViewModel is not { } vm || renderRow < 0 || renderRow >= vm.Rows.Count)
            return;
        var viewLine = vm.Rows[renderRow].SessionIndex;
        if (vm.InlineView && vm.TryGetInlineDisplayLineForSource(viewLine, out var displayLine))
            InlinePane.ScrollToNavigateReveal(displayLine);
        else
            LeftPane.ScrollToNavigateReveal(viewLine);
        UpdateLocatorViewport();
    }

    /// <summary>The right pane follows through the shared vertical offset.</summary>
    private void ScrollPrimaryIntoView(int viewLine, int? column = null)
    {
        LeftPane.ScrollIntoView(viewLine, column ?? 0, column is not null);
    }

    /// <summary>
    /// The bar spans the widest pane's reachable scroll and hides when lines wrap or nothing is
    /// wider than the pane.
    /// </summary>
    private void RecalculateScrollBars()
    {
        if (ViewModel is not { } vm)
            return;
        var panes = vm.InlineView ? new[] { InlinePane } : new[] { LeftPane, RightPane };
        var max = panes.Max(pane => pane.MaxScrollX());
        var viewport = panes.Min(pane => Math.Max(1, pane.Bounds.Width - pane.GutterWidth));
        _updatingHScroll = true;
        try
        {
            HScroll.Maximum = Math.Max(0, max);
            HScroll.ViewportSize = viewport;
            HScroll.Value = Math.Clamp(vm.HScrollOffset, 0, HScroll.Maximum);
            HScroll.IsVisible = !vm.WordWrap && max > 0;
        }
        finally
        {
            _updatingHScroll = false;
        }
    }

    private void UpdateLocatorViewport()
    {
        if (ViewModel is not { } vm)
            return;
        Locator.Session = vm.Session;
        if (LeftPane.Bounds.Height <= 0)
            return;
        Locator.FirstVisibleViewLine = LeftPane.ViewLineAtScrollTop();
        Locator.LastVisibleViewLine = LeftPane.ViewLineAtViewportBottom();
    }

    /// <summary>A hovered line wins over the caret line.</summary>
    private void UpdateLineDiffBar()
    {
        if (ViewModel is not { } vm)
            return;
        LineDiff.WordLevel = vm.WordLevelDiff;
        LineDiff.Session = vm.Session;
        LineDiff.ViewLine = LeftPane.HoverViewLine ?? RightPane.HoverViewLine ?? vm.Selection.Caret.ViewLine;
    }
}
