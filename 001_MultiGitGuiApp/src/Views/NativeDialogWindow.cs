/*
 * Builds a frameless, always-on-top window whose content is one layer panel. The panel holds the
 * glass frame with the dialog host, a close button and eight resize grips. The close button,
 * Escape and a user close request are all turned into EscapeRequested instead of closing the
 * window. Only CloseForReal, or a close for another reason, actually ends it. Before showing, Fit
 * picks fixed or content-based sizing for the kind of dialog, and CenterOnOwner positions the
 * window after layout. Left presses on dialogTitle elements drag the window.
 */
namespace MultiGitGui.App.Views;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MultiGitGui.Ui.Controls;

/// <summary>
/// Owner-owned native frameless dialog window: hosts the dialog content with
/// its own close button, a title move-drag and edge resize grips.
/// </summary>
public sealed class NativeDialogWindow : Window
{
    /// <summary>Sheet reference size: <c>width = min(920, owner · 0.9)</c>.</summary>
    private const double SheetMaxWidth = 920;

    /// <summary>Sheet reference size: <c>height = min(700, owner · 0.9)</c>.</summary>
    private const double SheetMaxHeight = 700;

    /// <summary>Fraction of the owner's client size a dialog may take.</summary>
    private const double OwnerFraction = 0.9;

    /// <summary>
    /// Set only by CloseForReal; while false, OnClosing cancels user close requests.
    /// </summary>
    private bool _allowClose;

    public NativeDialogWindow()
    {
        Title = "Dialog";
        Width = SheetMaxWidth;
        Height = SheetMaxHeight;
        // These minimums also act as floors for the large-dialog sizes chosen in Fit.
        MinWidth = 640;
        MinHeight = 420;

        // Resizing goes through the edge grips added below.
        CanResize = true;
        WindowDecorations = WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The window stays on top and is shown without taking activation; Mica is requested first,
        // with no transparency as the fallback, over a transparent background.
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Mica, WindowTransparencyLevel.None };

