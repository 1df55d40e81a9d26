using System.Collections.Immutable;

namespace MultiGitGui.Core.Merge;

/// <summary>One parsed <c>git merge-file --diff3</c> conflict inside a merged document.</summary>
public sealed record MergeConflictBlock {
    /// <summary>Zero-based line of the opening <c>&lt;&lt;&lt;&lt;&lt;&lt;&lt;</c> marker.</summary>
    public required int MarkerStartLine { get; init; }

    /// <summary>Zero-based line of the first ours line.</summary>
    public required int OursStartLine { get; init; }

    /// <summary>Zero-based line of the <c>|||||||</c> marker.</summary>
    public required int BaseStartLine { get; init; }

    /// <summary>Zero-based line of the <c>=======</c> marker.</summary>
    public required int TheirsStartLine { get; init; }

    /// <summary>Zero-based line of the closing <c>&gt;&gt;&gt;&gt;&gt;&gt;&gt;</c> marker.</summary>
    public required int MarkerEndLine { get; init; }

    /// <summary>Ours revision text, one entry per line.</summary>
    public required ImmutableArray<string> OursLines { get; init; }

    /// <summary>Ancestor revision text, one entry per line.</summary>
    public required ImmutableArray<string> BaseLines { get; init; }

    /// <summary>Theirs revision text, one entry per line.</summary>
    public required ImmutableArray<string> TheirsLines { get; init; }
}
