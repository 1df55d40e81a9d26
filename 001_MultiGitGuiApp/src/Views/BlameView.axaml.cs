using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MultiGitGui.App.ViewModels;

namespace MultiGitGui.App.Views;

/// <summary>
/// Code-behind for <see cref="BlameView"/>. Keeps the column header in step
/// with the rows' horizontal scroll, sizes the File column to the longest
/// line of the loaded rows (via <see cref="BlameViewLayout.FitFileColumn"/>),
/// pads the bottom of the list so the last lines can be scrolled up, and
/// turns drags on the header divider handles (indices 0–4) into column
/// resizes through <see cref="BlameViewLayout"/>.
/// </summary>
public partial class BlameView : UserControl
{
    // Part of the viewport that stays revealed when overscrolled to the end.
    private const double OverscrollRevealFraction = 0.3;

    private ListBox? _blameList;
    private ScrollViewer? _blameListScroll;
    private Border? _headerClip;
    private Grid? _headerHandles;
    private bool _dragging;
    private Point _dragStart;
    private double _dragStartWidth;
    private Border? _dragHandle;
    private INotifyCollectionChanged? _rowsNotify;
    private bool _pendingScrollReset;
    private readonly TranslateTransform _headerTranslate = new TranslateTransform();
    private double _denseRowHeight = 18d;
    /// <summary>
    /// -1 means no drag is in progress.
    /// </summary>
    private int _dragColumn = -1;

    // Last-known monospace character width (lazily measured, then cached).
    // Used to size the File column; invalidated when the DataContext changes.
    private double _charWidthCache = double.NaN;

