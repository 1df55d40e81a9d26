using System;
using Avalonia;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Ui.Theming;

/// <summary>Materialise le style visuel choisi en installant son pack de styles.</summary>
public static class VisualStyleRuntime
{
    public static readonly Uri NeumorphicSource = new("avares://MultiGitGui.Ui/Styles/Neumorphic.axaml");
    public static readonly Uri HighlightGlassSource = new("avares://MultiGitGui.Ui/Styles/HighlightGlass.axaml");
    public static readonly Uri NativeBlurSource = new("avares://MultiGitGui.Ui/Styles/NativeBlur.axaml");

    private static StyleInclude? _installed;

    public static VisualStyle Active { get; private set; } = VisualStyle.Classic;

    /// <summary>
    /// True for Neumorphic only — the one style that fakes depth with an opaque colour.
    /// Use IsHighlightGlass / IsNativeBlur for the translucent styles.
    /// </summary>
    public static bool IsNeumorphic => Active == VisualStyle.Neumorphic;

    /// <summary>True when the active style refracts the wallpaper (Highlight/Glass).</summary>
    public static bool IsHighlightGlass => Active == VisualStyle.HighlightGlass;

    /// <summary>True when the active style uses the OS backdrop blur (must look like the OS).</summary>
    public static bool IsNativeBlur => Active == VisualStyle.NativeBlur;

    /// <summary>
    /// True when the active style draws over the wallpaper (Classic and Highlight/Glass).
    /// </summary>
    public static bool UsesWallpaper => Active is VisualStyle.Classic or VisualStyle.HighlightGlass;

    /// <summary>
    /// True when choosing this style should offer (and honour) the wallpaper setting.
    /// </summary>
    public static bool UsesBackdropSampling => UsesWallpaper;

    /// <summary>True when the style should try to use a real OS backdrop material.</summary>
    public static bool UsesNativeBackdrop => IsNativeBlur;

    /// <summary>
    /// True when the active style paints opaque surfaces (Neumorphic).
    /// </summary>
    public static bool IsOpaque => IsNeumorphic;

    public static void Install(Application application, VisualStyle style)
    {
        ArgumentNullException.ThrowIfNull(application);

        var source = style switch
        {
            VisualStyle.Neumorphic => NeumorphicSource,
            VisualStyle.HighlightGlass => HighlightGlassSource,
            VisualStyle.NativeBlur => NativeBlurSource,
            _ => null,
        };

        // Classic has no pack, and only the first pack ever installs: a second call with another
        // style is ignored until Uninstall clears the slot, so Active stays at the first installed
        // style.
        if (source is null || _installed is not null)
        {
            return;
        }

        // The base URI lets relative references inside the pack resolve against this assembly.
        var include = new StyleInclude(new Uri("avares://MultiGitGui.Ui/"))
        {
            Source = source,
        };
        // Resolve the pack synchronously. A lazy include first paints with its
        // resources missing and only re-renders once they arrive.
        _ = include.Loaded;
        application.Styles.Add(include);
        _installed = include;
        // Active changes only after the pack is in the application styles, so readers never see a
        // style whose resources are absent.
        Active = style;
    }

    /// <summary>
    /// System or any unknown preference maps to Default, which follows the OS light/dark setting.
    /// </summary>
    public static ThemeVariant ResolveThemeVariant(ThemePreference preference) => preference switch
    {
        ThemePreference.Light => ThemeVariant.Light,
        ThemePreference.Dark => ThemeVariant.Dark,
        _ => ThemeVariant.Default,
    };

    /// <summary>
    /// Removes only the pack this class installed and resets Active to Classic; calling it again,
    /// or before any Install, does nothing.
    /// </summary>
    internal static void Uninstall(Application application)
    {
        if (_installed is null)
        {
            return;
        }

        application.Styles.Remove(_installed);
        _installed = null;
        Active = VisualStyle.Classic;
    }
}
