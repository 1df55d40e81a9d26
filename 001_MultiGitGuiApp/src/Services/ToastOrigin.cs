namespace MultiGitGui.App.Services;

/// <summary>
/// Where a toast should be rendered: in the main shell or in the standalone Gerrit window.
/// </summary>
public enum ToastOrigin
{
    /// <summary>
    /// Rendered in the main shell.
    /// </summary>
    Standard,
    Gerrit,
}
