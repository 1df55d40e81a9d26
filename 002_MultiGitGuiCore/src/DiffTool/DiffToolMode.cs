namespace MultiGitGui.Core.DiffTool;

/// <summary>
/// What the diff tool was started to do, as read from its command line.
/// </summary>
public enum DiffToolMode
{
    Diff,
    Merge,
    Repo,
    ApplyPatch,
    View
}
