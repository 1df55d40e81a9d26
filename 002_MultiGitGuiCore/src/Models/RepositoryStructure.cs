/*
 * Immutable records describe a repository's submodules and worktrees; each needs a Path, while the
 * other values are optional or default to false.
 */
namespace MultiGitGui.Core.Models;

public sealed record SubmoduleInfo
{
    public required string Path { get; init; }
    public string? Url { get; init; }
    public string? HeadCommitId { get; init; }
    public string? IndexCommitId { get; init; }
    public bool IsUninitialized { get; init; }
    public bool IsOutOfDate { get; init; }
    public bool HasLocalModifications { get; init; }
}

/// <summary>
/// Record equality compares every property, so two worktrees with the same Path but different flags
/// are unequal.
/// </summary>
public sealed record WorktreeInfo
{
    public required string Path { get; init; }
    public string? HeadCommitId { get; init; }
    public string? Branch { get; init; }
    public bool IsBare { get; init; }
    public bool IsDetached { get; init; }
    public bool IsLocked { get; init; }
    public bool IsMain { get; init; }
}
