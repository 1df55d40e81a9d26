namespace MultiGitGui.Core.Settings;

/// <summary>
/// The look the UI installs: Classic needs no style pack; Neumorphic paints opaque surfaces,
/// HighlightGlass refracts the wallpaper and NativeBlur uses the operating system's backdrop.
/// </summary>
public enum VisualStyle
{
    Classic,
    Neumorphic,
    HighlightGlass,
    NativeBlur,
}
