#nullable enable
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

/// <summary>One repository's outcome when batch-switching its branch during cherry-pick resolution.</summary>
public sealed record CheckoutDecision
{
    public required string RepositoryPath { get; init; }
    /// <summary>
    /// Null means no remote is tracked; CreateFromHead covers that case instead.
    /// </summary>
    public string? TrackRemote { get; init; }
    public bool Skip { get; init; }

    /// <summary>Create the branch at the current HEAD instead of tracking a remote.</summary>
    public bool CreateFromHead { get; init; }
}

/// <summary>
/// Everything needed to amend a repository's HEAD commit, gathered WITHOUT holding libgit2's
/// per-repository <c>lock</c>. The UI thread cannot read the amend state while the worker owns
/// that lock — doing so closes the libgit2 handle out from under the worker (SIGSEGV). The
/// worker inspects once and the dialog consumes this immutable snapshot instead.
/// </summary>
public sealed record AmendInspection
{
    public required string RepositoryPath { get; init; }
    public required string RepositoryName { get; init; }
    /// <summary>
    /// When HeadBody is empty, FullMessage is just this subject; for subject "Fix" and body
    /// "Details" it becomes "Fix\n\nDetails". A null subject with a body yields "\n\nDetails".
    /// </summary>
    public string? HeadSummary { get; init; }
    public string? HeadBody { get; init; }
    public string? HeadCommitId { get; init; }
    /// <summary>
    /// Ahead stays 0 whenever this is false.
    /// </summary>
    public bool HasUpstream { get; init; }

    /// <summary>Commits HEAD is ahead of its upstream; 0 when there is no upstream.</summary>
    public int Ahead { get; init; }

    /// <summary>Whether HEAD is reachable from a remote — amending it would rewrite published history.</summary>
    public bool IsPublished { get; init; }

    public bool HasStaged { get; init; }
    /// <summary>
    /// Null when HEAD has no parent, as with a root commit.
    /// </summary>
    public string? FirstParentId { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so consumers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> HeadPaths { get; init; } = [];

    /// <summary>
    /// Why the amend cannot proceed, shown in place of the editor. <c>null</c> when the commit
    /// can be amended.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>Subject plus blank line plus body — the buffer the editor opens.</summary>
    public string FullMessage =>
        !string.IsNullOrEmpty(HeadBody) ? HeadSummary + "\n\n" + HeadBody : HeadSummary ?? string.Empty;
}

/// <summary>
/// A repository whose stash is a candidate for applying; the index is what addresses a stash entry.
/// </summary>
public sealed record StashSelection
{
    public required string RepositoryPath { get; init; }
    /// <summary>
    /// Addresses the entry by position, so it refers to a different stash once entries above it are
    /// pushed or dropped. CommitId records which stash was meant.
    /// </summary>
    public required int Index { get; init; }
    public string? CommitId { get; init; }
}

/// <summary>
/// Everything the reword editors need about one revision, gathered WITHOUT the caller holding any
/// service lock.
/// </summary>
public sealed record RevisionInspection
{
    public required string RepositoryPath { get; init; }
    public required string RepositoryName { get; init; }
    public bool Resolved { get; init; }
    /// <summary>
    /// Meaningful only when Resolved is true.
    /// </summary>
    public string? ResolvedId { get; init; }
    public bool IsDirty { get; init; }
    public bool HasConflicts { get; init; }
    /// <summary>
    /// All four checks in IsActionable must pass; any interrupt state other than NotInProgress
    /// blocks the reword even when Error is null.
    /// </summary>
    public RepositoryInterruptState Interrupt { get; init; }
    public string? CurrentBranch { get; init; }

    /// <summary>Why this repository cannot be reworded, when it cannot.</summary>
    public string? Error { get; init; }

    /// <summary>Whether this commit may be rewritten right now.</summary>
    public bool IsActionable => Resolved && Error is null && Interrupt == RepositoryInterruptState.NotInProgress && !HasConflicts;
}

/// <summary>One repository found by scanning a parent folder.</summary>
public sealed record DiscoveredRepository
{
    public required string Path { get; init; }
    public required DiscoveredRepositoryKind Kind { get; init; }
    public string? GitDir { get; init; }
    public string? CurrentBranch { get; init; }
    public string? OriginUrl { get; init; }

    /// <summary>True when the umbrella's repository list already contains this path.</summary>
    public bool AlreadyTracked { get; init; }

    /// <summary>
    /// Derived from Path on every read rather than stored, so it always agrees with Path.
    /// </summary>
    public string Name => PathUtilities.LeafName(Path);
}
