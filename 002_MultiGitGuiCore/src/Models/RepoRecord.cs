using System;

namespace MultiGitGui.Core.Models;

/// <summary>
/// One remote. Surfaces every URL <c>git remote -v</c> would show.
/// </summary>
public sealed record RemoteInfo
{
    public required string Name { get; init; }
    public required string FetchUrl { get; init; }
    /// <summary>
    /// Null when the remote has no separate push URL; FetchUrl is then the one git pushes to.
    /// </summary>
    public string? PushUrl { get; init; }
}

/// <summary>
/// One branch (local or remote). Ahead/behind are vs. the upstream tracking ref;
/// null when the branch has no upstream. Tip* fields may be null when the tip is not available.
/// </summary>
public sealed record BranchInfo
{
    public required string Name { get; init; }
    public required string FullName { get; init; }
    public required bool IsRemote { get; init; }
    public bool IsCurrent { get; init; }
    /// <summary>
    /// Tip fields can each be null independently when the tip cannot be resolved.
    /// </summary>
    public string? TipCommitId { get; init; }
    public string? Upstream { get; init; }
    /// <summary>
    /// Ahead and Behind are null, not zero, when there is no upstream, so "in sync" and "untracked"
    /// stay distinguishable.
    /// </summary>
    public int? Ahead { get; init; }
    public int? Behind { get; init; }
    public string? TipSummary { get; init; }
    public DateTimeOffset? TipCommitTime { get; init; }

    /// <summary>For remote branches, the remote ("origin" out of "origin/main"). Null for local.</summary>
    public string? RemoteName { get; init; }

    /// <summary>For remote branches, the bare branch name without remote prefix. Null for local.</summary>
    public string? NameWithoutRemote { get; init; }
}

/// <summary>
/// One tag, annotated or lightweight. TargetCommitId is the commit the tag points at.
/// </summary>
public sealed record TagInfo
{
    public required string Name { get; init; }
    /// <summary>
    /// For an annotated tag this is the commit it points at, not the tag object's own id.
    /// </summary>
    public required string TargetCommitId { get; init; }
    public bool IsAnnotated { get; init; }
    public string? Message { get; init; }
    public DateTimeOffset? Time { get; init; }
}

/// <summary>
/// One stash entry. Index is the position in the stash list, where 0 is the most-recent stash;
/// <c>Ref</c> is the canonical <c>"stash@{n}"</c> form git uses.
/// </summary>
public sealed record StashInfo
{
    public required int Index { get; init; }
    public required string Message { get; init; }
    public string? CommitId { get; init; }
    public DateTimeOffset? Time { get; init; }
    public string? BranchName { get; init; }
    /// <summary>
    /// Derived from Index, so it goes stale for older entries once a newer stash is pushed or one
    /// is dropped.
    /// </summary>
    public string Ref => $"stash@{{{Index}}}";
}
