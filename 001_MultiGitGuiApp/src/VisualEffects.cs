/*
 * Applies the motion, backdrop, effects and wallpaper settings to a window. The main window
 * receives all four through its own methods, while any other window only gets a transparency
 * preference.
 */
using Avalonia;
using Avalonia.Controls;
using MultiGitGui.App.Views;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Controls;

namespace MultiGitGui.App;

internal static class VisualEffects
{
    public static void Apply(Window window, UiOptions ui)
    {
        if (Application.Current is { } application)
        {
            // The reduce-motion flag is also published application-wide so resources outside the
            // window can read it.
            application.Resources["MggReduceMotion"] = ui.ReduceMotion;
        }

        if (window is MainWindow main)
        {
            main.ApplyBackdropSource(ui.EnableLiveBackdrop);
            main.ApplyVisualEffects(ui.EnableVisualEffects);
            main.SetReduceMotion(ui.ReduceMotion);
            main.ApplyWallpaper(ui.WallpaperPath);
            return;
        }

        ApplyChrome(window, ui.EnableVisualEffects);
    }

    private static void ApplyChrome(Window window, bool enabled)
    {
        if (window is null)
        {
            return;
        }

        if (enabled)
        {
            // Avalonia tries these levels in order and uses the first one the platform supports,
            // falling back to no transparency.
            window.TransparencyLevelHint =
            [
                Avalonia.Controls.WindowTransparencyLevel.Mica,
                Avalonia.Controls.WindowTransparencyLevel.AcrylicBlur,
                Avalonia.Controls.WindowTransparencyLevel.Blur,
                Avalonia.Controls.WindowTransparencyLevel.None
            ];
            return;
        }

        window.TransparencyLevelHint =
        [
            Avalonia.Controls.WindowTransparencyLevel.None
        ];
    }
}
