namespace MultiGitGui.Ui.Helpers;

/// <summary>
/// The size (device-independent pixels), position (physical pixels, null when the platform centres
/// the window) and maximized state that <see cref="WindowPlacementFit"/> gave a window.
/// </summary>
public readonly record struct AppliedWindowPlacement(
    double Width,
    double Height,
    int? X,
    int? Y,
    bool Maximized);
