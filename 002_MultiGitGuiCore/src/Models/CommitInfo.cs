/*
 * Carries one commit's id, message, author, committer, parents and refs as init-only data, and
 * derives its merge status and a short id from them.
 */
using System.Collections.Immutable;

namespace MultiGitGui.Core.Models;

/// <summary>One commit as shown in the history views.</summary>
public sealed record CommitInfo
{
    public required string Id { get; init; }

    public required string Summary { get; init; }

    public string? Body { get; init; }

    public required string AuthorName { get; init; }

    public string? AuthorEmail { get; init; }

    public required DateTimeOffset AuthorWhen { get; init; }

    public string? CommitterName { get; init; }

    public string? CommitterEmail { get; init; }

    public DateTimeOffset? CommitterWhen { get; init; }

    public ImmutableArray<string> ParentIds { get; init; } = ImmutableArray<string>.Empty;

    public ImmutableArray<string> Refs { get; init; } = ImmutableArray<string>.Empty;

    public string? RepositoryPath { get; init; }

    public string? RepositoryName { get; init; }

    /// <summary>
    /// Two or more parent ids mark a merge, so root commits and ordinary commits give false.
    /// </summary>
    public bool IsMerge => ParentIds.Length > 1;

    /// <summary>
    /// Ids shorter than eight characters are returned whole, so Substring never reads past the end.
    /// </summary>
    public string ShortId => Id.Length < 8 ? Id : Id.Substring(0, 8);
}
