using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Ui.Platform.NativeBackdrop;

/// <summary>
/// Applies the OS backdrop material to a window. Where the platform offers none (any OS but Windows
/// and macOS, transparency effects off, high contrast) the spec resolves to Opaque and the window
/// keeps its themed opaque background.
/// </summary>
public static class NativeBackdropRuntime
{
    private static readonly Lazy<NativeBackdropCapabilities> DetectedCapabilities =
        new(NativeBackdropCapabilities.Detect);

    private static readonly NativeBackdropOptions DefaultOptions =
        NativeBackdropNormalizer.Normalize(new NativeBackdropOptions());

    /// <summary>Detected once per process.</summary>
    public static NativeBackdropCapabilities Capabilities => DetectedCapabilities.Value;

    public static void Attach(TopLevel topLevel, bool isPopup)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        var capabilities = Capabilities;
        var accent = Application.Current?.PlatformSettings?.GetColorValues().AccentColor1 ?? Colors.Gray;
        var spec = NativeBackdropSpecResolver.Resolve(
            DefaultOptions,
            capabilities,
            topLevel.ActualThemeVariant == ThemeVariant.Dark,
            isPopup,
            (accent.R, accent.G, accent.B));

        if (spec.Kind == NativeBackdropKind.Opaque)
        {
            topLevel.TransparencyLevelHint = [WindowTransparencyLevel.None];
            return;
        }

        topLevel.TransparencyLevelHint = spec.Kind switch
        {
            NativeBackdropKind.Mica or NativeBackdropKind.MicaAlt => [WindowTransparencyLevel.Mica, WindowTransparencyLevel.AcrylicBlur],
            NativeBackdropKind.Blur => [WindowTransparencyLevel.Blur],
            _ => [WindowTransparencyLevel.AcrylicBlur, WindowTransparencyLevel.Blur],
        };
        // The in-app tint layer over the material; TintedAcrylic gets its tint from the OS instead.
        var alpha = (byte)Math.Round(Math.Clamp(spec.TintAlpha, 0d, 1d) * 255d);
        topLevel.Background = new SolidColorBrush(Color.FromArgb(alpha, spec.Tint.R, spec.Tint.G, spec.Tint.B));

        if (OperatingSystem.IsWindows())
            WindowsNativeBackdrop.Apply(topLevel, spec, capabilities);
        else if (OperatingSystem.IsMacOS())
            MacNativeBackdrop.Apply(topLevel, spec, capabilities);
    }
}
