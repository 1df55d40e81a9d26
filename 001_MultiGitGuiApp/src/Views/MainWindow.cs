/*
 * Runs the window's in-window dialog: dragging it by its title strip, resizing it from edge
 * handles, pinning its size while a rebase workbench is shown, and capturing a blurred backdrop to
 * push before a dialog appears. The pointer handlers share drag and resize fields. A press records
 * start points and captures the pointer, a move applies the total delta from those points, and a
 * release or capture loss clears them. The file also guards window close (rebase in progress, hide
 * to tray) and tears resources down in OnClosed. It wires view-model events to layout, fade and
 * toast animations, and routes Tab and Escape by priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels;
using MultiGitGui.Ui.Controls;
using SkiaSharp;

namespace MultiGitGui.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sets Width, MinWidth and MaxWidth to one value, and likewise for height, so layout can
    /// neither stretch nor shrink the chrome. Each property is written only when it has drifted.
    /// OnWorkbenchDialogLayoutUpdated calls this after every layout pass, so unchanged values are
    /// left alone.
    /// </summary>
    private void SetLockedDialogChromeSize(double width, double height)
    {
        if (SizeDrifted(DialogChrome.Width, width))
        {
            DialogChrome.Width = width;
        }

        if (SizeDrifted(DialogChrome.MinWidth, width))
        {
            DialogChrome.MinWidth = width;
        }

        if (SizeDrifted(DialogChrome.MaxWidth, width))
        {
            DialogChrome.MaxWidth = width;
        }

        if (SizeDrifted(DialogChrome.Height, height))
        {
            DialogChrome.Height = height;
        }

        if (SizeDrifted(DialogChrome.MinHeight, height))
        {
            DialogChrome.MinHeight = height;
        }

        if (SizeDrifted(DialogChrome.MaxHeight, height))
        {
            DialogChrome.MaxHeight = height;
        }
    }

    /// <summary>
    /// NaN counts as drifted, since an unset Width or Height reads as NaN. Otherwise the gap must
    /// exceed one unit: 800.4 against 800 is kept, while 802 against 800 is rewritten.
    /// </summary>
    private static bool SizeDrifted(double actual, double target)
    {
        return double.IsNaN(actual) || Math.Abs(actual - target) > 1.0;
    }

    /// <summary>
    /// The flag keeps the handler subscribed at most once, so repeated calls do not stack handlers.
    /// UnhookWorkbenchDialogLayout mirrors this.
    /// </summary>
    private void HookWorkbenchDialogLayout()
    {
        if (_dialogChromeLayoutHooked)
        {
            return;
        }

        _dialogChromeLayoutHooked = true;
        DialogChrome.LayoutUpdated += OnWorkbenchDialogLayoutUpdated;
    }

    private void UnhookWorkbenchDialogLayout()
    {
        if (!_dialogChromeLayoutHooked)
        {
            return;
        }

        _dialogChromeLayoutHooked = false;
        DialogChrome.LayoutUpdated -= OnWorkbenchDialogLayoutUpdated;
    }

    private void OnWorkbenchDialogLayoutUpdated(object? sender, EventArgs e)
    {
        // Only a rebase workbench dialog gets its size re-pinned after layout. Any other dialog
        // content is left to size itself.
        if (DialogHost.DialogContent is not RebaseWorkbenchViewModel)
        {
            return;
        }

        var (width, height) = GetWorkbenchDialogChromeSize();
        SetLockedDialogChromeSize(width, height);
    }

    private void OnDialogPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only left-button presses start a gesture. Resize handles are checked before the title,
        // so a press on a handle never starts a drag.
        if (!e.GetCurrentPoint(DialogChrome).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (DialogResizeHandles.IsVisible)
        {
            var edge = FindDialogResizeEdge(e.Source as Avalonia.Visual);
            if (edge is not null)
            {
                // Snapshots the press point, the rendered size and the offset so
                // ResizeDialogChrome works from absolute deltas. Capturing on DialogChrome keeps
                // move and release events arriving after the pointer leaves it.
                _sheetResizeEdge = edge.Value;
                _sheetResizeStart = e.GetPosition(DialogOverlay);
                _sheetResizeStartWidth = DialogChrome.Bounds.Width;
                _sheetResizeStartHeight = DialogChrome.Bounds.Height;
                _sheetResizeStartOffset = new Point(_dialogOffset.X, _dialogOffset.Y);
                e.Pointer.Capture(DialogChrome);
                e.Handled = true;
                return;
            }
        }

        // A press outside both the handles and the title stays unhandled, so the dialog's own
        // controls receive it.
        if (FindDialogTitle(e.Source as Avalonia.Visual) is null)
        {
            return;
        }

        // Positions are taken relative to DialogOverlay rather than the chrome, because the chrome
        // itself moves during the drag.
        _dialogDragStart = e.GetPosition(DialogOverlay);
        _dialogDragOrigin = new Point(_dialogOffset.X, _dialogOffset.Y);
        e.Pointer.Capture(DialogChrome);
        e.Handled = true;
    }

    private void OnDialogPointerMoved(object? sender, PointerEventArgs e)
    {
        // An active resize takes precedence over drag state.
        if (_sheetResizeEdge != DialogResizeEdge.None)
        {
            ResizeDialogChrome(e.GetPosition(DialogOverlay));
            e.Handled = true;
            return;
        }

        if (_dialogDragStart is not { } start)
        {
            return;
        }

        var current = e.GetPosition(DialogOverlay);
        // The offset is the origin plus the total delta since the press. With origin (10,0), press
        // at (100,100) and pointer at (130,90), the offset becomes (40,-10) before clamping.
        _dialogOffset.X = _dialogDragOrigin.X + (current.X - start.X);
        _dialogOffset.Y = _dialogDragOrigin.Y + (current.Y - start.Y);
        ClampDialogOffset();
        e.Handled = true;
    }

    private void OnDialogPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_sheetResizeEdge != DialogResizeEdge.None)
        {
            _sheetResizeEdge = DialogResizeEdge.None;
            e.Pointer.Capture(null);
            e.Handled = true;
            return;
        }

        if (_dialogDragStart is null)
        {
            return;
        }

        _dialogDragStart = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture ends both gestures, so later moves without a press do nothing.
    /// </summary>
    private void OnDialogPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        _dialogDragStart = null;
        _sheetResizeEdge = DialogResizeEdge.None;
    }

    private void ClampDialogOffset()
    {
        // Uses the rendered Bounds, falls back to the set Width/Height, and then to 400x300 when
        // neither is a positive number.
        var width = DialogChrome.Bounds.Width > 0 ? DialogChrome.Bounds.Width : DialogChrome.Width;
        var height = DialogChrome.Bounds.Height > 0 ? DialogChrome.Bounds.Height : DialogChrome.Height;
        if (double.IsNaN(width) || width <= 0)
        {
            width = 400;
        }

        if (double.IsNaN(height) || height <= 0)
        {
            height = 300;
        }

        // With a 1000-wide window and a 400-wide dialog, maxX = 480 + 200 - 40 = 640, so X is
        // clamped to [-640, 640]. Math.Max keeps the range from inverting on tiny windows.
        var maxX = Math.Max(0, (Bounds.Width - 40) / 2 + width / 2 - 40);
        var maxY = Math.Max(0, (Bounds.Height - 40) / 2 + height / 2 - 40);
        _dialogOffset.X = Math.Clamp(_dialogOffset.X, -maxX, maxX);
        _dialogOffset.Y = Math.Clamp(_dialogOffset.Y, -maxY, maxY);
    }

    private static Border? FindDialogTitle(Avalonia.Visual? source)
    {
        // Walks up the visual tree from the hit element, so clicks on text or children inside the
        // title strip still count.
        for (var current = source; current is not null; current = current.GetVisualParent())
        {
            if (current is Border border && current.Classes.Contains("dialogTitle"))
            {
                return border;
            }
        }

        return null;
    }

    private void ResizeDialogChrome(Point current)
    {
        // Recomputes from the press-time snapshot rather than incrementally, so rounding does not
        // accumulate. East is checked before West and South before North, so a combined opposite
        // flag resolves to East or South.
        var (minWidth, minHeight, maxWidth, maxHeight) = GetResizableSheetLimits();
        var deltaX = current.X - _sheetResizeStart.X;
        var deltaY = current.Y - _sheetResizeStart.Y;
        var width = _sheetResizeStartWidth;
        var height = _sheetResizeStartHeight;
        var offsetX = _sheetResizeStartOffset.X;
        var offsetY = _sheetResizeStartOffset.Y;

        if (_sheetResizeEdge.HasFlag(DialogResizeEdge.East))
        {
            width = Math.Clamp(_sheetResizeStartWidth + deltaX, minWidth, maxWidth);
            // The offset shifts by half the size change. With a start width of 600, an east drag
            // of +100 gives width 700 and an offset X that is 50 larger, which keeps the west edge
            // still when the chrome is centred on its offset.
            offsetX = _sheetResizeStartOffset.X + (width - _sheetResizeStartWidth) / 2;
        }
        else if (_sheetResizeEdge.HasFlag(DialogResizeEdge.West))
        {
            width = Math.Clamp(_sheetResizeStartWidth - deltaX, minWidth, maxWidth);
            offsetX = _sheetResizeStartOffset.X - (width - _sheetResizeStartWidth) / 2;
        }

        if (_sheetResizeEdge.HasFlag(DialogResizeEdge.South))
        {
            height = Math.Clamp(_sheetResizeStartHeight + deltaY, minHeight, maxHeight);
            offsetY = _sheetResizeStartOffset.Y + (height - _sheetResizeStartHeight) / 2;
        }
        else if (_sheetResizeEdge.HasFlag(DialogResizeEdge.North))
        {
            height = Math.Clamp(_sheetResizeStartHeight - deltaY, minHeight, maxHeight);
            offsetY = _sheetResizeStartOffset.Y - (height - _sheetResizeStartHeight) / 2;
        }

        _sheetWidth = width;
        _sheetHeight = height;
        SetLockedDialogChromeSize(width, height);
        _dialogOffset.X = offsetX;
        _dialogOffset.Y = offsetY;
        // Clamping runs after the new offset is set, so a resize that pushes the dialog too far
        // also moves it back.
        ClampDialogOffset();
    }

    private static DialogResizeEdge? FindDialogResizeEdge(Avalonia.Visual? source)
    {
        for (var current = source; current is not null; current = current.GetVisualParent())
        {
            // A handle's Tag names its edge and is parsed into DialogResizeEdge. A handle whose
            // tag fails to parse is passed over and the walk continues upward.
            if (current is Border border
                && border.Tag is string tag
                && border.Classes.Contains("dialogResizeHandle")
                && Enum.TryParse<DialogResizeEdge>(tag, out var edge))
            {
                return edge;
            }
        }

        return null;
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Placement is saved first, even when the close is then cancelled.
        PersistPlacement();

        if (DataContext is MainWindowViewModel vm)
        {
            // While a rebase is running the close is cancelled and the rebase is brought forward.
            // Resetting _forceClose makes the next close attempt go through these checks again.
            if (vm.ShouldCancelAppCloseForRebase())
            {
                e.Cancel = true;
                _forceClose = false;
                vm.ActivateRunningRebase();
                return;
            }

            // Rebase windows are closed, leaving the sequencer, only on a real exit: a forced
            // close, no settings, or tray behaviour off. They are not closed when the window
            // merely hides to the tray.
            if (_forceClose
                || _settings is null
                || !UsesTrayCloseBehavior(_settings))
            {
                vm.CloseRebaseWindowsLeavingSequencer();
            }
        }

        if (_forceClose || _settings is null)
        {
            _tray?.Hide();
            return;
        }

        if (!UsesTrayCloseBehavior(_settings))
        {
            _tray?.Hide();
            return;
        }

        // With tray close behaviour on, closing hides the window instead of ending it.
        e.Cancel = true;
        HideToTray();
    }

    /// <summary>
    /// Every return path pushes exactly one entry, with null meaning no backdrop, so each push
    /// pairs with one PopDialogBackdrop.
    /// </summary>
    internal async Task PushDialogBackdropAsync()
    {
        if (_closed)
        {
            DialogFrame.PushPreparedBackdrop(null);
            return;
        }

        var platform = TryGetPlatformHandle();
        // Capture is skipped when effects are off, on macOS, when the backdrop source is not the
        // window, or when there is no native handle.
        if (!_visualEffectsEnabled
            || OperatingSystem.IsMacOS()
            || BackdropSourceMode.Current != BackdropSourceKind.Window
            || platform is null
            || platform.Handle == IntPtr.Zero)
        {
            DialogFrame.PushPreparedBackdrop(null);
            return;
        }

        // Client size in device-independent units times RenderScaling gives device pixels, rounded
        // up: 1000.5 × 1.5 = 1500.75 becomes 1501. The blur radius is scaled by the same factor.
        var pixelWidth = (int)Math.Ceiling(ClientSize.Width * RenderScaling);
        var pixelHeight = (int)Math.Ceiling(ClientSize.Height * RenderScaling);
        if (pixelWidth <= 0 || pixelHeight <= 0)
        {
            DialogFrame.PushPreparedBackdrop(null);
            return;
        }

        var source = new SKRectI(0, 0, pixelWidth, pixelHeight);
        var blurRadius = (float)(DialogFrame.BlurRadius * RenderScaling);
        FrozenBackdropPlate? plate = null;
        try
        {
            // The two-second limit is passed both as a timeout and through the token. A null
            // result and an exception set the same flag.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            plate = await BackdropCapture.CaptureAsync(source, blurRadius, TimeSpan.FromSeconds(2), cts.Token);
            if (plate is null)
            {
                Interlocked.Exchange(ref _backdropCaptureFailureLogged, 1);
            }
        }
        catch (Exception)
        {
            Interlocked.Exchange(ref _backdropCaptureFailureLogged, 1);
            plate = null;
        }

        // The window may have closed during the await. In that case the plate is released and
        // disposed instead of pushed, and each step is guarded so one failure does not skip the
        // next.
        if (_closed)
        {
            if (plate is not null)
            {
                try { plate.ReleaseOwner(); } catch { }
                try { plate.Dispose(); } catch { }
            }

            try { DialogFrame.PushPreparedBackdrop(null); } catch { }
            return;
        }

        DialogFrame.PushPreparedBackdrop(plate);
    }

    internal void PopDialogBackdrop()
    {
        DialogFrame.PopPreparedBackdrop();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // _closed is set first so an in-flight PushDialogBackdropAsync sees it once its await
        // resumes.
        _closed = true;
        UnhookWorkbenchDialogLayout();
        _wallpaperGate.Begin();
        _wallpaperDecodeCts?.Cancel();
        _wallpaperDecodeCts?.Dispose();
        _wallpaperDecodeCts = null;
        _wallpaperBitmap?.Dispose();
        _wallpaperBitmap = null;
        WallpaperBackdrop.Clear();
        BackdropCapture.NotifyClosed();
        // Drains every backdrop that was pushed but never popped.
        while (DialogFrame.HasPreparedBackdrop)
        {
            DialogFrame.PopPreparedBackdrop();
        }

        _clipUpdate?.Dispose();
        _clipUpdate = null;
        CancelNativeShapeTimers();
        _nativeShapeDirty = false;
        _lastNativeShape = null;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        var vm = DataContext;
        if (vm is MainWindowViewModel mainVm)
        {
            // Each layout is applied at once and again after every change event. The repeat is
            // posted at Loaded priority so it runs after pending layout work.
            mainVm.ExitRequested += (_, _) => ForceClose();
            mainVm.RequestFocusTerminal += (_, _) =>
            {
                Dispatcher.UIThread.Post(() => TerminalPanel.FocusCommandBox(), DispatcherPriority.Background);
            };
            mainVm.OutputDockLayoutChanged += (_, _) =>
                Dispatcher.UIThread.Post(
                    () => ApplyOutputDockRows(mainVm),
                    DispatcherPriority.Loaded);
            ApplyOutputDockRows(mainVm);
            mainVm.SidebarLayoutChanged += (_, _) =>
                Dispatcher.UIThread.Post(
                    () => ApplySidebarColumns(mainVm),
                    DispatcherPriority.Loaded);
            ApplySidebarColumns(mainVm);
            mainVm.PropertyChanged += OnShellPropertyChangedForFades;
            mainVm.Toasts.Items.CollectionChanged += OnToastItemsChanged;
        }
    }

    private void OnShellPropertyChangedForFades(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(MainWindowViewModel.SelectedTabIndex):
            {
                // A tab change fades in the TabControl's selected-content presenter, found by its
                // template part name. FadeIn receives null if that presenter is absent.
                var contentHost = MainTabs.GetVisualDescendants()
                    .OfType<ContentPresenter>()
                    .FirstOrDefault(p => p.Name == "PART_SelectedContentHost");
                FadeIn(contentHost);
                break;
            }

            case nameof(MainWindowViewModel.ShowSidebar):
                // The sidebar and output panel fade in only when shown, not when hidden.
                if (vm.ShowSidebar)
                {
                    FadeIn(SidebarHost);
                }

                break;

            case nameof(MainWindowViewModel.ShowOutputPanel):
                if (vm.ShowOutputPanel)
                {
                    FadeIn(OutputPanelHost);
                }

                break;
        }
    }

    private void OnToastItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only additions are animated, and none when reduced motion is on.
        if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add
            || _reduceMotion
            || e.NewItems is null)
        {
            return;
        }

        foreach (var item in e.NewItems)
        {
            // Posting at Loaded priority gives each new toast's container time to exist before
            // AnimateToastIn looks it up.
            Dispatcher.UIThread.Post(
                () => AnimateToastIn(item),
                DispatcherPriority.Loaded);
        }
    }

    private void AnimateToastIn(object item)
    {
        var container = ToastItems.ContainerFromItem(item);
        if (container is not Control control)
        {
            return;
        }

        // The start state is written and then replaced by the end state within this same call.
        control.RenderTransform = TransformOperations.Parse("translateX(16px)");
        control.Opacity = 0;

        control.RenderTransform = TransformOperations.Parse("translateX(0px)");
        control.Opacity = 1;

        if (_reduceMotion)
        {
            return;
        }

        // The pulse class goes on the toast's toastShell border, if one is found.
        var shell = control.GetVisualDescendants()
            .OfType<ContinuousCornerBorder>()
            .FirstOrDefault(border => border.Classes.Contains("toastShell"));
        shell?.Classes.Add("toastPulse");
    }

    private void OnToastPointerEntered(object? sender, PointerEventArgs e)
    {
        // Mirrors pointer hover into the toast's view model.
        if ((sender as StyledElement)?.DataContext is ToastItemViewModel item)
        {
            item.IsPointerOver = true;
        }
    }

    private void OnToastPointerExited(object? sender, PointerEventArgs e)
    {
        if ((sender as StyledElement)?.DataContext is ToastItemViewModel item)
        {
            item.IsPointerOver = false;
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // While a dialog is open, Tab pressed with focus outside the dialog pulls focus back into
        // it. Tab inside the dialog is left for normal navigation.
        if (DialogOverlay.IsVisible && e.Key == Key.Tab)
        {
            if (!IsInsideDialog(FocusManager?.GetFocusedElement() as Avalonia.Visual))
            {
                FocusPreferredDialogControl();
                e.Handled = true;
            }

            return;
        }

        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape is handled in priority order: an open dialog, then a cancellable operation, then
        // the newest toast, then restoring maximized content. Only the first that applies acts.
        if (DialogOverlay.IsVisible)
        {
            EscapePressed?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        if (DataContext is MainWindowViewModel vm && vm.CancelOperationCommand.CanExecute(null))
        {
            vm.CancelOperationCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (DataContext is MainWindowViewModel mainV && mainV.Toasts.Items.Count > 0)
        {
            mainV.Toasts.DismissLatest();
            e.Handled = true;
            return;
        }

        if (DataContext is MainWindowViewModel maximizedVm && maximizedVm.IsContentMaximized)
        {
            maximizedVm.IsContentMaximized = false;
            e.Handled = true;
        }
    }

    private bool IsInsideDialog(Avalonia.Visual? visual)
    {
        // Compares each ancestor to DialogChrome by reference. A null visual yields false.
        for (var current = visual; current is not null; current = current.GetVisualParent())
        {
            if (ReferenceEquals(current, DialogChrome))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Comparison is element by element and order-sensitive, so the same levels in a different
    /// order count as unequal.
    /// </summary>
    private static bool TransparencyLevelsEqual(IReadOnlyList<WindowTransparencyLevel> current, IReadOnlyList<WindowTransparencyLevel> desired)
    {
        if (current.Count != desired.Count)
        {
            return false;
        }

        for (var i = 0; i < current.Count; i++)
        {
            if (current[i] != desired[i])
            {
                return false;
            }
        }

        return true;
    }
}
