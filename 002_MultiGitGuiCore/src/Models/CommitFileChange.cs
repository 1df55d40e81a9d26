namespace MultiGitGui.Core.Models;

/// <summary>
/// One file a commit touched, with its line counts from <c>git show --numstat</c>.
/// </summary>
public sealed record CommitFileChange
{
    public required string Path { get; init; }

    /// <summary>The path before a rename, or <c>null</c>.</summary>
    public string? OriginalPath { get; init; }

    public required ChangeKind Kind { get; init; }

    public int Additions { get; init; }

    public int Deletions { get; init; }

    /// <summary>True when numstat reported <c>-</c> counts, i.e. a binary file.</summary>
    public bool IsBinary { get; init; }

    /// <summary><c>"old -&gt; new"</c> for a rename, otherwise <see cref="Path"/>.</summary>
    public string DisplayPath => OriginalPath is not null ? $"{OriginalPath} -> {Path}" : Path;
}
