namespace MultiGitGui.Ui.Controls;

/// <summary>What glass borders blur: the window's own rendered scene, or the installed wallpaper.</summary>
public enum BackdropSourceKind
{
    Window,
    Wallpaper,
}

/// <summary>The process-wide backdrop source, set from the live-backdrop setting at start.</summary>
public static class BackdropSourceMode
{
    public static BackdropSourceKind Current { get; private set; } = BackdropSourceKind.Window;

    /// <summary>"window" or "wallpaper", for the startup diagnostics line.</summary>
    public static string Description => Current == BackdropSourceKind.Window ? "window" : "wallpaper";

    /// <summary>
    /// A live backdrop samples the scene behind each glass border; without it the borders blur the
    /// wallpaper, which does not change under them.
    /// </summary>
    public static void Apply(bool enableLiveBackdrop) =>
        Current = enableLiveBackdrop ? BackdropSourceKind.Window : BackdropSourceKind.Wallpaper;
}
