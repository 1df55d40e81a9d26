/*
 * Code-behind for a diff control that takes a DiffViewModel from its DataContext, builds an edit
 * session and one shared AlignedSelection from it, and hands both to either the left and right
 * panes (side-by-side) or the single unified pane. View-model events drive the work: a data change
 * rebuilds everything, a search change repaints, and reload start and end save and then restore
 * the caret and scroll offset. Pane and scrollbar property changes keep the two side-by-side panes
 * scrolled together. The _suppressScrollSync flag stops those writes from echoing back. A restore
 * or first-difference reveal that arrives before a pane has height waits for a size change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using MultiGitGui.Core.Editor;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.SyntaxHighlighting;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.ViewModels;

namespace MultiGitGui.Ui.Views;

public partial class DiffView : UserControl
{
    private const double RowHeight = 22.0;

    /// <summary>
    /// Compared by reference with DataContext, so assigning the same view model again does not
    /// resubscribe or rebuild.
    /// </summary>
    private DiffViewModel? _boundViewModel;
    /// <summary>
    /// Built by the view model on each rebuild and given to every pane; null when the view model
    /// provides no session.
    /// </summary>
    private DiffEditSession? _session;
    /// <summary>
    /// One selection object is shared by all panes, so caret and block selection stay aligned
    /// between sides.
    /// </summary>
    private AlignedSelection? _selection;
    /// <summary>
    /// True while this view writes a scroll value itself; the property-change handlers then return
    /// early, so the write does not bounce back between panes and bars.
    /// </summary>
    private bool _suppressScrollSync;

    public bool ShowToolbar
    {
        get => GetValue(ShowToolbarProperty);
        set => SetValue(ShowToolbarProperty, value);
    }

    public System.Windows.Input.ICommand? DiscardHunkCommand
    {
        get => GetValue(DiscardHunkCommandProperty);
        set => SetValue(DiscardHunkCommandProperty, value);
    }

    public System.Windows.Input.ICommand? DiscardLinesCommand
    {
        get => GetValue(DiscardLinesCommandProperty);
        set => SetValue(DiscardLinesCommandProperty, value);
    }
    /// <summary>File line (1-based) at the caret, captured before a worktree reload.</summary>
    private int _restoreFileLine = -1;
    /// <summary>
    /// Captured together with _restoreFileLine. -1 means no offset was saved, and
    /// RestoreScrollAndReveal then leaves ScrollY unchanged.
    /// </summary>
    private double _restoreScrollY = -1;

    /// <summary>Pending restore deferred until pane bounds are known (was 0×0 at WorktreeReloaded).</summary>
    private int _pendingRestoreViewLine = -1;
    /// <summary>
    /// Both fields hold -1 when nothing is pending. ApplyPendingRestoreIfReady reads them and then
    /// resets them.
    /// </summary>
    private double _pendingRestoreScrollY = -1;

    public DiffView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        LocatorBar.ScrollToViewLine += OnLocatorScrollToViewLine;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (!ReferenceEquals(_boundViewModel, DataContext))
        {
            // The old view model is detached before the reference is replaced; otherwise its
            // events would keep reaching this view after the switch.
            UnsubscribeAll();
            // Any DataContext that is not a DiffViewModel leaves this null, and SubscribeAll and
            // RebuildSession then do nothing.
            _boundViewModel = DataContext as DiffViewModel;
            SubscribeAll();
            RebuildSession();
        }
    }

    private void SubscribeAll()
    {
        if (_boundViewModel is not { } vm) return;
        vm.DataChanged += OnDataChanged;
        vm.ScrollToRowRequested += OnScrollToRowRequested;
        vm.SearchHighlightsChanged += OnSearchHighlightsChanged;
        vm.RevealFirstDifferenceRequested += OnRevealFirstDifferenceRequested;
        vm.WorktreeReloadStarting += OnWorktreeReloadStarting;
        vm.WorktreeReloaded += OnWorktreeReloaded;
    }

    private void UnsubscribeAll()
    {
        if (_boundViewModel is { } vm)
        {
            vm.DataChanged -= OnDataChanged;
            vm.ScrollToRowRequested -= OnScrollToRowRequested;
            vm.SearchHighlightsChanged -= OnSearchHighlightsChanged;
            vm.RevealFirstDifferenceRequested -= OnRevealFirstDifferenceRequested;
            vm.WorktreeReloadStarting -= OnWorktreeReloadStarting;
            vm.WorktreeReloaded -= OnWorktreeReloaded;
        }
        // Pane handlers are detached here too, so the next rebuild does not attach them a second
        // time.
        UnsubscribePaneEvents();
    }

    private void OnDataChanged(object? sender, EventArgs e)
    {
        RebuildSession();
    }

    /// <summary>
    /// In-place refresh of the per-row search-hit spans when the host
    /// fires <see cref="DiffViewModel.SearchHighlightsChanged"/>. The
    /// session and the panes survive — the panes are repainted and read
    /// the rows' updated span collections on the next render.
    /// </summary>
    private void OnSearchHighlightsChanged(object? sender, EventArgs e)
    {
        if (_session is null || _boundViewModel is null) return;
        // In a worktree session no spans are copied into the rows; the panes are only repainted.
        if (_boundViewModel.UsesWorktreeSession)
        {
            LeftPane?.InvalidateVisual();
            RightPane?.InvalidateVisual();
            UnifiedPane?.InvalidateVisual();
            return;
        }
        if (_boundViewModel.SideBySide)
        {
            // Session rows and view-model rows are paired by index, and the loop stops at the
            // shorter list. A side with no line gets an empty span array.
            for (int i = 0; i < _session.Rows.Count && i < _boundViewModel.SideBySideRows.Count; i++)
            {
                var sbs = _boundViewModel.SideBySideRows[i];
                var fileRow = _session.Rows[i];
                fileRow.LeftSearchSpans = sbs.Left?.SearchSpans
                    ?? System.Collections.Immutable.ImmutableArray<InlineSpan>.Empty;
                fileRow.RightSearchSpans = sbs.Right?.SearchSpans
                    ?? System.Collections.Immutable.ImmutableArray<InlineSpan>.Empty;
            }
        }
        else
        {
            // Unified mode has one text per row, so the same spans go to both sides of the session
            // row.
            for (int i = 0; i < _session.Rows.Count && i < _boundViewModel.Rows.Count; i++)
            {
                var unified = _boundViewModel.Rows[i];
                var fileRow = _session.Rows[i];
                fileRow.LeftSearchSpans = unified.SearchSpans;
                fileRow.RightSearchSpans = unified.SearchSpans;
            }
        }
        LeftPane?.InvalidateVisual();
        RightPane?.InvalidateVisual();
        UnifiedPane?.InvalidateVisual();
    }

    private void RebuildSession()
    {
        if (_boundViewModel is not { } vm) return;

        // This must run before _session and _selection are replaced, because it also removes the
        // handlers attached to the old session and selection.
        UnsubscribePaneEvents();

        _session = vm.BuildSessionForView();
        // No selection exists without a session. The panes then keep whatever selection they
        // already had.
        _selection = _session is null ? null : new AlignedSelection(_session);
        if (_selection is not null)
            _selection.Changed += OnSelectionChanged;

        Func<string, System.Threading.Tasks.Task> copyCallback = vm.CopyViaHostAsync;

        // There are three layouts. In side-by-side, the left pane is always read-only. A worktree
        // session uses the unified pane on the Right side and shows ghost lines. Any other unified
        // diff uses the Left side, read-only, without ghost lines.
        if (vm.SideBySide)
        {
            SetPaneSession(LeftPane, _session, _selection, DiffEditSide.Left, copyCallback, true);
            SetPaneSession(RightPane, _session, _selection, DiffEditSide.Right, copyCallback, vm.RightPaneIsReadOnly);
            SubscribePaneEvents();
        }
        else if (vm.UsesWorktreeSession)
        {
            SetPaneSession(UnifiedPane, _session, _selection, DiffEditSide.Right, copyCallback, vm.UnifiedPaneIsReadOnly);
            if (UnifiedPane is not null) UnifiedPane.ShowGhostLines = true;
            SubscribePaneEvents();
        }
        else
        {
            SetPaneSession(UnifiedPane, _session, _selection, DiffEditSide.Left, copyCallback, true);
            if (UnifiedPane is not null) UnifiedPane.ShowGhostLines = false;
            SubscribePaneEvents();
        }

        // Syntax colours follow the language of the document's first file.
        var language = SyntaxLanguageDetector.Detect(vm.Document?.Files.FirstOrDefault()?.Path ?? string.Empty);
        // The language is set on all three panes whatever the layout, so switching layout later
        // needs no new detection.
        UnifiedPane.SyntaxLanguage = language;
        LeftPane.SyntaxLanguage = language;
        RightPane.SyntaxLanguage = language;

        // These steps run after every pane has its session, because they read pane state and the
        // new selection.
        WireOppositePanes();
        PushBlockToViewModel();
        UpdateLocatorViewport();
        UpdateLineDiffBar();
        UpdateHScrollBars();

        // The hunk bar follows the pane that drives vertical scroll: the left pane in
        // side-by-side, otherwise the unified pane.
        if (vm.SideBySide)
            UpdateFloatingHunkBar(LeftPane?.ScrollY ?? 0);
        else
            UpdateFloatingHunkBar(UnifiedPane?.ScrollY ?? 0);
    }

    private static void SetPaneSession(AlignedDiffView pane, DiffEditSession session, AlignedSelection? selection,
        DiffEditSide side, Func<string, System.Threading.Tasks.Task> copyCallback, bool isReadOnly)
    {
        pane.Session = session;
        pane.Side = side;
        pane.IsReadOnly = isReadOnly;
        pane.CopyTextAsync = copyCallback;
        // When there is no selection, the pane keeps the Selection it already had.
        if (selection is not null)
            pane.Selection = selection;
    }

    private void OnWorktreeReloadStarting(object? sender, EventArgs e)
    {
        // Only a caret that falls inside the current rows is saved. Its row's right index is
        // stored 1-based, so RightIndex 41 becomes 42, and a row without one gives 0.
        if (_session is { } session && _selection is { } sel
            && sel.Caret.ViewLine >= 0 && sel.Caret.ViewLine < session.Rows.Count)
        {
            var row = session.Rows[sel.Caret.ViewLine];
            _restoreFileLine = (row.RightIndex ?? -1) + 1;
            _restoreScrollY = CurrentWorktreePane()?.ScrollY ?? -1;
        }
        else
        {
            _restoreFileLine = -1;
            _restoreScrollY = -1;
        }
    }

    private void OnWorktreeReloaded(object? sender, EventArgs e)
    {
        // Nothing valid was captured, so both fields are reset and nothing is restored.
        if (_session is not { } session || _restoreFileLine < 0)
        {
            _restoreFileLine = -1;
            _restoreScrollY = -1;
            return;
        }

        // The values are copied and the fields cleared before the pane and line lookups. A failed
        // lookup below then cannot leave stale values for the next reload.
        int targetFile = _restoreFileLine;
        double targetScrollY = _restoreScrollY;
        _restoreFileLine = -1;
        _restoreScrollY = -1;

        var pane = CurrentWorktreePane();
        if (pane is null) return;

        // -1 means the saved file line no longer exists in the rebuilt session, so the caret and
        // scroll stay where the reload left them.
        int viewLine = WorktreeViewLineForFileLine(session, targetFile);
        if (viewLine < 0) return;

        ApplyRestoredWorktreePosition(pane, viewLine, targetScrollY);
    }

    /// <summary>
    /// Maps a 1-based worktree file line to a view-line index using row metadata
    /// (insertion/hunk placeholders after the line do not shift the result).
    /// </summary>
    internal static int WorktreeViewLineForFileLine(DiffEditSession session, int fileLine1Based)
    {
        for (int i = 0; i < session.Rows.Count; i++)
        {
            var row = session.Rows[i];
            if (row.RightIndex is int rightIndex && rightIndex == fileLine1Based - 1)
                return i;
        }

        return -1;
    }

    private void ApplyRestoredWorktreePosition(AlignedDiffView pane, int viewLine, double scrollY)
    {
        // The caret moves at once, even when scrolling has to wait, so the selection is right as
        // soon as the reload finishes.
        _selection?.PressBody(DiffEditSide.Right, new ViewPosition(viewLine, 0));

        if (pane.Bounds.Height <= 0)
        {
            // Pane not laid out yet; wait for SizeChanged.
            _pendingRestoreViewLine = viewLine;
            _pendingRestoreScrollY = scrollY;
            return;
        }

        // Any older pending restore is dropped so it cannot override this one on a later resize.
        _pendingRestoreViewLine = -1;
        _pendingRestoreScrollY = -1;
        RestoreScrollAndReveal(pane, viewLine, scrollY);
    }

    /// <summary>
    /// Returns true when the row is not fully inside the viewport. For viewLine 10 and rowHeight 22
    /// the row spans 220–242: scrollY 200 with height 100 shows it (false), while scrollY 230 cuts
    /// off its top (true). A viewport with no height returns false, and a negative line is treated
    /// as 0.
    /// </summary>
    internal static bool WorktreeRestoreNeedsReveal(int viewLine, double scrollY, double viewportHeight, double rowHeight)
    {
        if (viewportHeight <= 0) return false;
        double rowTop = Math.Max(0, viewLine) * rowHeight;
        return rowTop < scrollY || rowTop + rowHeight > scrollY + viewportHeight;
    }

    private static void RestoreScrollAndReveal(
        AlignedDiffView pane, int viewLine, double scrollY)
    {
        // A negative offset means none was saved, so the current scroll is kept.
        if (scrollY >= 0)
            pane.ScrollY = scrollY;
        double viewportHeight = pane.Bounds.Height;
        double rowHeight = RowHeight;
        // The check reads pane.ScrollY back rather than using scrollY, so it tests the value the
        // pane actually holds after the assignment.
        if (WorktreeRestoreNeedsReveal(viewLine, pane.ScrollY, viewportHeight, rowHeight))
            pane.ScrollIntoView(viewLine, 0, revealHScroll: false);
        pane.Focus();
        pane.InvalidateVisual();
    }

    private void WireOppositePanes()
    {
        if (LeftPane is not null && RightPane is not null)
        {
            LeftPane.OppositePane = RightPane;
            RightPane.OppositePane = LeftPane;
        }
        if (UnifiedPane is not null)
        {
            // Unified mode: the pane is its own opposite.
            UnifiedPane.OppositePane = UnifiedPane;
        }
    }

    /// <summary>
    /// This must stay the exact mirror of UnsubscribePaneEvents, or a rebuild would leave handlers
    /// attached twice.
    /// </summary>
    private void SubscribePaneEvents()
    {
        if (UnifiedPane is not null)
        {
            UnifiedPane.PropertyChanged += OnPanePropertyChanged;
            UnifiedPane.SizeChanged += OnPaneSizeChanged;
            UnifiedPane.HoverViewLineChanged += OnLineDiffSourceChanged;
        }
        if (LeftPane is not null)
        {
            LeftPane.PropertyChanged += OnPanePropertyChanged;
            LeftPane.SizeChanged += OnPaneSizeChanged;
            LeftPane.HoverViewLineChanged += OnLineDiffSourceChanged;
        }
        if (RightPane is not null)
        {
            RightPane.PropertyChanged += OnPanePropertyChanged;
            RightPane.SizeChanged += OnPaneSizeChanged;
            RightPane.HoverViewLineChanged += OnLineDiffSourceChanged;
        }
        if (UnifiedHScroll is not null) UnifiedHScroll.PropertyChanged += OnHScrollPropertyChanged;
        if (LeftHScroll is not null) LeftHScroll.PropertyChanged += OnHScrollPropertyChanged;
        if (RightHScroll is not null) RightHScroll.PropertyChanged += OnHScrollPropertyChanged;
    }

    private void OnPaneSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateLocatorViewport();
        UpdateHScrollBars();
        // A pane's first real height also completes any restore deferred by
        // ApplyRestoredWorktreePosition.
        ApplyPendingRestoreIfReady();
    }

    private void ApplyPendingRestoreIfReady()
    {
        // Nothing happens until a restore is pending and the worktree pane has non-zero height.
        // Until then the pending values stay stored for the next size change.
        if (_pendingRestoreViewLine < 0) return;
        var pane = CurrentWorktreePane();
        if (pane is null || pane.Bounds.Height <= 0) return;

        int viewLine = _pendingRestoreViewLine;
        double scrollY = _pendingRestoreScrollY;
        _pendingRestoreViewLine = -1;
        _pendingRestoreScrollY = -1;
        RestoreScrollAndReveal(pane, viewLine, scrollY);
    }

    private void UnsubscribePaneEvents()
    {
        if (UnifiedPane is not null)
        {
            UnifiedPane.PropertyChanged -= OnPanePropertyChanged;
            UnifiedPane.SizeChanged -= OnPaneSizeChanged;
            UnifiedPane.HoverViewLineChanged -= OnLineDiffSourceChanged;
        }
        if (LeftPane is not null)
        {
            LeftPane.PropertyChanged -= OnPanePropertyChanged;
            LeftPane.SizeChanged -= OnPaneSizeChanged;
            LeftPane.HoverViewLineChanged -= OnLineDiffSourceChanged;
        }
        if (RightPane is not null)
        {
            RightPane.PropertyChanged -= OnPanePropertyChanged;
            RightPane.SizeChanged -= OnPaneSizeChanged;
            RightPane.HoverViewLineChanged -= OnLineDiffSourceChanged;
        }
        if (UnifiedHScroll is not null) UnifiedHScroll.PropertyChanged -= OnHScrollPropertyChanged;
        if (LeftHScroll is not null) LeftHScroll.PropertyChanged -= OnHScrollPropertyChanged;
        if (RightHScroll is not null) RightHScroll.PropertyChanged -= OnHScrollPropertyChanged;
        if (_session is not null) _session.Changed -= OnLineDiffSourceChanged;
        if (_selection is not null) _selection.Changed -= OnSelectionChanged;
    }

    private void OnPanePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Writes made by this view while the flag is set do not start another round of syncing.
        if (_suppressScrollSync) return;

        if (sender is not AlignedDiffView pane) return;

        if (e.Property == AlignedDiffView.ScrollYProperty)
        {
            // Sync the opposite pane
            var opposite = ReferenceEquals(pane, LeftPane) ? RightPane
                         : ReferenceEquals(pane, RightPane) ? LeftPane
                         : null;
            if (opposite is not null)
            {
                _suppressScrollSync = true;
                // SetCurrentValue changes the value without replacing any binding on the property.
                // The flag makes the opposite pane's own change event return at once.
                opposite.SetCurrentValue(AlignedDiffView.ScrollYProperty, pane.ScrollY);
                _suppressScrollSync = false;
            }
            // The hunk bar and locator follow whichever pane was scrolled; the unified pane has no
            // opposite, so it only updates these.
            UpdateFloatingHunkBar(pane.ScrollY);
            UpdateLocatorViewport();
        }
        else if (e.Property == AlignedDiffView.ScrollXProperty)
        {
            UpdateHScrollBars();
            var opposite = ReferenceEquals(pane, LeftPane) ? RightPane
                         : ReferenceEquals(pane, RightPane) ? LeftPane
                         : null;
            if (opposite is not null)
            {
                // Sync horizontal scroll as a fraction of the reachable max
                // scroll. The two panes differ in gutter width, so a raw
                // x-pixel copy would leave the other pane scrolled past its
                // own extent and clamped. A pane too narrow to scroll
                // (max <= 0) has nothing to sync.
                double sourceMax = pane.MaxScrollX();
                // A zero-range source pane also skips the second scrollbar update.
                if (sourceMax <= 0) return;
                double targetMax = opposite.MaxScrollX();
                double targetX = AlignedDiffHitTest.SyncedScrollX(pane.ScrollX, sourceMax, targetMax);
                _suppressScrollSync = true;
                opposite.SetCurrentValue(AlignedDiffView.ScrollXProperty, targetX);
                _suppressScrollSync = false;
                UpdateHScrollBars();
            }
        }
        else if (e.Property == AlignedDiffView.WrapLinesProperty)
        {
            UpdateHScrollBars();
        }
        else if (e.Property == Visual.BoundsProperty)
        {
            UpdateHScrollBars();
        }
    }

    private void OnHScrollPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only scrollbar Value changes move a pane; changes to range or visibility are ignored.
        if (e.Property != RangeBase.ValueProperty) return;
        if (_suppressScrollSync) return;
        if (sender is not ScrollBar bar) return;
        // Each bar drives only its own pane; a bar that matches none of the three changes nothing.
        AlignedDiffView? target = null;
        if (ReferenceEquals(bar, UnifiedHScroll)) target = UnifiedPane;
        else if (ReferenceEquals(bar, LeftHScroll)) target = LeftPane;
        else if (ReferenceEquals(bar, RightHScroll)) target = RightPane;
        if (target is null) return;
        // Not suppressed: the pane's ScrollX handler then keeps the opposite pane in step, and
        // its bar update writes under suppression, so nothing echoes back here.
        target.SetCurrentValue(AlignedDiffView.ScrollXProperty, bar.Value);
    }

    private void UpdateHScrollBars()
    {
        if (_boundViewModel is null) return;
        // The flag covers every bar write below, so Value assignments do not feed back into the
        // panes. The finally block re-enables syncing even if a pane call throws.
        _suppressScrollSync = true;
        try
        {
            // Unified pane text-area width = pane width minus gutter.
            if (UnifiedPane is not null && UnifiedHScroll is not null)
            {
                double unifiedMax = UnifiedPane.MaxScrollX();
                // The gutter is not scrolled, so the viewport is the pane width minus the gutter,
                // with a lower bound of 1.
                double textAreaWidth = Math.Max(0, UnifiedPane.Bounds.Width - UnifiedPane.GutterWidth);
                UnifiedHScroll.Maximum = unifiedMax;
                UnifiedHScroll.ViewportSize = Math.Max(1, textAreaWidth);
                // The bar value is clamped to 0..max, because a pane's ScrollX can exceed a
                // maximum that has since shrunk.
                UnifiedHScroll.Value = Math.Clamp(UnifiedPane.ScrollX, 0, unifiedMax);
                // The bar shows only when lines are not wrapped, there is something to scroll, and
                // the layout is unified; the side bars use the opposite layout test.
                UnifiedHScroll.IsVisible = !_boundViewModel.WrapLines && unifiedMax > 0
                    && !_boundViewModel.SideBySide;
            }
            // Side-by-side: each pane has its own horizontal scrollbar over
            // its own range. OnPanePropertyChanged keeps the two panes'
            // ScrollX in sync.
            if (LeftPane is not null && LeftHScroll is not null)
            {
                double leftMax = LeftPane.MaxScrollX();
                double leftTextArea = Math.Max(0, LeftPane.Bounds.Width - LeftPane.GutterWidth);
                LeftHScroll.Maximum = leftMax;
                LeftHScroll.ViewportSize = Math.Max(1, leftTextArea);
                LeftHScroll.Value = Math.Clamp(LeftPane.ScrollX, 0, leftMax);
                LeftHScroll.IsVisible = _boundViewModel.SideBySide && !_boundViewModel.WrapLines && leftMax > 0;
            }
            if (RightPane is not null && RightHScroll is not null)
            {
                double rightMax = RightPane.MaxScrollX();
                double rightTextArea = Math.Max(0, RightPane.Bounds.Width - RightPane.GutterWidth);
                RightHScroll.Maximum = rightMax;
                RightHScroll.ViewportSize = Math.Max(1, rightTextArea);
                RightHScroll.Value = Math.Clamp(RightPane.ScrollX, 0, rightMax);
                RightHScroll.IsVisible = _boundViewModel.SideBySide && !_boundViewModel.WrapLines && rightMax > 0;
            }
        }
        finally
        {
            _suppressScrollSync = false;
        }
    }

    private void OnSelectionChanged(object? sender, EventArgs e)
    {
        // Any selection change resends the staging block and moves the line-diff bar to the new
        // caret line.
        PushBlockToViewModel();
        UpdateLineDiffBar();
    }

    private void OnLineDiffSourceChanged(object? sender, EventArgs e)
    {
        UpdateLineDiffBar();
    }

    private void UpdateLineDiffBar()
    {
        if (_session is not null)
        {
            // Removing then adding keeps exactly one handler on the current session, however often
            // this runs.
            _session.Changed -= OnLineDiffSourceChanged;
            _session.Changed += OnLineDiffSourceChanged;
        }
        // Uses the first hover line found across Left, Right and Unified, then the caret line, and
        // 0 when there is none.
        int viewLine = LeftPane?.HoverViewLine
            ?? RightPane?.HoverViewLine
            ?? UnifiedPane?.HoverViewLine
            ?? _selection?.Caret.ViewLine
            ?? 0;

        if (_boundViewModel is not null)
            LineDiffBar.WordLevel = _boundViewModel.WordLevel;
        LineDiffBar.Session = _session;
        LineDiffBar.ViewLine = viewLine;
    }

    private void PushBlockToViewModel()
    {
        // Without a view model or selection nothing is sent, so the view model keeps its previous
        // block.
        if (_boundViewModel is null || _selection is null) return;
        // Only a staging block selection is sent on. Any other selection state sends no side and
        // no lines, so staging commands never act on a stale block.
        if (_selection.IsStagingBlock && _selection.HasBlock && _selection.Side is { } side)
        {
            _boundViewModel.PushBlockSelection(side, _selection.GetBlockViewLines());
        }
        else
        {
            _boundViewModel.PushBlockSelection(null, Array.Empty<int>());
        }
    }

    /// <summary>
    /// Called after DataContext is set to default scroll to the first diff.
    /// Defers until the panes have measured bounds in the logical tree.
    /// </summary>
    public void RevealFirstDifferenceWhenReady()
    {
        // Posted at Loaded priority so it runs after layout has given the panes their bounds.
        Dispatcher.UIThread.Post(() =>
        {
            if (_boundViewModel is null) return;
            var pane = _boundViewModel.UsesWorktreeSession
                ? CurrentWorktreePane()
                : ActiveLocatorPane();
            // A pane with height can scroll now, so the view model performs the reveal directly.
            if (pane is not null && pane.Bounds.Height > 0)
            {
                _boundViewModel.RevealFirstDifference();
                return;
            }

            // Pane not laid out yet — retry on size change.
            Control target = pane ?? (Control)this;
            // The pane's SizeChanged is used when one exists, otherwise this control's; the
            // handler removes itself and retries, so each resize gives exactly one retry.
            target.SizeChanged += HandlePendingReveal;

            void HandlePendingReveal(object? s, SizeChangedEventArgs args)
            {
                target.SizeChanged -= HandlePendingReveal;
                RevealFirstDifferenceWhenReady();
            }
        }, DispatcherPriority.Loaded);
    }

    private void OnRevealFirstDifferenceRequested(object? sender, int rowIndex)
    {
        if (_boundViewModel is null) return;
        // Work is posted to the UI thread, so the view model and session are checked again inside,
        // since either may change before it runs.
        Dispatcher.UIThread.Post(() =>
        {
            if (_boundViewModel is null || _session is null) return;

            int viewLine;
            AlignedDiffView? pane;

            // In a worktree session the row index is already a view line; otherwise the view-model
            // row is mapped to its view line.
            if (_boundViewModel.UsesWorktreeSession)
            {
                if (rowIndex < 0 || rowIndex >= _session.Rows.Count) return;
                viewLine = rowIndex;
                pane = CurrentWorktreePane();
            }
            else
            {
                if (rowIndex < 0 || rowIndex >= _boundViewModel.Rows.Count) return;
                var row = _boundViewModel.Rows[rowIndex];
                if (row is null) return;
                viewLine = FindViewLineForRow(row, _boundViewModel);
                if (viewLine < 0) return;
                // Side-by-side scrolls the left pane; OnPanePropertyChanged then carries the new
                // offset to the right pane.
                pane = _boundViewModel.SideBySide ? LeftPane : UnifiedPane;
            }

            pane?.ScrollToNavigateReveal(viewLine);
        });
    }
}
