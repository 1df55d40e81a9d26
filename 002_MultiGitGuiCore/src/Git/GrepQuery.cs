/*
 * Immutable search options in which only Pattern is required; every other setting keeps its
 * default.
 */
namespace MultiGitGui.Core.Git;

public sealed record GrepQuery
{
    public required string Pattern { get; init; }
    public bool IgnoreCase { get; init; }
    public bool WholeWord { get; init; }

    public bool Regex { get; init; }

    public string? Revision { get; init; }

    public IReadOnlyList<string> PathSpecs { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to 500 matches per repository.
    /// </summary>
    public int MaxMatchesPerRepo { get; init; } = 500;
    public bool IncludeUntracked { get; init; }
}
