using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Git;

/// <summary>
/// The facts needed to decide, <b>before anything runs</b>, which repositories of a
/// branch checkout can even be attempted.
/// </summary>
/// <remarks>
/// <see cref="Error"/> is non-null only when the repository could not be inspected;
/// such an entry is reported and excluded rather than attempted.
/// </remarks>
public sealed record CheckoutCandidate
{
    /// <summary>Absolute path of the repository.</summary>
    public required string RepositoryPath { get; init; }

    /// <summary>
    /// <c>true</c> when the branch exists locally; the checkout is a plain switch and
    /// the remotes do not participate.
    /// </summary>
    public bool HasLocalBranch { get; init; }

    /// <summary>
    /// The configured remotes that carry the branch. Only meaningful when
    /// <see cref="HasLocalBranch"/> is <c>false</c>; empty when the branch is not
    /// available anywhere.
    /// </summary>
    public IReadOnlyList<string> RemotesWithBranch { get; init; } = [];

    /// <summary>
    /// <c>true</c> when the repository is already on the requested branch.
    /// </summary>
    public bool IsCurrentBranch { get; init; }

    /// <summary>
    /// <c>true</c> when the tracked working tree has uncommitted changes.
    /// </summary>
    public bool IsDirty { get; init; }

    /// <summary>
    /// <c>true</c> when the index already contains unmerged conflicts.
    /// </summary>
    public bool HasConflicts { get; init; }

    /// <summary>
    /// The operation (merge, rebase, cherry-pick, revert) still in progress in the
    /// repository, if any.
    /// </summary>
    public RepositoryInterruptState Interrupt { get; init; } = RepositoryInterruptState.None;

    /// <summary>Non-null when this repository could not be inspected at all.</summary>
    public string? Error { get; init; }

    /// <summary>
    /// <c>true</c> when there is no local branch and two or more remotes carry it, so it
    /// is unclear which remote branch to check out.
    /// </summary>
    public bool IsAmbiguous => !HasLocalBranch && RemotesWithBranch.Count > 1;
}
