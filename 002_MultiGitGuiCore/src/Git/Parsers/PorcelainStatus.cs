namespace MultiGitGui.Core.Git.Parsers;

using System.Collections.Immutable;
using MultiGitGui.Core.Models;

/// <summary>
/// Parsed result of
/// <c>git status --porcelain=v2 -z --branch --show-stash</c>.
/// </summary>
public sealed record PorcelainStatus
{
    public string? HeadCommitId { get; init; }

    /// <summary>Current branch name, or null when <see cref="IsDetached"/>.</summary>
    public string? Branch { get; init; }

    public string? Upstream { get; init; }

    public int Ahead { get; init; }

    public int Behind { get; init; }

    /// <summary>
    /// Distinguishes real zero counts from Ahead and Behind left at their zero defaults.
    /// </summary>
    public bool HasAheadBehind { get; init; }

    /// <summary>
    /// A branch with no commits yet; the head id then has no commit.
    /// </summary>
    public bool IsUnborn { get; init; }

    public bool IsDetached { get; init; }

    /// <summary>Parsed from <c># stash N</c>; null when absent.</summary>
    public int? StashCount { get; init; }

    /// <summary>File changes reported by the status; empty by default.</summary>
    public ImmutableArray<FileChange> Changes { get; init; } = ImmutableArray<FileChange>.Empty;

    public int StagedCount { get; init; }

    public int UnstagedCount { get; init; }

    public int UntrackedCount { get; init; }

    public int ConflictCount { get; init; }
}
