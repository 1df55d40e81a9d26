namespace MultiGitGui.Core.Git;

/// <summary>
/// What a <see cref="DiffRequest"/> compares.
/// </summary>
public enum DiffScope
{
    /// <summary>The index against the working tree (plain <c>git diff</c>).</summary>
    WorkingTree,

    /// <summary>HEAD (or FromRevision) against the index (<c>git diff --cached</c>).</summary>
    Staged,

    /// <summary>HEAD (or FromRevision) against the working tree.</summary>
    HeadToWorkingTree,

    /// <summary>ToRevision against its parents.</summary>
    Commit,

    /// <summary>FromRevision..ToRevision.</summary>
    Range,

    /// <summary>HEAD against the working tree of a conflicted path.</summary>
    Conflict,

    HeadToIndex = Staged
}
