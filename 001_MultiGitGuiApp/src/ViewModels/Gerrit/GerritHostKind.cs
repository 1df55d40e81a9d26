namespace MultiGitGui.App.ViewModels.Gerrit;

/// <summary>
/// Which visual host the current Gerrit workspace is in.
/// </summary>
public enum GerritHostKind
{
    /// <summary>
    /// No Gerrit workspace host is active.
    /// </summary>
    None,
    Shell,
    Window,
}
