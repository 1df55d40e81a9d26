namespace MultiGitGui.Core.Editor;

/// <summary>
/// What an aligned row shows: the same line on both sides, a line on one side only, a changed
/// line, or (in mirror sessions of a merge) a conflicting line.
/// </summary>
public enum DiffEditRowKind
{
    Context,
    Added,
    Removed,
    Modified,
    Conflict
}
