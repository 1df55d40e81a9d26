/*
 * Chooses window and popup corner geometry from the active visual style and the detected platform.
 * Only NativeBlur changes the result: Windows 11 lets the OS round the window with a square,
 * outline-free app frame, macOS uses a fixed 10 radius, and other combinations use the theme's
 * window radius with a 1-pixel outline.
 */
using System;
using Avalonia.Controls;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Platform.NativeBackdrop;

namespace MultiGitGui.Ui.Theming;

public readonly record struct WindowCornerSpec(
    bool OsRoundsWindow,
    double AppFrameRadius,
    double OutlineThickness);

public static class WindowCornerPolicy
{
    public const double MacNativeRadius = 10d;

    public static WindowCornerSpec Resolve(
        VisualStyle style,
        NativeBackdropCapabilities capabilities,
        double windowRadius)
    {
        ArgumentNullException.ThrowIfNull(capabilities);

        if (style == VisualStyle.NativeBlur)
        {
            if (capabilities.IsWindows11)
            {
                return new WindowCornerSpec(OsRoundsWindow: true, AppFrameRadius: 0d, OutlineThickness: 0d);
            }

            if (capabilities.IsMac)
            {
                return new WindowCornerSpec(OsRoundsWindow: false, AppFrameRadius: MacNativeRadius, OutlineThickness: 1d);
            }
        }

        return new WindowCornerSpec(OsRoundsWindow: false, AppFrameRadius: windowRadius, OutlineThickness: 1d);
    }

    public static double PopupRadius(NativeBackdropCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        // Windows popups get square corners, other platforms a 6 radius.
        return capabilities.IsWindows ? 0d : 6d;
    }

    public static WindowCornerSpec Current(Control window)
    {
        // Uses the TopLeft of the window radius token, or 8 when the resource is missing or not a
        // CornerRadius.
        var radius = window.TryGetResource(RadiusTokens.Window, window.ActualThemeVariant, out var value)
            && value is Avalonia.CornerRadius corner
            ? corner.TopLeft
            : 8d;

        return Current(radius);
    }

    /// <summary>
    /// Detected capabilities are read only under NativeBlur; otherwise an empty capabilities record
    /// is passed, which Resolve ignores because the style is not NativeBlur.
    /// </summary>
    public static WindowCornerSpec Current(double windowRadius) => Resolve(
        VisualStyleRuntime.Active,
        VisualStyleRuntime.UsesNativeBackdrop
            ? NativeBackdropRuntime.Capabilities
            : new NativeBackdropCapabilities(),
        windowRadius);
}