        var frame = new DialogGlassBorder
        {
            Classes = { "dialog" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        DialogFrame = frame;

        Dialogs = new DialogHost
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        frame.Content = Dialogs;

        // Starts hidden; NativeDialogHost watches this panel's IsVisible to show or hide the whole
        // window.
        DialogLayer = new Panel
        {
            IsVisible = false,
            ClipToBounds = false,
        };
        DialogLayer.Children.Add(frame);

        CloseButton = new GlassButton
        {
            Width = 34,
            Height = 34,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 10, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = CreateCloseIcon(),
        };
        // The close button does not close the window; it raises EscapeRequested like the Escape
        // key.
        CloseButton.Click += OnCloseClick;
        DialogLayer.Children.Add(CloseButton);
        // The grips are added last and carry a high ZIndex, so they sit above the frame and the
        // close button at the window edges.
        AddResizeGrips(DialogLayer);

        KeyDown += OnKeyDownRequest;
        DialogLayer.PointerPressed += OnPointerPressedMove;
        Content = DialogLayer;
    }

    public Panel DialogLayer { get; }

    public DialogHost Dialogs { get; }

    public DialogGlassBorder DialogFrame { get; }

    public Button CloseButton { get; }

    public event EventHandler? EscapeRequested;

    /// <summary>
    /// Closes the window, bypassing the close interception in
    /// <see cref="OnClosing"/>.
    /// </summary>
    public void CloseForReal()
    {
        _allowClose = true;
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Only user close requests are intercepted and rerouted to EscapeRequested so the dialog's
        // own cancel path runs; closes for other reasons proceed normally.
        if (!_allowClose && e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            EscapeRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        base.OnClosing(e);
    }

    public void Fit(Size ownerClient, bool large)
    {
        // A zero or negative owner size means none is known, so the sheet constants serve as
        // limits. An owner of 1600×900 gives maxW 1440 and maxH 810.
        var maxW = ownerClient.Width > 0
            ? ownerClient.Width * OwnerFraction
            : SheetMaxWidth;
        var maxH = ownerClient.Height > 0
            ? ownerClient.Height * OwnerFraction
            : SheetMaxHeight;

        if (large)
        {
            // Workbench dialogs take a fixed share of the owner.
            DialogFrame.MaxWidth = double.PositiveInfinity;
            DialogFrame.MaxHeight = double.PositiveInfinity;
            SizeToContent = SizeToContent.Manual;
            // With the 1600×900 owner a workbench gets 1440×810; with a 600×400 owner, maxW 540 is
            // raised to 640 and maxH 360 to 420.
            Width = Math.Max(MinWidth, maxW);
            Height = Math.Max(MinHeight, maxH);
        }
        else
        {
            // Other dialogs size to their content within the sheet limits.
            DialogFrame.MaxWidth = Math.Min(SheetMaxWidth, maxW);
            DialogFrame.MaxHeight = Math.Min(SheetMaxHeight, maxH);

            // NaN clears any explicit size left by an earlier Fit, so that SizeToContent governs
            // the first layout.
            Width = double.NaN;
            Height = double.NaN;
            SizeToContent = SizeToContent.WidthAndHeight;

            // Deferred to Loaded priority so the first layout under the caps has already happened;
            // if the window was hidden in the meantime, the caps stay until the next Fit.
            Dispatcher.UIThread.Post(() =>
            {
                // Once laid out, pin the size and lift the caps so the user
                // can resize freely.
                if (!IsVisible)
                {
                    return;
                }

                SizeToContent = SizeToContent.Manual;
                DialogFrame.MaxWidth = double.PositiveInfinity;
                DialogFrame.MaxHeight = double.PositiveInfinity;
            }, DispatcherPriority.Loaded);
        }
    }

    public void CenterOnOwner()
    {
        if (Owner is not Window owner)
        {
            return;
        }

        // Deferred so that Bounds reflect the size chosen by Fit before the offsets are computed.
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsVisible)
            {
                return;
            }

            // Position is in pixels, so each window's bounds are scaled by its own RenderScaling.
            // An owner 1600 wide at scale 1.5 is 2400 px and a dialog 920 wide is 1380 px, so x =
            // owner.X + (2400 − 1380) / 2 = owner.X + 510, using integer division.
            var scale = RenderScaling;
            var ownerPx = new PixelSize(
                (int)Math.Round(owner.Bounds.Width * owner.RenderScaling),
                (int)Math.Round(owner.Bounds.Height * owner.RenderScaling));
            var dialogPx = new PixelSize(
                (int)Math.Round(Bounds.Width * scale),
                (int)Math.Round(Bounds.Height * scale));
            Position = new PixelPoint(
                owner.Position.X + ((ownerPx.Width - dialogPx.Width) / 2),
                owner.Position.Y + ((ownerPx.Height - dialogPx.Height) / 2));
        }, DispatcherPriority.Loaded);
    }

    public void FocusPreferredControl() => DialogFocus.FocusPreferred(DialogFrame);

    private void OnKeyDownRequest(object? sender, KeyEventArgs e)
    {
        // A control inside the dialog that already handled Escape keeps it; marking it handled
        // here stops further routing.
        if (e.Key == Key.Escape && !e.Handled)
        {
            EscapeRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }

    // Pressing a control with the dialogTitle class starts a window move drag;
    // presses on buttons, text boxes, combo boxes, lists and grids keep their
    // default handling.
    private void OnPointerPressedMove(object? sender, PointerPressedEventArgs e)
    {
        // Presses already handled, such as those a resize grip consumed, and presses other than
        // the left button never start a move.
        if (e.Handled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Walks up from the pressed element toward the window; the nearest match decides, so a
        // button inside a title area still acts as a button.
        for (var visual = e.Source as Visual; visual is not null && visual != this; visual = visual.GetVisualParent())
        {
            if (visual is Button or TextBox or ComboBox or ListBox or Avalonia.Controls.DataGrid)
            {
                return;
            }

            if (visual is Control { Classes: { } classes } && classes.Contains("dialogTitle"))
            {
                BeginMoveDrag(e);
                return;
            }
        }
    }

    /// <summary>
    /// Hand-built edge/corner grips: transparent hit-target Borders above the
    /// content that start a native resize drag while the window can resize.
    /// </summary>
    private void AddResizeGrips(Panel layer)
    {
        (WindowEdge Edge, HorizontalAlignment H, VerticalAlignment V, double W, double H2, StandardCursorType Cursor)[] grips =
        [
            (WindowEdge.North, HorizontalAlignment.Stretch, VerticalAlignment.Top, double.NaN, 4, StandardCursorType.SizeNorthSouth),
            (WindowEdge.South, HorizontalAlignment.Stretch, VerticalAlignment.Bottom, double.NaN, 4, StandardCursorType.SizeNorthSouth),
            (WindowEdge.West, HorizontalAlignment.Left, VerticalAlignment.Stretch, 4, double.NaN, StandardCursorType.SizeWestEast),
            (WindowEdge.East, HorizontalAlignment.Right, VerticalAlignment.Stretch, 4, double.NaN, StandardCursorType.SizeWestEast),
            (WindowEdge.NorthWest, HorizontalAlignment.Left, VerticalAlignment.Top, 8, 8, StandardCursorType.TopLeftCorner),
            (WindowEdge.NorthEast, HorizontalAlignment.Right, VerticalAlignment.Top, 8, 8, StandardCursorType.TopRightCorner),
            (WindowEdge.SouthWest, HorizontalAlignment.Left, VerticalAlignment.Bottom, 8, 8, StandardCursorType.BottomLeftCorner),
            (WindowEdge.SouthEast, HorizontalAlignment.Right, VerticalAlignment.Bottom, 8, 8, StandardCursorType.BottomRightCorner),
        ];

        // Edges are 4 px strips along one side and corners are 8×8 squares; NaN leaves the
        // stretched dimension to its alignment.
        foreach (var (edge, horizontal, vertical, width, height, cursor) in grips)
        {
            var grip = new Border
            {
                HorizontalAlignment = horizontal,
                VerticalAlignment = vertical,
                Width = width,
                Height = height,
                Background = Brushes.Transparent,
                Cursor = new Cursor(cursor),
                ZIndex = 100,
            };

            grip.PointerPressed += (_, e) =>
            {
                // CanResize is checked at press time, so turning it off later disables the grips
                // without removing them.
                if (CanResize
                    && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                {
                    BeginResizeDrag(edge, e);
                    // Marked handled so that OnPointerPressedMove, further up the route, does not
                    // also start a move drag.
                    e.Handled = true;
                }
            };

            layer.Children.Add(grip);
        }
    }

    private static Control CreateCloseIcon()
    {
        var icon = new PathIcon();

        // When no application or matching resources are found, a bare PathIcon is returned, so the
        // button still builds without an icon theme or shape.
        if (Avalonia.Application.Current is { } app)
        {
            if (app.TryFindResource("MggIcon", out var iconTheme)
                && iconTheme is ControlTheme theme)
            {
                icon.Theme = theme;
            }

            if (app.TryFindResource("MggIconClose", out var data)
                && data is Geometry geometry)
            {
                icon.Data = geometry;
            }
        }

        return icon;
    }

    /// <summary>
    /// Clicking close is reported as an escape request, so the owner of the dialog decides whether
    /// it closes.
    /// </summary>
    private void OnCloseClick(object? sender, RoutedEventArgs e) =>
        EscapeRequested?.Invoke(this, EventArgs.Empty);
}
