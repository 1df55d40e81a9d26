using System.Collections.Immutable;
using System.Linq;

namespace MultiGitGui.Core.Models;

/// <summary>
/// A single file's worth of diff: a path, its change kind, and the blocks of edits inside it.
/// </summary>
/// <param name="Path">
/// Repository-relative path of the file as it exists in the working tree, using a
/// forward-slash separator.
/// </param>
/// <param name="OldPath">
/// The path the file had before the change, or <c>null</c> when it is identical to
/// <paramref name="Path"/>.
/// </param>
/// <param name="Kind">What happened to the file — see <see cref="ChangeKind"/>.</param>
/// <param name="IsBinary">
/// <c>true</c> when git reported the file as binary — there is no textual diff to show, so
/// <paramref name="Hunks"/> is empty.
/// </param>
/// <param name="OldMode">
/// The file's mode before the change, as git prints it, or <c>null</c> when none was recorded.
/// </param>
/// <param name="NewMode">
/// The file's mode after the change, as git prints it, or <c>null</c> when none was recorded.
/// </param>
/// <param name="RawHeaderLines">
/// The lines of this file's header block, verbatim, in file order. Empty by default.
/// </param>
/// <param name="Hunks">
/// The file's edits, in the order git emitted them. Empty by default.
/// </param>
/// <param name="Notice">
/// A <c>\ No newline at end of file</c> marker git emitted, or <c>null</c> when there was none.
/// </param>
public sealed record DiffFile
{
    /// <summary>
    /// The null-forgiving default only silences the nullable warning. Because Path is required,
    /// every object initializer must assign it, so this field holds a caller-supplied value once
    /// construction finishes. The record's generated equality and hashing compare this field along
    /// with the other members.
    /// </summary>
    private readonly string path = default!;

    /// <inheritdoc cref="DiffFile" />
    public required string Path
    {
        get => path;
        // An init accessor may write a readonly field. The path can be set in an object
        // initializer or in a with-expression copy, but never changed on an existing instance.
        init => path = value;
    }

    /// <inheritdoc cref="DiffFile" />
    public string? OldPath { get; init; }

    /// <inheritdoc cref="DiffFile" />
    public required ChangeKind Kind { get; init; }

    /// <inheritdoc cref="DiffFile" />
    public bool IsBinary { get; init; }

    /// <inheritdoc cref="DiffFile" />
    public string? OldMode { get; init; }

    /// <inheritdoc cref="DiffFile" />
    public string? NewMode { get; init; }

    /// <inheritdoc cref="DiffFile" />
    public ImmutableArray<string> RawHeaderLines { get; init; } = ImmutableArray<string>.Empty;

    /// <inheritdoc cref="DiffFile" />
    public ImmutableArray<DiffHunk> Hunks { get; init; } = ImmutableArray<DiffHunk>.Empty;

    /// <inheritdoc cref="DiffFile" />
    public string? Notice { get; init; }

    /// <summary>Total lines added across <see cref="Hunks"/> — <c>0</c> for a binary file.</summary>
    public int Additions => Hunks.Sum(hunk => hunk.Additions);

    /// <summary>Total lines removed across <see cref="Hunks"/> — <c>0</c> for a binary file.</summary>
    public int Deletions => Hunks.Sum(hunk => hunk.Deletions);

    /// <summary>
    /// Human-readable path: <c>"old/name.cs -&gt; new/name.cs"</c> when <see cref="OldPath"/>
    /// differs from <see cref="Path"/>, otherwise just <see cref="Path"/>.
    /// </summary>
    public string DisplayPath => OldPath is not null && OldPath != Path ? $"{OldPath} -> {Path}" : Path;
}
