using System.Collections.Immutable;

namespace MultiGitGui.Core.Models;

/// <summary>
/// A parsed unified diff: one <see cref="DiffFile"/> per file section, plus the patch text it was
/// parsed from.
/// </summary>
public sealed record DiffDocument
{
    /// <summary>The document with no files, returned for empty diff output.</summary>
    public static DiffDocument Empty { get; } = new();

    public ImmutableArray<DiffFile> Files { get; init; } = ImmutableArray<DiffFile>.Empty;

    /// <summary>The exact text the document was parsed from.</summary>
    public string RawPatch { get; init; } = string.Empty;
}
