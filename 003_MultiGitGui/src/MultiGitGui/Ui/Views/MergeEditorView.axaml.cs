/*
 * Code-behind for a three-way merge editor with ours, base and theirs panes plus an editable
 * result pane. When the DataContext becomes a MergeEditorViewModel, it subscribes to that view
 * model's navigation and property events, then wires clipboard delegates and context menus, which
 * need both the visual tree and the view model. Scrolling any of the ours, base or theirs panes is
 * mirrored to the other two and stored on the view model. Opening a context menu on ours or theirs
 * arms a pending conflict index, which a pick then resolves through the view model. Navigation
 * requests scroll every pane to the conflict, waiting for layout if the panes have no height yet.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using MultiGitGui.Ui.ViewModels;
using MultiGitGui.Ui.Controls;

namespace MultiGitGui.Ui.Views;

public partial class MergeEditorView : UserControl
{
    /// <summary>
    /// The currently subscribed view model, kept so its handlers can be detached when the
    /// DataContext changes.
    /// </summary>
    private MergeEditorViewModel? _viewModel;
    /// <summary>
    /// Guards against feedback: setting ScrollY on the other panes raises PropertyChanged again,
    /// and without this flag each echo would be broadcast again.
    /// </summary>
    private bool _suppressScrollSync;
    /// <summary>
    /// Conflict armed by the last menu preparation; null when the row under the menu was a spacer
    /// or out of range, or after a pick has been applied.
    /// </summary>
    private int? _pendingConflictIndex;
    /// <summary>
    /// Pane whose menu was prepared last; Copy uses it and falls back to OursPane when it is null.
    /// </summary>
    private AlignedDiffView? _contextPane = null!;

    public MergeEditorView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        OursPane.PropertyChanged += OnReadOnlyPaneScrollChanged;
        BasePane.PropertyChanged += OnReadOnlyPaneScrollChanged;
        TheirsPane.PropertyChanged += OnReadOnlyPaneScrollChanged;
        OursPane.ContextMenuPrepareRequested += OnConflictPaneContextMenuPrepare;
        TheirsPane.ContextMenuPrepareRequested += OnConflictPaneContextMenuPrepare;
        ApplySessionLayout();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Wiring runs both here and on DataContext change. The clipboard needs a TopLevel, which
        // exists only after attachment, and the menus need the view model, so whichever comes
        // second completes the wiring.
        WireClipboard();
        WireContextMenus();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detach from the previous view model so it can no longer drive this view.
        if (_viewModel is not null)
        {
            _viewModel.ConflictNavigationRequested -= OnConflictNavigationRequested;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = DataContext as MergeEditorViewModel;
        if (_viewModel is not null)
        {
            _viewModel.ConflictNavigationRequested += OnConflictNavigationRequested;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        WireClipboard();
        WireContextMenus();
        // With no view model, ShowBase counts as false and the base column collapses.
        ApplyBaseColumn();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName
            is nameof(MergeEditorViewModel.OursSession)
            or nameof(MergeEditorViewModel.BaseSession)
            or nameof(MergeEditorViewModel.TheirsSession)
            or nameof(MergeEditorViewModel.ResultSession))
        {
            WireClipboard();
        }

        if (e.PropertyName == nameof(MergeEditorViewModel.ShowBase))
            ApplyBaseColumn();
    }

    private void ApplySessionLayout()
    {
        var rowHeight = 22d;

        // Worked values: row 2 gets at least 22 * 6 = 132 and row 4 at least 22 + 40 = 62.
        RootGrid.RowDefinitions[2].MinHeight = rowHeight * 6;
        RootGrid.RowDefinitions[4].MinHeight = rowHeight + 40;
    }

    private void ApplyBaseColumn()
    {
        var showBase = _viewModel?.ShowBase ?? false;
        // Column 2 holds the base pane and column 3 is the 6-wide column after it; both shrink to
        // zero when base is hidden.
        PanesGrid.ColumnDefinitions[2].Width = showBase ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        PanesGrid.ColumnDefinitions[3].Width = showBase ? new GridLength(6) : new GridLength(0);
        BaseHost.IsVisible = showBase;
    }

    private void WireClipboard()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        var clipboard = topLevel?.Clipboard;
        // Before attachment there is no TopLevel, so this returns quietly and
        // OnAttachedToVisualTree tries again.
        if (clipboard is null) return;

        // One shared delegate for all four panes. Null or empty text is skipped, so an empty
        // selection never overwrites the clipboard.
        Func<string, Task> copy = async text =>
        {
            if (!string.IsNullOrEmpty(text))
                await clipboard.SetTextAsync(text);
        };

        OursPane.CopyTextAsync = copy;
        BasePane.CopyTextAsync = copy;
        TheirsPane.CopyTextAsync = copy;
        ResultPane.CopyTextAsync = copy;
    }

    private void WireContextMenus()
    {
        // The menus take their labels from the view model's Localization, so nothing is built
        // without one.
        if (_viewModel is null) return;

        // New menus are built on every call, replacing the earlier ones with labels from the
        // current view model.
        OursPane.ContextMenu = CreateConflictSideMenu();
        TheirsPane.ContextMenu = CreateConflictSideMenu();
        ResultPane.ContextMenu = CreateResultMenu();

        // Base pane is read-only; no context menu.
        BasePane.ContextMenu = null;
    }

    private ContextMenu CreateConflictSideMenu()
    {
        var loc = _viewModel!.Localization;
        var menu = new ContextMenu();
        menu.Items.Add(CreateConflictItem(loc.Get("MergeEditorAcceptOurs"), ConflictSideChoice.Ours));
        menu.Items.Add(CreateConflictItem(loc.Get("MergeEditorAcceptTheirs"), ConflictSideChoice.Theirs));
        menu.Items.Add(CreateConflictItem(loc.Get("MergeEditorAcceptBothOursFirst"), ConflictSideChoice.BothOursFirst));
        menu.Items.Add(CreateConflictItem(loc.Get("MergeEditorAcceptBothTheirsFirst"), ConflictSideChoice.BothTheirsFirst));
        menu.Items.Add(new Separator());
        // Copy is the only item here with a Command; SyncConflictMenuEnabled relies on that to
        // tell it apart from the four picks.
        menu.Items.Add(new MenuItem { Header = loc.Get("Copy"), Command = new CommunityToolkit.Mvvm.Input.RelayCommand(CopyFromActiveConflictPane) });
        return menu;
    }

    private MenuItem CreateConflictItem(string header, ConflictSideChoice choice)
    {
        var item = new MenuItem { Header = header };
        // Only the choice is captured; the conflict it applies to is whatever index is pending
        // when the item is clicked.
        item.Click += (_, _) => ResolvePending(choice);
        return item;
    }

    private ContextMenu CreateResultMenu()
    {
        var loc = _viewModel!.Localization;
        var menu = new ContextMenu();
        // These commands call the result pane directly and are never touched by
        // SyncConflictMenuEnabled.
        menu.Items.Add(new MenuItem { Header = loc.Get("DiffEditorCut"), Command = new CommunityToolkit.Mvvm.Input.RelayCommand(ResultPane.CutSelection) });
        menu.Items.Add(new MenuItem { Header = loc.Get("DiffEditorCopy"), Command = new CommunityToolkit.Mvvm.Input.RelayCommand(ResultPane.CopySelection) });
        menu.Items.Add(new MenuItem { Header = loc.Get("DiffEditorPaste"), Command = new CommunityToolkit.Mvvm.Input.RelayCommand(ResultPane.PasteFromClipboard) });
        return menu;
    }

    /// <summary>Arms the per-block picks for the target pane before its context menu opens.</summary>
    internal void PrepareConflictSideMenu(AlignedDiffView pane, int viewLine) =>
        OnConflictPaneContextMenuPrepare(pane, viewLine);

    private void OnConflictPaneContextMenuPrepare(object? sender, int viewLine)
    {
        // Reset first so an index from an earlier menu can never apply to this one.
        _pendingConflictIndex = null;
        _contextPane = sender as AlignedDiffView;
        var vm = _viewModel;
        if (vm is not null)
        {
            // Any sender other than TheirsPane reads OursRows.
            var rows = sender == TheirsPane ? vm.TheirsRows : vm.OursRows;
            // For example, a viewLine of -1, or one equal to rows.Count, leaves the index null and
            // disables the picks.
            if (viewLine >= 0 && viewLine < rows.Count)
            {
                var row = rows[viewLine];
                if (!row.IsSpacer)
                    _pendingConflictIndex = row.ConflictIndex;
            }
        }

        // Both menus are synced because they share the same pending index.
        SyncConflictMenuEnabled(OursPane.ContextMenu);
        SyncConflictMenuEnabled(TheirsPane.ContextMenu);
    }

    private void ResolvePending(ConflictSideChoice choice)
    {
        if (_viewModel is null || _pendingConflictIndex is not { } conflictIndex)
            return;

        _viewModel.Resolve(conflictIndex, choice);
        // Disarm after resolving, so a second click cannot resolve the same conflict again.
        _pendingConflictIndex = null;
        SyncConflictMenuEnabled(OursPane.ContextMenu);
        SyncConflictMenuEnabled(TheirsPane.ContextMenu);
    }

    /// <summary>
    /// The four per-block picks (the items without a command) are enabled only while a conflict is
    /// armed; Copy stays enabled.
    /// </summary>
    private void SyncConflictMenuEnabled(ContextMenu? menu)
    {
        if (menu is null)
            return;
        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            if (item.Command is null)
                item.IsEnabled = _pendingConflictIndex is not null;
        }
    }

    private void CopyFromActiveConflictPane() => (_contextPane ?? OursPane).CopySelection();

    private void OnReadOnlyPaneScrollChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        // Ignore other properties, and ignore the echoes caused by this handler's own writes.
        if (_suppressScrollSync
            || e.Property != AlignedDiffView.ScrollYProperty)
            return;

        if (sender is not AlignedDiffView changed)
            return;

        var scrollY = changed.ScrollY;
        // The finally block clears the flag even if a write throws; otherwise syncing would stop
        // for good.
        _suppressScrollSync = true;
        try
        {
            // SetCurrentValue changes the value without replacing any binding on ScrollY.
            if (!ReferenceEquals(changed, OursPane))
                OursPane.SetCurrentValue(AlignedDiffView.ScrollYProperty, scrollY);
            if (!ReferenceEquals(changed, BasePane))
                BasePane.SetCurrentValue(AlignedDiffView.ScrollYProperty, scrollY);
            if (!ReferenceEquals(changed, TheirsPane))
                TheirsPane.SetCurrentValue(AlignedDiffView.ScrollYProperty, scrollY);

            // The view model keeps the shared offset of the three read-only panes.
            if (_viewModel is not null)
                _viewModel.ReadOnlyScrollY = scrollY;
        }
        finally
        {
            _suppressScrollSync = false;
        }
    }

    private void OnConflictNavigationRequested(object? sender, int conflictIndex)
    {
        var viewModel = _viewModel;
        if (viewModel is null)
            return;

        // Zero height means the pane has not been laid out yet, so scrolling now would be measured
        // against an empty viewport.
        if (OursPane.Bounds.Height <= 0)
        {
            AwaitLayoutThenScroll(conflictIndex);
            return;
        }

        ScrollToConflict(conflictIndex, viewModel);
    }

    private void AwaitLayoutThenScroll(int conflictIndex)
    {
        var viewModel = _viewModel;
        if (viewModel is null)
            return;

        // One-shot handler: it ignores size changes that still leave zero height, then detaches
        // itself and scrolls. Each request made before layout adds its own handler.
        void OnSized(object? s, SizeChangedEventArgs e)
        {
            if (OursPane.Bounds.Height <= 0)
                return;

            OursPane.SizeChanged -= OnSized;
            ScrollToConflict(conflictIndex, viewModel);
        }

        OursPane.SizeChanged += OnSized;
    }

    private void ScrollToConflict(int conflictIndex, MergeEditorViewModel viewModel)
    {
        // If there is no view line for the conflict, the read-only panes stay put. The base pane
        // scrolls only while it is shown.
        if (viewModel.ViewLineForConflict(conflictIndex) is { } viewLine)
        {
            OursPane.ScrollIntoView(viewLine);
            if (viewModel.ShowBase)
                BasePane.ScrollIntoView(viewLine);
            TheirsPane.ScrollIntoView(viewLine);
        }

        // The result pane is positioned separately, using its own line mapping from the view
        // model.
        if (viewModel.ResultStartLineForConflict(conflictIndex) is { } resultLine)
            ResultPane.ScrollIntoView(resultLine);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (_viewModel is null) return;

        // S with the command modifier, as judged by PlatformCommandModifier, runs Save. The event
        // is marked handled so it does not travel further.
        if (e.Key == Key.S && Input.PlatformCommandModifier.HasCommandModifier(e.KeyModifiers))
        {
            _viewModel.SaveCommand.Execute(null);
            e.Handled = true;
        }
    }
}
