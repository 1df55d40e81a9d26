using System.Collections.Immutable;

namespace MultiGitGui.Core.Models;

/// <summary>
/// A commit's metadata together with the files it changed and their totals.
/// </summary>
public sealed record CommitDetails
{
    public required CommitInfo Commit { get; init; }

    public ImmutableArray<CommitFileChange> Files { get; init; } = ImmutableArray<CommitFileChange>.Empty;

    public int Additions { get; init; }

    public int Deletions { get; init; }

    /// <summary>A note shown above the file list (for example for a merge commit), or <c>null</c>.</summary>
    public string? DiffNotice { get; init; }
}