    public BlameView()
    {
        InitializeComponent();

        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += OnDetached;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // FindControl is safe: named in XAML under this UserControl's own namescope.
        _headerClip = this.FindControl<Border>("BlameHeaderClip") ?? _headerClip;
        _headerHandles = this.FindControl<Grid>("BlameHeaderHandles") ?? _headerHandles;

        _denseRowHeight = GetDenseRowHeight();

        var headerHost = this.FindControl<Panel>("BlameHeaderHost");
        if (headerHost != null)
        {
            // This single transform instance is mutated by SyncHeaderTranslation; it is never
            // replaced.
            headerHost.RenderTransform = _headerTranslate;
        }

        _blameList = this.FindControl<ListBox>("BlameList") ?? _blameList;
        if (_blameList != null)
        {
            // The ScrollViewer only exists once the list's template is applied.
            _blameList.TemplateApplied += OnListTemplateApplied;
        }

        // Subscribe synchronously if the template is already applied.
        SubscribeListScroll();

        HookHandles();
        TrySubscribeRows();
        // Work that needs post-layout geometry / rows is posted to the UI thread.
        Dispatcher.UIThread.Post(UpdateFileColumnWidth, Avalonia.Threading.DispatcherPriority.Loaded);
        Dispatcher.UIThread.Post(UpdateOverscrollPadding, Avalonia.Threading.DispatcherPriority.Loaded);
        Dispatcher.UIThread.Post(ApplyPendingScrollReset, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        UnsubscribeListScroll();

        if (_blameList != null)
        {
            _blameList.TemplateApplied -= OnListTemplateApplied;
        }

        UnhookHandles();

        _blameList = null;
        // Must be cleared, because SubscribeListScroll returns early while a ScrollViewer is held,
        // and the next attach would then never resubscribe.
        _blameListScroll = null;
        _headerClip = null;
        _headerHandles = null;
    }

    private void SubscribeListScroll()
    {
        // A held ScrollViewer means the handlers are already attached.
        if (_blameList == null || _blameListScroll != null)
        {
            return;
        }

        // The ScrollViewer lives in the list's ControlTemplate; find it by a
        // visual descendant walk.
        _blameListScroll = FindListScrollViewer();
        if (_blameListScroll is null)
        {
            return;
        }

        _blameListScroll.ScrollChanged += OnListScrollChanged;

        // The File column fit and the overscroll padding depend on the
        // viewport size, so recompute them when it changes.
        _blameListScroll.SizeChanged += OnListSizeChanged;

        SyncHeaderTranslation();

        // The viewport height is now real; apply the padding before paint.
        UpdateOverscrollPadding();

        ApplyPendingScrollReset();
    }

    private void UnsubscribeListScroll()
    {
        if (_blameListScroll != null)
        {
            _blameListScroll.ScrollChanged -= OnListScrollChanged;
            _blameListScroll.SizeChanged -= OnListSizeChanged;
        }
    }

    private void OnListTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        SubscribeListScroll();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        TrySubscribeRows();

        // The new context may render with other font resources; measure again.
        _charWidthCache = double.NaN;

        // Defer: schedule the work for the next layout pass.
        Dispatcher.UIThread.Post(UpdateFileColumnWidth, Avalonia.Threading.DispatcherPriority.Loaded);
        Dispatcher.UIThread.Post(UpdateOverscrollPadding, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void TrySubscribeRows()
    {
        // The same collection instance is never subscribed twice.
        if (DataContext is BlameViewModel viewModel && !ReferenceEquals(_rowsNotify, viewModel.Rows))
        {
            UnsubscribeRows();
            _rowsNotify = viewModel.Rows;
            if (_rowsNotify != null)
            {
                _rowsNotify.CollectionChanged += OnRowsChanged;
            }
        }
    }

    private void UnsubscribeRows()
    {
        if (_rowsNotify != null)
        {
            _rowsNotify.CollectionChanged -= OnRowsChanged;
            _rowsNotify = null;
        }
    }

    private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only Reset scrolls to the top. Adds and removes keep the current position.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            ResetScrollPosition();
        }

        Dispatcher.UIThread.Post(UpdateFileColumnWidth, Avalonia.Threading.DispatcherPriority.Loaded);
        Dispatcher.UIThread.Post(UpdateOverscrollPadding, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void ResetScrollPosition()
    {
        if (_blameListScroll == null)
        {
            _blameListScroll = FindListScrollViewer();
        }

        if (_blameListScroll != null)
        {
            _pendingScrollReset = false;
            // Collection reset (rebind with new rows): move to the TOP.
            if (_blameListScroll.Offset != default)
            {
                _blameListScroll.Offset = default;
                SyncHeaderTranslation();
            }
        }
        else
        {
            // List (or its ScrollViewer) not attached — or attached but not
            // yet TEMPLATED — when the rebind lands: defer the reset to
            // the next attach instead of aborting it.
            _pendingScrollReset = true;
        }
    }

    /// <summary>
    /// Runs a deferred scroll-to-top once the list's ScrollViewer exists.
    /// While a row is selected the reset stays pending.
    /// </summary>
    private void ApplyPendingScrollReset()
    {
        if (!_pendingScrollReset)
        {
            return;
        }
        if (_blameListScroll == null)
        {
            _blameListScroll = FindListScrollViewer();
        }

        // A selected row keeps the reset pending. It is retried on the next attach or when the
        // template is applied again.
        if (_blameListScroll == null || (DataContext is BlameViewModel viewModel && viewModel.SelectedRow != null))
        {
            return;
        }

        _pendingScrollReset = false;
        _blameListScroll.Offset = default;
        SyncHeaderTranslation();
    }

    private ScrollViewer? FindListScrollViewer()
    {
        if (_blameList == null)
        {
            return null;
        }

        // This takes the first ScrollViewer in the descendant walk as the list's own.
        return _blameList.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
    }

    private void OnListScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        SyncHeaderTranslation();
    }

    private void OnListSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateFileColumnWidth();
        UpdateOverscrollPadding();
    }

    private void SyncHeaderTranslation()
    {
        var offsetX = _blameListScroll?.Offset.X ?? 0d;
        // Negated so the header moves opposite to the content, e.g. scroll offset 120 gives X =
        // -120 and keeps the columns aligned.
        _headerTranslate.X = -offsetX;
    }

