using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using MultiGitGui.Core.Editor;
using MultiGitGui.Ui.Input;
using System.Linq;

namespace MultiGitGui.DiffTool.Editor;

public partial class DiffEditorView : UserControl
{
    public DiffEditorView()
    {
        InitializeComponent();

        AttachedToVisualTree += delegate
        {
            SubscribeScroll();
            InjectClipboard();
            WirePaneClipboard();
            WirePaneContextMenus();
            WireLocator();
            WireLineDiffBar();
            UpdateToolbarStripClasses();
        };

        // Reveal the opening diff once layout values are final.
        Loaded += (_, _) => RevealFirstDifferenceWhenReady();
    }

    private void OnHScrollValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        // Set while the code itself moves the scrollbar, so that echo is not written back into
        // HScrollOffset.
        if (_updatingHScroll)
            return;

        if (ViewModel is { } vm) vm.HScrollOffset = e.NewValue;
    }

    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // With word wrap on or the scrollbar hidden there is nothing to scroll sideways, so the
        // event is left unhandled.
        if (ViewModel is not { } vm || vm.WordWrap || HScroll.IsVisible is false)
            return;

        // Bare wheel scrolls purely vertically via AlignedDiffView (never handled here).
        // Shift+wheel is the horizontal-scroll gesture familiar from VS, Rider, GitKraken,
        // Sourcetree etc. Trackpad horizontal swipe (no modifier) is handled OS-side.
        // The host above (EditorPanes Grid or InlinePane ScrollViewer) doesn't intercept
        // PointerWheelChanged, so without this handler the event bubbles to the outer
        // TabControl scroller and the delta leaks up — page scrolls horizontally while sidecar stays put.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;

        // Shift+wheel reports the delta on Y or X depending on platform and device; the larger
        // axis wins. A wheel notch of Y=1, X=0 moves 40 pixels.
        double delta = Math.Abs(e.Delta.Y) > Math.Abs(e.Delta.X) ? e.Delta.Y : e.Delta.X;
        if (delta == 0) return;

        // Clamped to [0, HScroll.Maximum]; for example offset 20 with delta 1 gives -20, which
        // clamps to 0.
        vm.HScrollOffset = Math.Clamp(vm.HScrollOffset - (delta * 40), 0, HScroll.Maximum);
        e.Handled = true;
    }

    public void RevealFirstDifferenceWhenReady()
    {
        // Posting at Loaded priority lets the current layout pass finish before Bounds is read.
        Dispatcher.UIThread.Post(() =>
        {
            if (ViewModel is not { } vm) return;

            var pane = PrimaryPane;
            if (pane is { Bounds.Height: > 0 })
            {
                vm.RevealFirstDifference();
                return;
            }

            // With no primary pane yet, the whole view's first non-zero size stands in as the
            // ready signal.
            var target = (Control?)pane ?? this;
            void OnReady(object? sender, SizeChangedEventArgs e)
            {
                // A zero-height pass can arrive before real layout; waiting for a positive height
                // keeps the reveal from scrolling against an empty viewport.
                if (e.NewSize.Height <= 0) return;
                // Unsubscribe first so the reveal runs only once, even if the size changes again.
                target.SizeChanged -= OnReady;
                vm.RevealFirstDifference();
            }

            target.SizeChanged += OnReady;
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Returns false when there is no view model, the view is not ready for display, or no
    /// difference row falls in range. Unlike RevealFirstDifferenceWhenReady it scrolls the panes
    /// itself and reports whether it did.
    /// </summary>
    internal bool RevealFirstDifferenceForInitialMount()
    {
        if (ViewModel is not { } vm || !IsReadyForDisplay)
            return false;

        int sourceIndex = vm.FindFirstDifferenceRow();
        if (sourceIndex < 0 || sourceIndex >= vm.Rows.Count)
            return false;

        // requestNavigation: false leaves scrolling to the pane calls below, which reveal by session index
        // rather than by position in Rows.
        vm.RevealFirstDifference(requestNavigation: false);
        // Rows index and session index can differ, so the panes are scrolled by the row's
        // SessionIndex.
        int row = vm.Rows[sourceIndex].SessionIndex;
        // The inline layout numbers display lines apart from source rows; when no mapping exists
        // the side-by-side panes are scrolled instead.
        if (vm.InlineView && vm.TryGetInlineDisplayLineForSource(row, out int displayLineIndex))
            InlinePane.ScrollToNavigateReveal(displayLineIndex);
        else
        {
            LeftPane.ScrollToNavigateReveal(row);
            RightPane.ScrollToNavigateReveal(row);
        }
        return true;
    }

    private DiffEditorViewModel? ViewModel => DataContext as DiffEditorViewModel;


    private void OnDividerArrowPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not TextBlock arrow || ViewModel is not { } vm) return;

        // Any Tag other than exactly "L2R", including a missing one, is treated as right-to-left.
        var side = string.Equals(arrow.Tag as string, "L2R", StringComparison.Ordinal)
            ? DiffEditSide.Left : DiffEditSide.Right;
        vm.CopyActiveBlock(side);
        e.Handled = true;
    }

    private void OnDividerArrowEntered(object? sender, PointerEventArgs e)
    {
        if (sender is not TextBlock arrow || ViewModel is not { } vm) return;

        ArrowHintText.Text = string.Equals(arrow.Tag as string, "L2R", StringComparison.Ordinal)
            ? vm.Localization.Get("DiffEditorCopyLeftToRight")
            : vm.Localization.Get("DiffEditorCopyRightToLeft");
        ArrowHintPopup.PlacementTarget = arrow;
        ArrowHintPopup.IsOpen = true;
    }

    private void OnDividerArrowExited(object? sender, PointerEventArgs e)
        => ArrowHintPopup.IsOpen = false;

    public async System.Threading.Tasks.Task SaveAsAsync()
    {
        if (ViewModel is not { } vm || TopLevel.GetTopLevel(this)?.StorageProvider is not { } provider)
            return;

        // An empty or whitespace right title falls back to "comparison.txt" as the suggested name.
        string suggested = string.IsNullOrWhiteSpace(vm.RightTitle) ? "comparison.txt" : vm.RightTitle;
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = suggested,
            Title = vm.Localization.Get("DiffEditorSaveAs"),
        });
        // A cancelled picker or a storage item without a local file path both end here without
        // saving.
        string? path = file?.TryGetLocalPath();
        if (path is null) return;

        vm.SaveRightTo(path);
    }

    /// <summary>
    /// async void is needed for the event handler signature; an exception from SaveAsAsync surfaces
    /// on the dispatcher.
    /// </summary>
    private async void OnSaveAsClick(object? sender, RoutedEventArgs e) => await SaveAsAsync();

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        switch (e.Key)
        {
            case Key.Enter:
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                    vm.SearchPreviousCommand.Execute(null);
                else
                    vm.SearchNextCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Escape:
                vm.CloseSearchCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    private void OnReplaceKeyDown(object? sender, KeyEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        switch (e.Key)
        {
            case Key.Enter:
                vm.ReplaceNextCommand.Execute(null);
                e.Handled = true;
                break;
            // Only bare Tab moves back to the search box; Shift+Tab keeps normal focus traversal.
            case Key.Tab when e.KeyModifiers == KeyModifiers.None:
                SearchBox.Focus();
                e.Handled = true;
                break;
        }
    }

    private void OnGoToLineKeyDown(object? sender, KeyEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        switch (e.Key)
        {
            case Key.Enter:
                vm.GoToLineCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Escape:
                vm.CloseGoToLineCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        if (ViewModel is not { } vm) return;

        var mods = e.KeyModifiers;
        // The command modifier is abstracted so the same shortcuts map to Cmd or Ctrl per
        // platform.
        bool cmd = mods.HasCommandModifier();

        // Escape closes the most-recently-opened overlay (state-based, no focus juggling).
        if (e.Key is Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            // Order = precedence: most recently opened wins. Buttons in a popup don't steal
            // keyboard focus from the parent Grid, so e.Handled stops Escape reaching any
            // outer window-level Escape handler in the host app.
            if (vm.IsSearchOpen)  { vm.CloseSearchCommand.Execute(null);  e.Handled = true; return; }
            if (vm.IsGoToLineOpen){ vm.CloseGoToLineCommand.Execute(null); e.Handled = true; return; }
            if (vm.IsHelpOpen)    { vm.CloseHelpCommand.Execute(null);    e.Handled = true; return; }
        }

        // Save
        if (e.Key == Key.S && cmd)
        {
            vm.SaveCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Search + replace
        if (e.Key == Key.F && cmd)
        {
            vm.OpenSearchCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.H && cmd)
        {
            vm.OpenSearchCommand.Execute(null);
            // Opening search shows the replace box only after the view model change is laid out,
            // so focus is deferred to a later dispatcher turn.
            Dispatcher.UIThread.Post(() => ReplaceBox.Focus());
            e.Handled = true;
            return;
        }

        // Go to line
        if (e.Key == Key.G && cmd)
        {
            vm.OpenGoToLineCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Search navigation (F3 / Shift+F3)
        if (e.Key == Key.F3)
        {
            if (mods.HasFlag(KeyModifiers.Shift))
                vm.SearchPreviousCommand.Execute(null);
            else
                vm.SearchNextCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Navigate diffs. Cmd/Ctrl+Alt+Up/Down always targets the inline pane, independent of
        // which layout the user is currently viewing.
        if (e.Key == Key.F7)
        {
            if (mods.HasFlag(KeyModifiers.Shift))
                vm.PrevDiffCommand.Execute(null);
            else
                vm.NextDiffCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // Checked before the typing guard, so these keys fire even while a search or go-to-line
        // box has focus.
        if (mods.HasCommandAndAlt())
        {
            if (e.Key == Key.Up)   { vm.PrevInlineDiffCommand.Execute(null); e.Handled = true; return; }
            if (e.Key == Key.Down) { vm.NextInlineDiffCommand.Execute(null); e.Handled = true; return; }
        }

        // Toggle inline view
        if (e.Key == Key.F9 && cmd)
        {
            vm.InlineView = !vm.InlineView;
            e.Handled = true;
            return;
        }

        // Mark current block as conflict-resolved. Must run before the typing-guard early-return
        // because the shortcut is meant to fire even while a TextBox has focus.
        if (e.Key == Key.M && cmd)
        {
            // Like the shortcuts above it, this sits before the focus guard on purpose.
            vm.ExecuteMarkToggleShortcut();
            e.Handled = true;
            return;
        }

        // Collapse / restore blocks.
        if (e.Key == Key.L && cmd)
        {
            vm.ExecuteCollapseBlockShortcut();
            e.Handled = true;
            return;
        }

        // Don't intercept typing / structural shortcuts while a search TextBox has focus —
        // Enter in the search box triggers SearchNext via the search box's own KeyDown,
        // and the editor must not also process it.
        if (SearchBox.IsFocused || ReplaceBox.IsFocused || GoToLineBox.IsFocused)
            return;

        // Copy (Cmd/Ctrl+C)
        if (e.Key == Key.C && cmd)
        {
            vm.CopyCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Paste (Cmd/Ctrl+V)
        if (e.Key == Key.V && cmd)
        {
            vm.PasteCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Delete selected rows — only when a selection actually exists.
        if (e.Key is Key.Delete or Key.Back)
        {
            // Without a selection Delete and Backspace return unhandled, so they still reach
            // whatever else is listening.
            if (vm.HasSelection)
            {
                vm.DeleteSelectionCommand.Execute(null);
                e.Handled = true;
            }
            return;
        }

        // Select all rows
        if (e.Key == Key.A && cmd)
        {
            vm.SelectAllRows();
            e.Handled = true;
            return;
        }

        // Undo / Redo
        if (e.Key == Key.Z && cmd && !mods.HasFlag(KeyModifiers.Shift))
        {
            vm.UndoCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if ((e.Key == Key.Y && cmd) || (e.Key == Key.Z && cmd && mods.HasFlag(KeyModifiers.Shift)))
        {
            vm.RedoCommand.Execute(null);
            e.Handled = true;
            return;
        }
    }
}
