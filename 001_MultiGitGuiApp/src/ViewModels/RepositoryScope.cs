using MultiGitGui.Core;
using MultiGitGui.Core.Services;

namespace MultiGitGui.App.ViewModels;

/// <summary>
/// Resolves the shell's selected sidebar branches into the repositories targeted by batch actions.
/// Single selection is a per-repository scope; multi-selection is one shared scope.
/// </summary>
public sealed record RepositoryScope
{
    /// <summary>The repositories shown by History / Review, in branch order.</summary>
    public IReadOnlyList<RepositoryStatusViewModel> Repositories { get; init; } = [];

    /// <summary>The project selected from the sidebar. Null for an ordinary repository scope.</summary>
    public ProjectNodeViewModel? Project { get; init; }

    /// <summary>True when clicking the project row selected whole-project scope.</summary>
    public bool IsProjectSelection { get; init; }

    /// <summary>True when commit/file features need a repository-attributed merged history view.</summary>
    public bool UsesMergedHistory => IsProjectSelection || Repositories.Count > 1;

    /// <summary>Number of repositories in scope.</summary>
    public int Count => Repositories.Count;

    /// <summary>True when no repository is selected.</summary>
    public bool IsEmpty => Repositories.Count == 0;

    /// <summary>True for single-repository scope.</summary>
    public bool IsSingleRepository => Repositories.Count == 1;

    /// <summary>The only repository when scope is singular; otherwise null.</summary>
    public RepositoryStatusViewModel? SingleRepository => Repositories.Count == 1 ? Repositories[0] : null;

    /// <summary>The repository receiving single-repo-only features (e.g. uncommitted changes / Changes).
    /// Null when scope is empty or a project; equals SingleRepository for a single-repo scope.</summary>
    public RepositoryStatusViewModel? PrimaryRepository { get; init; }

    /// <summary>True when the Changes tab can show anything - a repository is selected (single or project).</summary>
    public bool AreSingleRepositoryTabsAvailable => PrimaryRepository is not null;

    /// <summary>True when this scope reads the same history set as <paramref name="other"/> - i.e. switching between
    /// them should preserve the currently loaded history rather than reset it.</summary>
    public bool HasSameHistoryIdentity(RepositoryScope? other)
    {
        // A missing scope never shares identity, so moving from no scope always resets the loaded
        // history.
        if (other is null)
        {
            return false;
        }

        // A project selection and a plain repository selection never share identity, even with
        // identical members.
        if (IsProjectSelection != other.IsProjectSelection)
        {
            return false;
        }

        // History reads PrimaryRepository's repository path to scope the query, so two scopes
        // that differ on the primary repository read genuinely different data even if their
        // repository sets happen to match - never short-circuit into "preserve". And two
        // different primary repositories aliasing the same on-disk path really are the same
        // history identity, so compare with the platform path comparer rather than ordinal.
        var primaryPath = PrimaryRepository?.RepositoryPath;
        var otherPrimaryPath = other.PrimaryRepository?.RepositoryPath;
        // A null primary on one side only differs. When both are null the decision falls to the
        // repository sets, so two empty scopes compare equal.
        if ((primaryPath is null) != (otherPrimaryPath is null)
            || (primaryPath is not null
                && !PathUtilities.PathComparer.Equals(primaryPath, otherPrimaryPath)))
        {
            return false;
        }

        // Set comparison ignores order and collapses duplicate paths. [A, B] and [B, A] keep the
        // same history even though their Targets order differs.
        var mine = new HashSet<string>(Repositories.Select(r => r.RepositoryPath), PathUtilities.PathComparer);
        var theirs = new HashSet<string>(other.Repositories.Select(r => r.RepositoryPath), PathUtilities.PathComparer);
        return mine.SetEquals(theirs);
    }

    /// <summary>The order-sensitive targets for batch operations.</summary>
    /// <remarks>
    /// A single-repo scope always yields its repository (<c>Repositories.Count == 1</c>), so its
    /// <see cref="RepositoryStatusViewModel.IsIncludedInBatch"/> checkbox is never
    /// consulted - a single repository operation (fetch / pull / push) always targets just that repository.
    /// A multi-repo scope keeps only the rows the user left checked, and yields an empty list when none are.
    /// A repository listed in two selected projects is targeted once.
    /// </remarks>
    public IReadOnlyList<BatchTarget> Targets => Repositories
        .Where(r => Repositories.Count == 1 || r.IsIncludedInBatch)
        .DistinctBy(r => r.RepositoryPath, PathUtilities.PathComparer)
        .Select(r => r.ToTarget())
        .ToList();

    /// <summary>A scope with no repositories.</summary>
    public static RepositoryScope Empty { get; } = new();
}