    private void UpdateOverscrollPadding()
    {
        if (_blameList == null || DataContext is not BlameViewModel viewModel)
        {
            return;
        }

        // With no rows the padding is removed.
        var rowCount = viewModel.Rows.Count;
        if (rowCount <= 0)
        {
            _blameList.Padding = new Thickness(0d);
            return;
        }

        // Before the ScrollViewer is found, the list's own height stands in for the viewport.
        var viewportHeight = _blameListScroll?.Viewport.Height ?? _blameList.Bounds.Height;
        if (viewportHeight <= 0d)
        {
            // With no height yet, the previous padding is kept until the next size change.
            return;
        }

        // Only when the rows overflow the viewport: let the last line scroll
        // up until just the reveal fraction of the viewport is still filled.
        var bottom = rowCount * _denseRowHeight > viewportHeight
            ? viewportHeight * (1 - OverscrollRevealFraction)
            : 0d;
        // Worked example: viewport 600, 50 rows × 18 = 900 > 600, so bottom = 600 × 0.7 = 420. The
        // last row can then rise until the rows fill only the top 180 px, which is 0.3 of the
        // viewport.
        _blameList.Padding = new Thickness(0d, 0d, 0d, bottom);
    }

    private double GetDenseRowHeight()
    {
        var app = Application.Current;
        // The application resource for the active theme variant wins over one found from this
        // control. Non-double or non-positive values are ignored.
        if (app != null
            && app.TryFindResource("MggDenseRowHeight", app.ActualThemeVariant, out var appValue)
            && appValue is double appHeight
            && appHeight > 0d)
        {
            return appHeight;
        }

        if (this.TryFindResource("MggDenseRowHeight", out var localValue)
            && localValue is double localHeight
            && localHeight > 0d)
        {
            return localHeight;
        }

        // This matches the field's initial value.
        return 18d;
    }

    private void UpdateFileColumnWidth()
    {
        if (DataContext is not BlameViewModel viewModel)
        {
            return;
        }

        if (_blameList == null)
        {
            _blameList = this.FindControl<ListBox>("BlameList");
        }

        // Zero width means the list is not laid out yet, so fitting is skipped.
        var listWidth = _blameList?.Bounds.Width ?? 0d;
        if (listWidth <= 0d)
        {
            return;
        }

        var longestLine = 0;
        foreach (var row in viewModel.Rows)
        {
            // Length counts UTF-16 units, so each tab or wide character counts as one cell. Null
            // text counts as 0.
            var length = row.Text?.Length ?? 0;
            if (length > longestLine)
            {
                longestLine = length;
            }
        }

        var charWidth = GetCharWidth();
        BlameViewLayout.FitFileColumn(longestLine, charWidth, listWidth);
    }

    private double GetCharWidth()
    {
        // NaN means not measured. A non-positive value is measured again.
        if (!double.IsNaN(_charWidthCache) && _charWidthCache > 0d)
        {
            return _charWidthCache;
        }

        try
        {
            var fontSize = 12d;
            var app = Application.Current;
            if (app != null
                && app.TryFindResource("MggMonoFontSize", app.ActualThemeVariant, out var appSize)
                && appSize is double appFontSize)
            {
                fontSize = appFontSize;
            }
            else if (this.TryFindResource("MggMonoFontSize", out var localSize)
                     && localSize is double localFontSize)
            {
                fontSize = localFontSize;
            }

            FontFamily? family = null;
            // The family is looked up at application level only. Without it the default font is
            // measured.
            if (app != null
                && app.TryFindResource("MggMonoFontFamily", app.ActualThemeVariant, out var familyValue)
                && familyValue is FontFamily monoFamily)
            {
                family = monoFamily;
            }

            var typeface = new Typeface(family ?? FontFamily.Default, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
            // The width of "M" stands in for every cell of the monospace font. The brush has no
            // effect on width.
            var measured = new FormattedText("M", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.White).Width;
            // Only a plausible width under 100 px is cached. Anything else falls to the estimate.
            if (measured > 0d && measured < 100d)
            {
                _charWidthCache = measured;
                return _charWidthCache;
            }
        }
        catch
        {
            // Fall back to an estimate from the font size below.
        }

        var fallbackSize = 12d;
        var current = Application.Current;
        if (current != null
            && current.TryFindResource("MggMonoFontSize", current.ActualThemeVariant, out var sizeValue)
            && sizeValue is double resourceSize)
        {
            fallbackSize = resourceSize;
        }

        // The estimate is cached too, e.g. size 12 gives 7.2. Measuring is not retried until the
        // DataContext changes.
        _charWidthCache = fallbackSize * 0.6;
        return _charWidthCache;
    }

    private void HookHandles()
    {
        if (_headerHandles == null)
        {
            _headerHandles = this.FindControl<Grid>("BlameHeaderHandles");
        }

        if (_headerHandles == null)
        {
            return;
        }

        foreach (var child in _headerHandles.Children)
        {
            // Only Border children act as handles.
            if (child is Border handle)
            {
                handle.PointerPressed += OnHandlePointerPressed;
                handle.PointerMoved += OnHandlePointerMoved;
                handle.PointerReleased += OnHandlePointerReleased;
                // Capture loss must end the drag, or a later move would keep resizing.
                handle.PointerCaptureLost += OnHandlePointerCaptureLost;
            }
        }
    }

    private void UnhookHandles()
    {
        if (_headerHandles == null)
        {
            return;
        }

        foreach (var child in _headerHandles.Children)
        {
            if (child is Border handle)
            {
                handle.PointerPressed -= OnHandlePointerPressed;
                handle.PointerMoved -= OnHandlePointerMoved;
                handle.PointerReleased -= OnHandlePointerReleased;
                handle.PointerCaptureLost -= OnHandlePointerCaptureLost;
            }
        }
    }

    private void OnHandlePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border handle)
        {
            return;
        }

