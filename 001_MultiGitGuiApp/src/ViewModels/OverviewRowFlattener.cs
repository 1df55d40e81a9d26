/*
 * Keeps a flat list of overview rows in step with an observable list of repository view models, so
 * a plain list control can show a tree. Each repository contributes its root row, followed by
 * child rows for its unpushed commits or status messages while it is expanded. Changes to the
 * source list become targeted inserts and removals, Move and Reset trigger a full rebuild, and
 * relevant property changes replace only one repository's children. Root rows are cached per
 * repository and reused, and the child lists recorded here must match the rows that sit directly
 * after each root.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using MultiGitGui.Core.Models;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels;

public sealed class OverviewRowFlattener : IDisposable
{
    private readonly RangeObservableCollection<RepositoryStatusViewModel> _repositories;
    private readonly RangeObservableCollection<OverviewRowViewModel> _visibleRows;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// One cached root row per repository. Rebuilds and child replacements find a repository's
    /// block by looking up this instance in the visible list.
    /// </summary>
    private readonly Dictionary<RepositoryStatusViewModel, OverviewRepositoryRowViewModel> _roots = [];
    /// <summary>
    /// The child rows currently shown after each root, not counting the root. ReplaceChildren
    /// removes exactly this many rows, so this entry must change whenever that block changes.
    /// </summary>
    private readonly Dictionary<RepositoryStatusViewModel, IReadOnlyList<OverviewRowViewModel>> _children = [];
    /// <summary>
    /// Holds the repositories whose PropertyChanged is subscribed, so Attach can run again from
    /// Rebuild without adding a second handler.
    /// </summary>
    private readonly HashSet<RepositoryStatusViewModel> _attached = [];
    private bool _disposed;

    public OverviewRowFlattener(
        RangeObservableCollection<RepositoryStatusViewModel> repositories,
        RangeObservableCollection<OverviewRowViewModel> visibleRows,
        ILocalizationService localization)
    {
        _repositories = repositories ?? throw new ArgumentNullException(nameof(repositories));
        _visibleRows = visibleRows ?? throw new ArgumentNullException(nameof(visibleRows));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _repositories.CollectionChanged += OnRepositoriesChanged;

        foreach (RepositoryStatusViewModel repository in _repositories)
        {
            Attach(repository);
        }

        Rebuild();
    }

    /// <summary>
    /// Can be called more than once. It unsubscribes from the list and from every attached
    /// repository, but leaves the visible rows in place.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _repositories.CollectionChanged -= OnRepositoriesChanged;
        foreach (RepositoryStatusViewModel repository in _attached.ToArray())
        {
            Detach(repository);
        }

        _attached.Clear();
        _children.Clear();
        _roots.Clear();
    }

    /// <summary>
    /// Recomputes the children of every repository and replaces only the blocks whose rows differ.
    /// Throws once the flattener is disposed.
    /// </summary>
    public void Refresh()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        foreach (RepositoryStatusViewModel repository in _repositories)
        {
            ReplaceChildren(repository);
        }
    }

    public OverviewRepositoryRowViewModel? FindRoot(RepositoryStatusViewModel? repository)
    {
        return repository is not null && _roots.TryGetValue(repository, out OverviewRepositoryRowViewModel? root) ? root : null;
    }

    private void OnRepositoriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                AddRepositories(e.NewItems?.OfType<RepositoryStatusViewModel>() ?? []);
                break;
            case NotifyCollectionChangedAction.Remove:
                RemoveRepositories(e.OldItems?.OfType<RepositoryStatusViewModel>() ?? []);
                break;
            // A replaced item is handled as removing the old block and then inserting a new block,
            // with its own root, for the new item.
            case NotifyCollectionChangedAction.Replace:
                RemoveRepositories(e.OldItems?.OfType<RepositoryStatusViewModel>() ?? []);
                AddRepositories(e.NewItems?.OfType<RepositoryStatusViewModel>() ?? []);
                break;
            // Moves and resets are not mapped to row positions; the whole visible list is rebuilt
            // from the current source order.
            case NotifyCollectionChangedAction.Move:
            case NotifyCollectionChangedAction.Reset:
                Rebuild();
                break;
        }
    }

    private void AddRepositories(IEnumerable<RepositoryStatusViewModel> repositories)
    {
        foreach (RepositoryStatusViewModel repository in repositories)
        {
            Attach(repository);
            // This runs after Attach, so the new repository already has a root, and before the
            // insert, so the index points at the next repository's block.
            int insertAt = FindInsertionIndex(repository);
            IReadOnlyList<OverviewRowViewModel> rows = CreateVisibleRows(repository);
            _children[repository] = rows.Skip(1).ToArray();
            _visibleRows.InsertRange(insertAt, rows);
        }
    }

    private void RemoveRepositories(IEnumerable<RepositoryStatusViewModel> repositories)
    {
        foreach (RepositoryStatusViewModel repository in repositories)
        {
            Detach(repository);
            _children.Remove(repository);
            if (_roots.TryGetValue(repository, out OverviewRepositoryRowViewModel? root))
            {
                // The block starts at the root's visible position. Its length comes from scanning
                // forward to the next repository row, not from the recorded children.
                int index = _visibleRows.IndexOf(root);
                _roots.Remove(repository);
                if (index >= 0)
                {
                    int count = CountFollowingChildren(index);
                    _visibleRows.RemoveRange(index, count + 1);
                }
            }
        }
    }

    private void OnRepositoryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only to properties that change which child rows exist. Other changes reach the UI
        // through the root row's own relayed notifications.
        if (sender is not RepositoryStatusViewModel repository || !AffectsVisibleChildren(e.PropertyName))
        {
            return;
        }

        ReplaceChildren(repository);
    }

    private static bool AffectsVisibleChildren(string? propertyName)
    {
        return string.IsNullOrEmpty(propertyName) ||
               string.Equals(propertyName, nameof(RepositoryStatusViewModel.IsExpanded), StringComparison.Ordinal) ||
               string.Equals(propertyName, nameof(RepositoryStatusViewModel.UnpushedCommits), StringComparison.Ordinal) ||
               string.Equals(propertyName, nameof(RepositoryStatusViewModel.IsUnpushedLoading), StringComparison.Ordinal) ||
               string.Equals(propertyName, nameof(RepositoryStatusViewModel.Ahead), StringComparison.Ordinal);
    }

    /// <summary>
    /// Replaces the rows after one repository's root with freshly computed children and leaves the
    /// root in place. Does nothing if the repository has no root or its root is not in the visible
    /// list.
    /// </summary>
    private void ReplaceChildren(RepositoryStatusViewModel repository)
    {
        if (!_roots.TryGetValue(repository, out OverviewRepositoryRowViewModel? root))
        {
            return;
        }

        int rootIndex = _visibleRows.IndexOf(root);
        if (rootIndex < 0)
        {
            return;
        }

        IReadOnlyList<OverviewRowViewModel> next = CreateChildren(repository);
        IReadOnlyList<OverviewRowViewModel> current = _children.TryGetValue(repository, out IReadOnlyList<OverviewRowViewModel>? children)
            ? children
            : [];
        // If the new children describe the same commits and messages, the existing row instances
        // are kept and the visible list raises no notifications.
        if (SameRows(current, next))
        {
            return;
        }

        if (current.Count > 0)
        {
            _visibleRows.RemoveRange(rootIndex + 1, current.Count);
        }

        if (next.Count > 0)
        {
            _visibleRows.InsertRange(rootIndex + 1, next);
        }

        _children[repository] = next;
    }

    /// <summary>
    /// Brings subscriptions and cached roots in line with the source list. It then swaps the whole
    /// visible list with one Clear and one AddRange, reusing the roots of repositories that remain.
    /// </summary>
    private void Rebuild()
    {
        foreach (RepositoryStatusViewModel repository in _attached.ToArray())
        {
            if (!_repositories.Contains(repository))
            {
                Detach(repository);
            }
        }

        _attached.RemoveWhere(repository => !_repositories.Contains(repository));
        foreach (RepositoryStatusViewModel repository in _roots.Keys.Where(repository => !_repositories.Contains(repository)).ToArray())
        {
            _roots.Remove(repository);
        }

        foreach (RepositoryStatusViewModel repository in _repositories)
        {
            Attach(repository);
        }

        _children.Clear();
        List<OverviewRowViewModel> rows = new(_repositories.Count);
        foreach (RepositoryStatusViewModel repository in _repositories)
        {
            IReadOnlyList<OverviewRowViewModel> visible = CreateVisibleRows(repository);
            rows.AddRange(visible);
            _children[repository] = visible.Skip(1).ToArray();
        }

        _visibleRows.Clear();
        _visibleRows.AddRange(rows);
    }

    private void Attach(RepositoryStatusViewModel repository)
    {
        RootFor(repository);
        // HashSet.Add returns false when the repository is already in the set, so each repository
        // gets only one handler.
        if (_attached.Add(repository))
        {
            repository.PropertyChanged += OnRepositoryPropertyChanged;
        }
    }

    private void Detach(RepositoryStatusViewModel repository)
    {
        if (_attached.Remove(repository))
        {
            repository.PropertyChanged -= OnRepositoryPropertyChanged;
        }
    }

    private OverviewRepositoryRowViewModel RootFor(RepositoryStatusViewModel repository)
    {
        if (!_roots.TryGetValue(repository, out OverviewRepositoryRowViewModel? root))
        {
            root = new OverviewRepositoryRowViewModel(repository);
            _roots[repository] = root;
        }

        return root;
    }

    /// <summary>
    /// Places the new block before the root of the first later repository in source order that has
    /// a visible root, or at the end if there is none. Example: with source [A, B, C] and visible
    /// rows [A, a1, a2, C], inserting B scans from C, finds its root at visible index 3, and
    /// returns 3.
    /// </summary>
    private int FindInsertionIndex(RepositoryStatusViewModel repository)
    {
        int indexInRepositories = _repositories.IndexOf(repository);
        for (int i = indexInRepositories + 1; i < _repositories.Count; i++)
        {
            if (_roots.TryGetValue(_repositories[i], out OverviewRepositoryRowViewModel? nextRoot))
            {
                int visibleIndex = _visibleRows.IndexOf(nextRoot);
                if (visibleIndex >= 0)
                {
                    return visibleIndex;
                }
            }
        }

        return _visibleRows.Count;
    }

    private int CountFollowingChildren(int rootIndex)
    {
        int count = 0;
        for (int i = rootIndex + 1; i < _visibleRows.Count; i++)
        {
            if (_visibleRows[i].IsRepositoryRow)
            {
                break;
            }

            count++;
        }

        return count;
    }

    private IReadOnlyList<OverviewRowViewModel> CreateVisibleRows(RepositoryStatusViewModel repository)
    {
        IReadOnlyList<OverviewRowViewModel> children = CreateChildren(repository);
        OverviewRowViewModel[] rows = new OverviewRowViewModel[children.Count + 1];
        rows[0] = RootFor(repository);
        for (int i = 0; i < children.Count; i++)
        {
            rows[i + 1] = children[i];
        }

        return rows;
    }

    /// <summary>
    /// Returns no children while the repository is collapsed or reports none. With no commits
    /// loaded, it returns a single loading message while loading is in progress, and nothing
    /// otherwise.
    /// </summary>
    private IReadOnlyList<OverviewRowViewModel> CreateChildren(RepositoryStatusViewModel repository)
    {
        if (!repository.IsExpanded || !repository.HasChildren)
        {
            return [];
        }

        if (repository.UnpushedCommits.Count == 0)
        {
            return repository.IsUnpushedLoading
                ? [new OverviewMessageRowViewModel(repository, _localization.Get("OverviewUnpushedLoading"))]
                : [];
        }

        List<OverviewRowViewModel> children = repository.UnpushedCommits
            .Select(commit => new OverviewCommitRowViewModel(repository, commit))
            .Cast<OverviewRowViewModel>()
            .ToList();
        // Ahead can be larger than the number of loaded commits, and the difference becomes a
        // trailing message row. Example: Ahead 12 with 10 loaded commits gives 10 commit rows plus
        // a message formatted with 2.
        int remaining = repository.Ahead - repository.UnpushedCommits.Count;
        if (remaining > 0)
        {
            children.Add(new OverviewMessageRowViewModel(repository, _localization.Format("OverviewUnpushedMore", remaining)));
        }

        return children;
    }

    /// <summary>
    /// Compares rows position by position. Commit rows match on commit Id alone and message rows on
    /// their text, while any other pairing counts as different.
    /// </summary>
    private static bool SameRows(IReadOnlyList<OverviewRowViewModel> current, IReadOnlyList<OverviewRowViewModel> next)
    {
        if (current.Count != next.Count)
        {
            return false;
        }

        for (int i = 0; i < current.Count; i++)
        {
            if (current[i] is OverviewCommitRowViewModel currentCommit &&
                next[i] is OverviewCommitRowViewModel nextCommit)
            {
                if (!string.Equals(currentCommit.Commit.Id, nextCommit.Commit.Id, StringComparison.Ordinal))
                {
                    return false;
                }

                continue;
            }

            if (current[i] is OverviewMessageRowViewModel currentMessage &&
                next[i] is OverviewMessageRowViewModel nextMessage &&
                string.Equals(currentMessage.Message, nextMessage.Message, StringComparison.Ordinal))
            {
                continue;
            }

            return false;
        }

        return true;
    }
}
