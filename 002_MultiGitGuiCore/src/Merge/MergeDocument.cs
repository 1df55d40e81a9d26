using System.Collections.Immutable;

namespace MultiGitGui.Core.Merge;

/// <summary>
/// The unresolved merge result between matching files of two branches, as seeded from
/// <c>git merge-file --diff3</c> stdout. The merged content is carried as text so the
/// three-pane editor can render conflict blocks that do not exist on disk yet.
/// </summary>
public sealed record MergeDocument {
    /// <summary>Merged text, one entry per line, including any conflict marker lines.</summary>
    public required ImmutableArray<string> Lines { get; init; }

    /// <summary>Conflicts in document order.</summary>
    public required ImmutableArray<MergeConflictBlock> Conflicts { get; init; }

    /// <summary>True when executing the merge produced at least one conflict block.</summary>
    public bool HasConflicts => Conflicts.Length > 0;
}
