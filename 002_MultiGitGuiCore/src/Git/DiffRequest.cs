/*
 * Immutable record describing one diff: its required scope, optional path and revision filters,
 * context size, and whitespace, rename and untracked options.
 */
namespace MultiGitGui.Core.Git;

public sealed record DiffRequest
{
    public required DiffScope Scope { get; init; }
    public IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();
    public string? FromRevision { get; init; }
    public string? ToRevision { get; init; }
    /// <summary>
    /// Defaults to three context lines when left unset.
    /// </summary>
    public int ContextLines { get; init; } = 3;
    public bool IgnoreWhitespace { get; init; }
    public bool IgnoreWhitespaceChange { get; init; }
    public bool DisableRenameDetection { get; init; }
    public bool IncludeUntracked { get; init; }
}
