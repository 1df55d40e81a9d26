using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace MultiGitGui.DiffTool;

/// <summary>
/// Transparent window pipeline for the diff tool windows. No wallpaper sampling:
/// the OS must sample what is actually behind the diff window.
/// </summary>
public static class DiffToolGlass
{
    /// <summary>
    /// Opaque colour used only when the theme defines no fallback brush.
    /// </summary>
    private static readonly IBrush OpaqueWindowFallback = new SolidColorBrush(Color.Parse("#FFF0F3F7"));

    public static void Enable(Window window)
    {
        // The class lets styles switch to their translucent variants.
        window.Classes.Set("visualEffects", true);

        // Ask the OS for a transparent window.
        window.TransparencyLevelHint =
        [
            WindowTransparencyLevel.Transparent
        ];

        // Shown when the OS cannot provide transparency.
        window.TransparencyBackgroundFallback =
            ResolveBrush("MggWindowFallbackBrush") ?? OpaqueWindowFallback;

        // Without a running application there are no resources to remap; window settings above
        // still apply.
        if (Application.Current is not { } application)
        {
            return;
        }

        // Translucent popover/tooltip brushes (not post-frost dim scrims).
        application.Resources["MggBackdropEnabled"] = true;
        RemapResourceIfFound(application, "MggPopoverBackgroundBrush", "MggPopoverGlassBrush");
        RemapResourceIfFound(application, "MggTooltipBackgroundBrush", "MggTooltipGlassBrush");
    }

    /// <summary>
    /// Leaves the target untouched when the source brush is missing, so the opaque default stays.
    /// </summary>
    private static void RemapResourceIfFound(Application application, string targetKey, string sourceKey)
    {
        var brush = ResolveBrush(sourceKey);
        if (brush is not null)
            application.Resources[targetKey] = brush;
    }

    private static IBrush? ResolveBrush(string key)
    {
        // Lookup uses the current theme variant, so remapped brushes match the theme active at
        // Enable time.
        if (Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var brush) == true
            && brush is IBrush b)
        {
            return b;
        }

        return null;
    }
}
