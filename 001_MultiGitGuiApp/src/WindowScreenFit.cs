/*
 * Sizes and places windows on screen by forwarding to WindowPlacementFit. The shorter overloads
 * supply the 720 by 480 minimums, and a 1280 by 800 preferred size is exposed as constants.
 */
using Avalonia.Controls;
using MultiGitGui.Ui.Helpers;

namespace MultiGitGui.App;

internal static class WindowScreenFit
{
    public const double PreferredWidth = 1280;
    public const double PreferredHeight = 800;
    public const double PreferredMinWidth = 720;
    public const double PreferredMinHeight = 480;

    public static void Apply(
        Window window,
        double requestedWidth,
        double requestedHeight,
        bool maximize)
    {
        Apply(
            window,
            requestedWidth,
            requestedHeight,
            maximize,
            PreferredMinWidth,
            PreferredMinHeight);
    }

    public static void Apply(
        Window window,
        double requestedWidth,
        double requestedHeight,
        bool maximize,
        double preferredMinWidth,
        double preferredMinHeight)
    {
        // The two null arguments and the trailing true are the same on every call here; EnsureFits
        // passes false in that last position instead.
        WindowPlacementFit.Apply(window, requestedWidth, requestedHeight, maximize, null, null,
            preferredMinWidth, preferredMinHeight, true);
    }

    public static void EnsureFits(Window window)
        => EnsureFits(window, PreferredMinWidth, PreferredMinHeight);

    public static void EnsureFits(Window window, double preferredMinWidth, double preferredMinHeight)
        => WindowPlacementFit.EnsureFits(window, preferredMinWidth, preferredMinHeight, false);
}
