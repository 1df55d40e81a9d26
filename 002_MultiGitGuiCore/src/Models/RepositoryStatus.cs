/*
 * Enums for status entries: the area a change sits in, its kind, and a flags set of interrupted
 * operations.
 */
using MultiGitGui.Core.Git;

namespace MultiGitGui.Core.Models;

public enum ChangeArea { Staged, Unstaged, Untracked, Ignored, Conflicted }

public enum ChangeKind
{
    Unknown,
    Added,
    Modified,
    Deleted,
    Renamed,
    Copied,
    TypeChanged,
    Untracked,
    Ignored,
    Unmerged
}

[System.Flags]
public enum RepositoryInterruptState
{
    /// <summary>
    /// Each member is a separate bit, so states combine; NotInProgress is another name for None,
    /// value 0.
    /// </summary>
    None = 0,
    Merge = 1,
    Rebase = 2,
    CherryPick = 4,
    Revert = 8,
    Bisect = 16,
    ApplyMailbox = 32,
    NotInProgress = None
}
