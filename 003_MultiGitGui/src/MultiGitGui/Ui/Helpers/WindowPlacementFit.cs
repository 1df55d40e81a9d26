/*
 * Sizes and places Avalonia windows against a monitor's working area. Apply picks a screen
 * (restore point first, then the window's own screen, then the primary screen) and converts its
 * pixel working area to DIPs using the screen scaling. It clamps the size between the minimum and
 * that area minus a margin, then places the window at the restore point if
 * DiffToolWindowPlacementRules still finds it on a screen, or centers it otherwise. When no screen
 * can be resolved, ApplyWithoutScreen sizes the window with fixed bounds instead. EnsureFits
 * reruns Apply on an already shown window, and TryRestorePosition validates a saved point on its
 * own for dialogs.
 */
namespace MultiGitGui.Ui.Helpers;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using MultiGitGui.Core.Settings;

/// <summary>
/// Fits new diff-tool shells to the monitor working area instead of one global
/// default size.
/// </summary>
public static class WindowPlacementFit
{
    public const double PreferredWidth = 1280;
    public const double PreferredHeight = 800;
    public const double PreferredMinWidth = 720;
    public const double PreferredMinHeight = 480;

    /// <summary>
    /// Sizes the toplevel to the active screen (call before <c>Show</c> or from <c>Opened</c>).
    /// Optional restore X/Y are applied when they still overlap the working area.
    /// </summary>
    public static AppliedWindowPlacement Apply(
        Window window,
        double requestedWidth,
        double requestedHeight,
        bool maximize,
        System.Nullable<int> restoreX = default,
        System.Nullable<int> restoreY = default,
        double preferredMinWidth = PreferredMinWidth,
        double preferredMinHeight = PreferredMinHeight,
        bool setPosition = true)
    {
        Screen? screen = ResolveScreen(window, restoreX, restoreY);
        if (screen is null)
        {
            return ApplyWithoutScreen(
                window,
                requestedWidth,
                requestedHeight,
                maximize,
                restoreX,
                restoreY,
                preferredMinWidth,
                preferredMinHeight,
                setPosition);
        }

        // A non-positive scaling is treated as 1, which avoids dividing by zero below.
        double scale = screen.Scaling <= 0 ? 1 : screen.Scaling;
        var working = screen.WorkingArea;
        // Working-area pixels are converted to DIPs and 24 DIPs are kept free. For example, a
        // 1920x1040 area at scale 1.5 allows at most 1256x669.3 DIPs, so a 1280x800 request
        // becomes 1256x669.3.
        double maxWidthDip = Math.Max(320, working.Width / scale - 24);
        double maxHeightDip = Math.Max(240, working.Height / scale - 24);

        // The minimums are capped at the maximums because Math.Clamp throws when its minimum
        // exceeds its maximum.
        window.MinWidth = Math.Min(Math.Max(0, preferredMinWidth), maxWidthDip);
        window.MinHeight = Math.Min(Math.Max(0, preferredMinHeight), maxHeightDip);

        double widthDip = Math.Clamp(
            requestedWidth > 0 ? requestedWidth : PreferredWidth,
            window.MinWidth,
            maxWidthDip);
        double heightDip = Math.Clamp(
            requestedHeight > 0 ? requestedHeight : PreferredHeight,
            window.MinHeight,
            maxHeightDip);

        window.Width = widthDip;
        window.Height = heightDip;

        // The position is computed even when setPosition is false, so the returned placement still
        // reports where the window would go.
        var position = ResolvePosition(window, working, widthDip, heightDip, scale, restoreX, restoreY);
        if (setPosition)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Position = position;
        }
        else
        {
            window.WindowStartupLocation = restoreX.HasValue && restoreY.HasValue
                ? WindowStartupLocation.Manual
                : WindowStartupLocation.CenterScreen;
        }

        bool maximized = false;
        // The fit test uses the preferred minimums as passed, not the capped MinWidth and
        // MinHeight. An 800x600 area at scale 1 gives 776x576, which is at least 720x480, so the
        // window is maximized.
        if (maximize && FitsMaximized(maxWidthDip, maxHeightDip, preferredMinWidth, preferredMinHeight))
        {
            window.WindowState = WindowState.Maximized;
            maximized = true;
        }

