using System.Collections.Immutable;

namespace MultiGitGui.Core.Models;

/// <summary>
/// A single poll's view of one repository.
///
/// Immutable. <see cref="Changes"/> is an <see cref="ImmutableArray{T}"/> so callers can freely share
/// references across threads without copying.
/// </summary>
public sealed record RepoStatusSnapshot
{
    /// <summary>Absolute path to the repository's working tree.</summary>
    public required string WorkTreePath { get; init; }

    /// <summary>The common gitdir — shared across linked worktrees.</summary>
    public string GitCommonDir { get; init; } = string.Empty;

    /// <summary>This worktree's private gitdir.</summary>
    public string GitDir { get; init; } = string.Empty;

    /// <summary>Local branch name, e.g. <c>main</c>.</summary>
    public string? CurrentBranch { get; init; }

    public bool IsDetached { get; init; }
    public bool IsUnborn { get; init; }
    public bool IsBare { get; init; }

    /// <summary>Commit id of HEAD.</summary>
    public string? HeadCommitId { get; init; }

    /// <summary>E.g. <c>origin/main</c>; null when no upstream is configured.</summary>
    public string? Upstream { get; init; }

    public int Ahead { get; init; }
    public int Behind { get; init; }

    public int StagedCount { get; init; }
    public int UnstagedCount { get; init; }
    public int UntrackedCount { get; init; }
    public int ConflictCount { get; init; }
    public int StashCount { get; init; }

    public RepositoryInterruptState Interrupt { get; init; }

    // Summary of the HEAD commit.
    public string? LastCommitSummary { get; init; }

    /// <summary>Author of HEAD, when available.</summary>
    public string? LastCommitAuthor { get; init; }

    /// <summary>Timestamp of HEAD, when available.</summary>
    public DateTimeOffset? LastCommitTime { get; init; }

    public ImmutableArray<FileChange> Changes { get; init; } = ImmutableArray<FileChange>.Empty;

    /// <summary>Non-null when this snapshot represents a failed poll.</summary>
    public string? Error { get; init; }

    /// <summary>
    /// Local time at construction; the default is evaluated per instance, so every snapshot gets
    /// its own capture time.
    /// </summary>
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.Now;

    public DateTimeOffset? LastSuccessfulFetchUtc { get; init; }
    /// <summary>
    /// Defaults to true, so a snapshot that never sets it, including a faulted one, reports stale
    /// remote tracking.
    /// </summary>
    public bool RemoteTrackingIsStale { get; init; } = true;

    public bool HasUpstream => !string.IsNullOrEmpty(Upstream);
    public bool IsFaulted => Error is not null;
    /// <summary>
    /// Stash entries are not counted, so a repository with only stashes is not dirty.
    /// </summary>
    public bool IsDirty => StagedCount + UnstagedCount + UntrackedCount + ConflictCount > 0;
    public bool HasConflicts => ConflictCount > 0;

    /// <summary>
    /// Takes the first 7 characters of the commit id, so a 40-character id gives 7; shorter ids are
    /// returned whole and a null id gives an empty string.
    /// </summary>
    public string HeadShort => HeadCommitId is { Length: >= 7 } sha ? sha[..7] : HeadCommitId ?? string.Empty;

    /// <summary>
    /// An unborn branch is checked before a detached one, so a snapshot with both flags set shows
    /// the "(unborn)" label.
    /// </summary>
    public string BranchLabel => IsUnborn
        ? (CurrentBranch ?? "HEAD") + " (unborn)"
        : IsDetached
            ? $"({HeadShort})"
            : CurrentBranch ?? "HEAD";

    /// <summary>Factory for a failed poll. Only <see cref="Error"/> and path are meaningful.</summary>
    public static RepoStatusSnapshot Faulted(string workTreePath, string error)
        => new() { WorkTreePath = workTreePath, Error = error };
}