        if (!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Column index: from the Tag, else from a "HandleN" name, else from
        // the handle's position among the header handles.
        var column = -1;
        if (handle.Tag is int tagIndex)
        {
            column = tagIndex;
        }
        else if (handle.Tag is string tagText && int.TryParse(tagText, out var parsedTag))
        {
            column = parsedTag;
        }
        else if (handle.Name is { } name && name.StartsWith("Handle") && int.TryParse(name.Substring(6), out var parsedName))
        {
            column = parsedName;
        }
        else if (_headerHandles != null)
        {
            column = _headerHandles.Children.IndexOf(handle);
        }

        // Only the five header columns 0–4 are resizable. Any other index leaves no drag started.
        if (column < 0 || column > 4)
        {
            return;
        }

        _dragging = true;
        _dragColumn = column;
        _dragHandle = handle;

        if (_headerClip == null)
        {
            _headerClip = this.FindControl<Border>("BlameHeaderClip");
        }

        // Measured against the clip, not the handle, because the handle moves as its column
        // widens; deltas taken in the handle's own space would shrink while dragging. The clip is
        // outside the translated host, so horizontal scroll does not shift the origin either.
        _dragStart = e.GetPosition(_headerClip ?? handle);
        _dragStartWidth = BlameViewLayout.GetWidth(column);
        // Capture keeps moves flowing after the pointer leaves the 4 px handle.
        e.Pointer.Capture(handle);
        e.Handled = true;
    }

    private void OnHandlePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_dragging || _dragHandle == null || _dragColumn < 0)
        {
            return;
        }

        // A move without the left button is ignored, but the drag stays armed until release or
        // capture loss.
        if (!e.GetCurrentPoint(_dragHandle).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (_headerClip == null)
        {
            _headerClip = this.FindControl<Border>("BlameHeaderClip");
        }

        var position = e.GetPosition(_headerClip ?? _dragHandle);
        var delta = position.X - _dragStart.X;
        // The width comes from the width at press plus the total pointer travel, not per-move
        // steps. For example, a start of 120 plus 30 px of travel gives Resize(column, 150).
        BlameViewLayout.Resize(_dragColumn, _dragStartWidth + delta);
        e.Handled = true;
    }

    private void OnHandlePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        _dragging = false;
        _dragColumn = -1;
        if (_dragHandle != null)
        {
            e.Pointer.Capture(null);
            _dragHandle = null;
        }

        e.Handled = true;
    }

    private void OnHandlePointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Reached when capture is taken away, e.g. by another control. The column keeps its last
        // resized width.
        _dragging = false;
        _dragColumn = -1;
        _dragHandle = null;
    }
}
