namespace MultiGitGui.Core.Models;

/// <summary>
/// Describes a single working-tree change as reported by <c>git status</c>.
/// </summary>
/// <param name="Path">The current path of the changed entry, relative to the repository root.</param>
/// <param name="OriginalPath">
/// For renames and copies, the path this entry was copied from. <c>null</c> for every other change kind.
/// </param>
/// <param name="Area">Which part of the repository this change belongs to.</param>
/// <param name="Kind">The kind of change.</param>
/// <param name="SimilarityScore">
/// Percentage (0-100) indicating how much of the file survived a rename or copy, or <c>null</c> for
/// changes that are not rename/copy detections.
/// </param>
/// <param name="StatusCode">
/// The raw <c>git status</c> XY code, preserved verbatim.
/// </param>
/// <param name="IsSubmodule">True when this entry describes a submodule rather than a file.</param>
/// <param name="HeadMode">The file mode recorded at HEAD, or <c>null</c> for unmerged entries.</param>
/// <param name="IndexMode">The file mode in the index, or <c>null</c> for unmerged entries.</param>
/// <param name="WorkTreeMode">The file mode in the working tree, or <c>null</c> for unmerged entries.</param>
/// <param name="ConflictDescription">
/// For unmerged entries, which conflicting paths each stage pair represents.
/// </param>
/// <param name="Additions">Lines added, or <c>null</c> until populated.</param>
/// <param name="Deletions">Lines deleted, or <c>null</c> until populated.</param>
/// <param name="IsBinary">
/// True if the file was classified as binary. <c>null</c> until populated.
/// </param>
public sealed record FileChange
{
    /// <summary>Gets the current path relative to the repository root.</summary>
    public required string Path { get; init; }

    /// <summary>Gets the source path of a rename/copy, or <c>null</c> for any other kind of change.</summary>
    public string? OriginalPath { get; init; }

    /// <summary>Gets the repository area this change lives in.</summary>
    public required ChangeArea Area { get; init; }

    /// <summary>Gets the kind of change.</summary>
    public required ChangeKind Kind { get; init; }

    /// <summary>Gets the rename/copy similarity score, or <c>null</c> if not applicable.</summary>
    public int? SimilarityScore { get; init; }

    /// <summary>Gets the raw <c>git status</c> XY code this change was parsed from.</summary>
    public string StatusCode { get; init; }

    /// <summary>Gets whether this entry refers to a submodule.</summary>
    public bool IsSubmodule { get; init; }

    /// <summary>Gets the file mode recorded at HEAD, or <c>null</c> for unmerged entries.</summary>
    public string? HeadMode { get; init; }

    /// <summary>Gets the file mode recorded in the index, or <c>null</c> for unmerged entries.</summary>
    public string? IndexMode { get; init; }

    /// <summary>Gets the file mode recorded in the working tree, or <c>null</c> for unmerged entries.</summary>
    public string? WorkTreeMode { get; init; }

    /// <summary>
    /// Gets a human-readable description of which paths conflict, for unmerged entries. Null otherwise.
    /// </summary>
    public string? ConflictDescription { get; init; }

    /// <summary>Gets the lines added for this change, or <c>null</c> until populated.</summary>
    public int? Additions { get; init; }

    /// <summary>Gets the lines deleted for this change, or <c>null</c> until populated.</summary>
    public int? Deletions { get; init; }

    /// <summary>Gets whether the file is binary, or <c>null</c> until populated.</summary>
    public bool? IsBinary { get; init; }

    /// <summary>
    /// Gets a display-friendly path. For renames and copies this shows <c>original -&gt; path</c>;
    /// otherwise it is just <see cref="Path"/>.
    /// </summary>
    public string DisplayPath => OriginalPath is null ? Path : $"{OriginalPath} -> {Path}";

    /// <summary>Gets whether this entry is part of the staged area.</summary>
    public bool IsStaged => Area == ChangeArea.Staged;

    /// <summary>Gets whether this entry is a merge conflict.</summary>
    public bool IsConflicted => Area == ChangeArea.Conflicted;

    /// <summary>Gets a short single-letter glyph for the change kind, similar to <c>git status --short</c>.</summary>
    public string StatusGlyph => Kind switch
    {
        ChangeKind.Added => "A",
        ChangeKind.Modified => "M",
        ChangeKind.Deleted => "D",
        ChangeKind.Renamed => "R",
        ChangeKind.Copied => "C",
        ChangeKind.TypeChanged => "T",
        ChangeKind.Untracked => "?",
        ChangeKind.Ignored => "!",
        ChangeKind.Unmerged => "U",
        _ => " ",
    };
}
