namespace MultiGitGui.Core.Models;

/// <summary>
/// A single Git LFS-tracked file, as reported by <c>git lfs ls-files --all</c>.
/// </summary>
public sealed record LfsFileInfo
{
    /// <summary>
    /// Gets the path of the file, relative to the repository root.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// Gets the Git LFS object ID (a short SHA-256 prefix) identifying the stored content version.
    /// </summary>
    public string? Oid { get; init; }

    /// <summary>
    /// Gets the size in bytes of the stored object, where known.
    /// </summary>
    public long? Size { get; init; }

    /// <summary>
    /// Gets a value indicating whether the actual file content is present in the local working tree
    /// (<c>*</c> rather than <c>-</c> in <c>git lfs ls-files</c> output).
    /// </summary>
    public bool IsDownloaded { get; init; } = true;
}
