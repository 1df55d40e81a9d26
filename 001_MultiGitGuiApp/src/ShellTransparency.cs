using System.Collections.Generic;
using System;
using MultiGitGui.Ui.Platform.NativeBackdrop;
using MultiGitGui.Ui.Theming;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia;


namespace MultiGitGui.App;

/// <summary>
/// Picks the workbench window's transparency per visual style: a native backdrop, an opaque themed
/// brush, or a transparent surface with a level list resolved per platform.
/// </summary>
internal static class ShellTransparency
{
    private static readonly IReadOnlyList<WindowTransparencyLevel> GlassMac =
        new[]
        {
            // macOS frosted rendering has had blank-window reports on this
            // Avalonia path. Prefer AcrylicBlur only when it materialises an
            // actual effect; otherwise fall back to the already configured
            // transparent surface below.
            WindowTransparencyLevel.AcrylicBlur,
            WindowTransparencyLevel.Transparent,
        };

    private static readonly IReadOnlyList<WindowTransparencyLevel> TransparentOnly =
        new[] { WindowTransparencyLevel.Transparent };

    /// <summary>
    /// Only macOS outside neumorphism gets the blur-then-transparent list; every other combination
    /// requests plain transparency.
    /// </summary>
    public static IReadOnlyList<WindowTransparencyLevel> Resolve(bool isMacOs, bool isNeumorphic) =>
        isMacOs && !isNeumorphic ? GlassMac : TransparentOnly;

    public static void ApplyToWorkbench(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Native backdrop styles hand the window over entirely and skip the brush and hint setup
        // below.
        if (VisualStyleRuntime.UsesNativeBackdrop)
        {
            NativeBackdropRuntime.Attach(window, false);
            return;
        }
        if (VisualStyleRuntime.IsOpaque)
        {
            // macOS Fluent acrylic is translucent by design but is not a real
            // compositor backdrop blur by itself. Keep the OpenGL surface from
            // requesting native blur so Modern Fluent remains an ordinary dark
            // opaque window with only local material effects.
            window.TransparencyLevelHint = new[] { WindowTransparencyLevel.None };
            // Binding rather than assigning lets the background follow the resource when the theme
            // dictionary swaps "MggNeuBaseBrush".
            window.Bind(
                TemplatedControl.BackgroundProperty,
                window.GetResourceObservable("MggNeuBaseBrush"));
            return;
        }

        window.Background = Brushes.Transparent;
        // The fallback stays transparent too, so a platform that refuses every requested level
        // does not paint an opaque fallback colour behind the content.
        window.TransparencyBackgroundFallback = Brushes.Transparent;
        window.TransparencyLevelHint = Resolve(
            OperatingSystem.IsMacOS(),
            false);
        // The "visualEffects" class is added only on this transparent path.
        window.Classes.Add("visualEffects");
    }
}
