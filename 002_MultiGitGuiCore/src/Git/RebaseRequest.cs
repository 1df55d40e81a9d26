using System.Collections.Generic;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Describes the basic form of a rebase.
/// </summary>
public sealed record RebaseRequest
{
    /// <summary>
    /// Gets the commit boundary whose descendants are replayed. It must not be
    /// empty and names neither a tree nor a blob.
    /// </summary>
    public string Upstream
    {
        // Unlike Branch and Onto, this property is not nullable, so an omitted value reads as the
        // empty default rather than null.
        get;
        init;
    } = "";

    /// <summary>
    /// Gets an optional branch checked out before rebasing. It must not be
    /// empty.
    /// </summary>
    public string? Branch
    {
        // Null omits the checkout step; the non-empty rule applies only to a value that is
        // present.
        get;
        init;
    }

    /// <summary>
    /// Gets an optional commit, tree, or blob onto which commits are replayed.
    /// It must not be empty.
    /// </summary>
    public string? Onto
    {
        get;
        init;
    }

    /// <summary>
    /// Gets a value indicating whether parentless history is replayed instead of
    /// using an upstream boundary.
    /// </summary>
    public bool Root
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether global autostashing is enabled, disabled, or left to Git.
    /// </summary>
    public GitSwitch Autostash
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether merge commits are preserved or linearized when the upstream
    /// boundary is reached.
    /// </summary>
    public GitSwitch RebaseMerges
    {
        get;
        init;
    }

    /// <summary>
    /// Gets a value indicating whether the rebase runs interactively.
    /// </summary>
    public bool Interactive
    {
        get;
        init;
    }

    /// <summary>
    /// Gets an optional todo list provided to Git's editor hook.
    /// </summary>
    public string? TodoContent
    {
        get;
        init;
    }

    /// <summary>
    /// Gets ordered message files supplied for squash and reword steps.
    /// </summary>
    public IReadOnlyList<string> MessageFiles
    {
        // Order matters because the files serve squash and reword steps in sequence. Record
        // equality compares this list by reference.
        get;
        init;
    } = [];

    /// <summary>
    /// Gets whether autosquash is enabled, disabled, or left to Git.
    /// </summary>
    public GitSwitch Autosquash
    {
        get;
        init;
    }

    /// <summary>
    /// Gets a value indicating whether redundant commits are retained rather than
    /// dropped automatically.
    /// </summary>
    public bool KeepEmpty
    {
        get;
        init;
    }

    /// <summary>
    /// Gets a value indicating whether commits are applied again even when the
    /// rebase would find nothing to do.
    /// </summary>
    public bool ForceReplay
    {
        get;
        init;
    }

    /// <summary>
    /// Gets an optional policy applied to each empty commit as the rebase
    /// unfolds.
    /// </summary>
    public RebaseEmptyPolicy EmptyPolicy
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether reapplying cherry-picks is enabled, disabled, or left to Git.
    /// </summary>
    public GitSwitch ReapplyCherryPicks
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether updating refs is enabled, disabled, or left to Git.
    /// </summary>
    public GitSwitch UpdateRefs
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether GPG signing is enabled, disabled, or left to Git.
    /// </summary>
    public GitSwitch GpgSign
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether Git preserves the upstream commit dates of squashed commits
    /// or replaces them with the current time.
    /// </summary>
    public SquashDatePolicy SquashDate
    {
        get;
        init;
    }

    /// <summary>
    /// Gets environment variables scoped to editors launched during the rebase.
    /// </summary>
    public IReadOnlyDictionary<string, string>? EditorEnvironment
    {
        // Null and an empty dictionary are distinct values. A with-expression copy shares the same
        // dictionary instance, and equality compares it by reference.
        get;
        init;
    }
}