        return new AppliedWindowPlacement(
            widthDip,
            heightDip,
            position.X,
            position.Y,
            maximized);
    }

    /// <summary>
    /// Returns the saved toplevel position when it still fits inside a monitor working area.
    /// Used for dialogs so they are not reset to default positions.
    /// </summary>
    public static System.Nullable<PixelPoint> TryRestorePosition(
        Window window, System.Nullable<int> restoreX, System.Nullable<int> restoreY)
    {
        // Both coordinates are required; if either one is missing, null is returned.
        if (restoreX is not { } x || restoreY is not { } y)
        {
            return null;
        }

        var rects = CollectWorkingAreas(window);
        // With no screen information the saved point cannot be checked, so it is returned as-is.
        if (rects.Count == 0)
        {
            return new PixelPoint(x, y);
        }

        // Scaling comes from the screen under the point or else the primary screen. It stays 1 if
        // neither is available or the lookup throws, and it only feeds the margin passed to the
        // on-screen check.
        double scale = 1;
        try
        {
            var reference = window.Screens?.ScreenFromPoint(new PixelPoint(x, y))
                ?? window.Screens?.Primary;
            if (reference is { Scaling: > 0 })
            {
                scale = reference.Scaling;
            }
        }
        catch
        {
        }

        int marginPixels = DiffToolWindowPlacementRules.MarginPixels(scale);
        if (!DiffToolWindowPlacementRules.IsPositionOnAnyScreen(x, y, rects, marginPixels))
        {
            return null;
        }

        return new PixelPoint(x, y);
    }

    /// <summary>
    /// Shrinks and centers the current toplevel on its monitor after the window is shown.
    /// </summary>
    public static AppliedWindowPlacement EnsureFits(
        Window window,
        double preferredMinWidth = PreferredMinWidth,
        double preferredMinHeight = PreferredMinHeight,
        bool keepPosition = false)
    {
        // A maximized or full-screen window is left untouched, and its current bounds are reported
        // with the maximized flag set.
        if (window.WindowState is WindowState.Maximized or WindowState.FullScreen)
        {
            var maximized = window.Position;
            return new AppliedWindowPlacement(
                window.Width,
                window.Height,
                maximized.X,
                maximized.Y,
                true);
        }

        // With keepPosition the current position becomes the restore point, so it is kept while
        // still on a screen. Otherwise ResolvePosition centers the window.
        return Apply(
            window,
            window.Width,
            window.Height,
            maximize: false,
            restoreX: keepPosition ? window.Position.X : default(int?),
            restoreY: keepPosition ? window.Position.Y : default(int?),
            preferredMinWidth: preferredMinWidth,
            preferredMinHeight: preferredMinHeight,
            setPosition: true);
    }

    private static AppliedWindowPlacement ApplyWithoutScreen(
        Window window,
        double requestedWidth,
        double requestedHeight,
        bool maximize,
        System.Nullable<int> restoreX,
        System.Nullable<int> restoreY,
        double preferredMinWidth,
        double preferredMinHeight,
        bool setPosition)
    {
        window.MinWidth = Math.Max(0, preferredMinWidth);
        window.MinHeight = Math.Max(0, preferredMinHeight);

        double widthDip = Math.Clamp(
            requestedWidth > 0 ? requestedWidth : PreferredWidth,
            window.MinWidth,
            10000);
        double heightDip = Math.Clamp(
            requestedHeight > 0 ? requestedHeight : PreferredHeight,
            window.MinHeight,
            10000);

        window.Width = widthDip;
        window.Height = heightDip;

        // Unlike Apply, x and y stay null without a restore point, because no working area is
        // known from which to compute a centered position.
        int? x = null, y = null;
        if (restoreX is { } rx && restoreY is { } ry)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            if (setPosition)
            {
                window.Position = new PixelPoint(rx, ry);
            }

            x = rx;
            y = ry;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        if (maximize)
        {
            window.WindowState = WindowState.Maximized;
        }

        // The maximize request is reported as given, since no screen size is available for a fit
        // check.
        return new AppliedWindowPlacement(window.Width, window.Height, x, y, maximize);
    }

    private static PixelPoint ResolvePosition(
        Window window,
        PixelRect working,
        double widthDip,
        double heightDip,
        double scale,
        System.Nullable<int> restoreX,
        System.Nullable<int> restoreY)
    {
        if (restoreX is { } x && restoreY is { } y)
        {
            var rects = CollectWorkingAreas(window);
            int marginPixels = DiffToolWindowPlacementRules.MarginPixels(scale);
            // An empty screen list means the point cannot be checked, so it is accepted rather
            // than discarded.
            if (rects.Count == 0 || DiffToolWindowPlacementRules.IsPositionOnAnyScreen(x, y, rects, marginPixels))
            {
                return new PixelPoint(x, y);
            }
        }

        return CenterInWorkingArea(working, widthDip, heightDip, scale);
    }

    /// <summary>
    /// Any exception while querying screens yields null, which sends Apply to ApplyWithoutScreen.
    /// </summary>
    private static Screen? ResolveScreen(Window window, System.Nullable<int> restoreX, System.Nullable<int> restoreY)
    {
        try
        {
            var screens = window.Screens;
            if (screens is null)
            {
                return null;
            }

            if (restoreX is { } x && restoreY is { } y)
            {
                var restored = screens.ScreenFromPoint(new PixelPoint(x, y));
                if (restored is not null)
                {
                    return restored;
                }
            }

            return screens.ScreenFromWindow(window)
                ?? screens.ScreenFromPoint(window.Position)
                ?? screens.Primary;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each screen's working area is copied into PixelWorkingArea values for the on-screen check.
    /// On failure an empty list is returned, which the callers treat as "accept the saved point".
    /// </summary>
    private static List<PixelWorkingArea> CollectWorkingAreas(Window window)
    {
        try
        {
            var all = window.Screens?.All;
            if (all is null || all.Count == 0)
            {
                return [];
            }

            var list = new List<PixelWorkingArea>(all.Count);
            foreach (var screen in all)
            {
                var rect = screen.WorkingArea;
                list.Add(new PixelWorkingArea(rect.X, rect.Y, rect.Width, rect.Height));
            }

            return list;
        }
        catch
        {
            return [];
        }
    }

    private static PixelPoint CenterInWorkingArea(
        PixelRect working,
        double widthDip,
        double heightDip,
        double scale)
    {
        // Centering works in physical pixels, so the DIP size is multiplied by the scaling. For
        // example, 1256 DIPs at 1.5 give 1884 px, and in a 1920 px area at X=0 the window starts
        // at x=18. Math.Max keeps a window larger than the area at the area's top-left corner.
        int widthPx = (int)Math.Round(widthDip * scale);
        int heightPx = (int)Math.Round(heightDip * scale);

        int x = working.X + Math.Max(0, (working.Width - widthPx) / 2);
        int y = working.Y + Math.Max(0, (working.Height - heightPx) / 2);

        return new PixelPoint(x, y);
    }

    private static bool FitsMaximized(double availableWidth, double availableHeight, double preferredMinWidth, double preferredMinHeight) =>
        availableWidth >= preferredMinWidth && availableHeight >= preferredMinHeight;
}
