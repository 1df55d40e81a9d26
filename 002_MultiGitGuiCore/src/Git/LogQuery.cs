/*
 * Immutable commit-history query options, none of them required; unset values stay null, false,
 * zero or empty.
 */
namespace MultiGitGui.Core.Git;

public sealed record LogQuery
{
    public string? Revision { get; init; }
    /// <summary>
    /// Skip defaults to 0 and Take to 200, so an unset query covers the first 200 entries.
    /// </summary>
    public int Skip { get; init; }
    public int Take { get; init; } = 200;

    public bool AllRefs { get; init; }
    public string? MessageFilter { get; init; }
    public string? AuthorFilter { get; init; }
    public IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();
    public bool FollowRenames { get; init; }
    public DateTimeOffset? Since { get; init; }
    public DateTimeOffset? Until { get; init; }
    public bool FirstParentOnly { get; init; }
}
