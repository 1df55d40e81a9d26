using System.Collections.Immutable;
using System.Linq;

namespace MultiGitGui.Core.Models;

/// <summary>
/// One <c>@@ -a,b +c,d @@</c> block of a file diff and its lines.
/// </summary>
public sealed record DiffHunk
{
    public required int OldStart { get; init; }

    public required int OldCount { get; init; }

    public required int NewStart { get; init; }

    public required int NewCount { get; init; }

    /// <summary>The function context git prints after the closing <c>@@</c>, or <c>null</c>.</summary>
    public string? Section { get; init; }

    /// <summary>The hunk header line, verbatim.</summary>
    public required string Header { get; init; }

    public ImmutableArray<DiffLine> Lines { get; init; } = ImmutableArray<DiffLine>.Empty;

    public int Additions => Lines.Count(line => line.Kind == DiffLineKind.Added);

    public int Deletions => Lines.Count(line => line.Kind == DiffLineKind.Removed);
}
