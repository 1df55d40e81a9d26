namespace MultiGitGui.Core.Git;

/// <summary>
/// Which side of a conflicted path to take (<c>git checkout --ours</c> or <c>--theirs</c>).
/// </summary>
public enum ConflictSide
{
    Ours,
    Theirs
}
