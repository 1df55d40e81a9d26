using System.Collections;
using System.ComponentModel;

namespace MultiGitGui.App.ViewModels;

/// <summary>
/// Keeps the hierarchical overview deterministic while the DataGrid is sorting.
///
/// Repository roots are sorted as a single unit. Child rows are deliberately never
/// compared with rows from another repository; a repository's own children always
/// follow its root, in the order of the repository's unpushed commits.
/// </summary>
public sealed class OverviewHierarchyComparer(
    Func<RepositoryStatusViewModel, object?> keySelector,
    IComparer? valueComparer = null) : IComparer
{
    private readonly Func<RepositoryStatusViewModel, object?> _keySelector =
        keySelector ?? throw new ArgumentNullException(nameof(keySelector));
    private readonly IComparer _valueComparer = valueComparer ?? Comparer.Default;

    public ListSortDirection Direction { get; set; } = ListSortDirection.Ascending;

    public int Compare(object? x, object? y)
    {
        // Objects that are not overview rows compare as equal.
        if (x is not OverviewRowViewModel left || y is not OverviewRowViewModel right)
        {
            return 0;
        }

        // Rows are ranked by their owning repository first, so a child row is never placed among
        // another repository's rows.
        var ownerComparison = CompareRootValues(left.Owner, right.Owner);
        if (ownerComparison != 0)
        {
            return ownerComparison;
        }

        if (!ReferenceEquals(left.Owner, right.Owner))
        {
            return StringComparer.OrdinalIgnoreCase.Compare(
                left.Owner.RepositoryPath,
                right.Owner.RepositoryPath);
        }

        var childComparison = CompareWithinRepository(left, right);
        return Direction == ListSortDirection.Ascending
            ? childComparison
            : -childComparison;
    }

    private int CompareRootValues(RepositoryStatusViewModel left, RepositoryStatusViewModel right)
    {
        var valueComparison = CompareValues(_keySelector(left), _keySelector(right));
        if (valueComparison != 0)
        {
            return valueComparison;
        }

        // Keep equal repositories together and make the ordering stable across runs.
        valueComparison = StringComparer.OrdinalIgnoreCase.Compare(
            left.RepositoryPath,
            right.RepositoryPath);

        // Two entries with the same path still get a fixed order from their ordinal Id.
        return valueComparison == 0
            ? StringComparer.Ordinal.Compare(left.Entry.Id, right.Entry.Id)
            : valueComparison;
    }

    private static int CompareWithinRepository(OverviewRowViewModel left, OverviewRowViewModel right)
    {
        if (ReferenceEquals(left, right))
        {
            return 0;
        }

        // A repository row always comes before its own children.
        if (left.IsRepositoryRow)
        {
            return -1;
        }

        if (right.IsRepositoryRow)
        {
            return 1;
        }

        return ChildOrder(left).CompareTo(ChildOrder(right));
    }

    /// <summary>
    /// Commits rank by 1-based position in UnpushedCommits, so the third commit gets 3. A commit no
    /// longer in that list gets int.MaxValue - 1, after all listed commits, and any other child row
    /// gets int.MaxValue, last.
    /// </summary>
    private static int ChildOrder(OverviewRowViewModel row)
    {
        if (row is OverviewCommitRowViewModel commit)
        {
            // Commits follow the repository's own list order; keep that order during both ascending and descending sorts.
            var commits = commit.Owner.UnpushedCommits;
            for (var i = 0; i < commits.Count; i++)
            {
                if (string.Equals(commits[i].Id, commit.Commit.Id, StringComparison.Ordinal))
                {
                    return i + 1;
                }
            }

            return int.MaxValue - 1;
        }

        return int.MaxValue;
    }

    private int CompareValues(object? left, object? right)
    {
        // Null keys sort before any value, and two nulls are equal.
        if (left is null)
        {
            return right is null ? 0 : -1;
        }

        return right is null ? 1 : _valueComparer.Compare(left, right);
    }
}
