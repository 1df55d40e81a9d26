using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Helpers;

namespace MultiGitGui.App.ViewModels;

/// <summary>
/// A node in the repository browser's tree. Directories load children lazily
/// when expanded; a placeholder child is injected up-front so the expander
/// arrow appears before the real children have been read from disk.
/// </summary>
public sealed partial class FileTreeNodeViewModel : ObservableObject
{
    // Shared, frozen placeholder instance. Never added to Children's source of
    // truth (other than as the seed child); the view just renders it while
    // the real children load in the background.
    private static readonly FileTreeNodeViewModel Placeholder =
        new("…", string.Empty, string.Empty, isDirectory: false, isPlaceholder: true);

    /// <summary>
    /// Called on each expansion, including after children are loaded; NeedsLoad and
    /// TryBeginChildrenLoad let it skip repeat work.
    /// </summary>
    private readonly Func<FileTreeNodeViewModel, Task>? _ensureChildren;
    private bool _childrenLoaded;
    /// <summary>
    /// An int, not a bool, so Interlocked can use it: 0 means free, 1 means a load is claimed.
    /// </summary>
    private int _childrenLoadStarted;

    public event EventHandler? TreeChanged;

    public FileTreeNodeViewModel(
        string name,
        string relativePath,
        string fullPath,
        bool isDirectory,
        Func<FileTreeNodeViewModel, Task>? ensureChildren = null,
        bool isPlaceholder = false,
        long? sizeBytes = null,
        DateTimeOffset? lastWriteTime = null)
    {
        Name = name;
        RelativePath = relativePath;
        FullPath = fullPath;
        IsDirectory = isDirectory;
        IsPlaceholder = isPlaceholder;
        // Size is kept only for concrete files, whatever the caller passes.
        SizeBytes = isDirectory || isPlaceholder ? null : sizeBytes;
        LastWriteTime = isPlaceholder ? null : lastWriteTime;
        _ensureChildren = ensureChildren;
        // The single placeholder makes the expander show; ReplaceChildren clears it away.
        if (isDirectory && !isPlaceholder)
            Children.Add(Placeholder);
    }

    public string Name { get; }
    public string RelativePath { get; }
    public string FullPath { get; }
    public bool IsDirectory { get; }
    public bool IsPlaceholder { get; }

    /// <summary>Byte size of a concrete file; null for directories and placeholders.</summary>
    public long? SizeBytes { get; }

    /// <summary>Last content write time of a concrete file; null for placeholders.</summary>
    public DateTimeOffset? LastWriteTime { get; }

    public bool IsFile => !IsDirectory && !IsPlaceholder;

    public string Icon => FileTreeIcons.ForNode(Name, IsDirectory, IsExpanded);
    public FileTreeIconKind IconKind => FileTreeIcons.KindForNode(Name, IsDirectory, IsExpanded);

    public RangeObservableCollection<FileTreeNodeViewModel> Children { get; } = [];

    /// <summary>
    /// Replaces all of this directory's children, marks them as loaded and
    /// raises <see cref="TreeChanged"/>. The children are added in one batch.
    /// </summary>
    public void ReplaceChildren(IEnumerable<FileTreeNodeViewModel> children)
    {
        Children.Clear();
        Children.AddRange(children);
        // Marked loaded even when children is empty, so an empty folder is not read again.
        _childrenLoaded = true;
        TreeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Recursively applies <paramref name="comparer"/> to this node's children,
    /// skipping placeholders, and replaces <see cref="Children"/> with the
    /// sorted order.
    /// </summary>
    internal void SortChildren(IComparer<FileTreeNodeViewModel> comparer)
    {
        // Children are sorted bottom-up. The shared placeholder is never recursed into.
        foreach (var child in Children)
            if (!child.IsPlaceholder) child.SortChildren(comparer);
        // Materialised before Clear, because OrderBy reads Children lazily.
        var sorted = Children.OrderBy(n => n, comparer).ToList();
        Children.Clear();
        Children.AddRange(sorted);
    }

    /// <summary>True when children have not been read from disk yet.</summary>
    public bool NeedsLoad => IsDirectory && !_childrenLoaded;

    /// <summary>Claims an in-flight load; only the first concurrent caller succeeds.</summary>
    internal bool TryBeginChildrenLoad()
        => Interlocked.Exchange(ref _childrenLoadStarted, 1) == 0;

    /// <summary>
    /// Volatile write so the next TryBeginChildrenLoad sees the claim released.
    /// </summary>
    internal void EndChildrenLoad() => Volatile.Write(ref _childrenLoadStarted, 0);

    [ObservableProperty]
    private int _depth;

    [ObservableProperty]
    private bool _isExpanded;

    partial void OnDepthChanged(int value) => OnPropertyChanged(nameof(Indent));

    partial void OnIsExpandedChanged(bool value)
    {
        // Expanding loads children only for real directories. Collapsing never unloads them.
        if (value && IsDirectory && !IsPlaceholder)
            _ensureChildren?.Invoke(this);
        // Directory icons depend on IsExpanded, so both must be re-read.
        if (IsDirectory) OnPropertyChanged(nameof(Icon));
        if (IsDirectory) OnPropertyChanged(nameof(IconKind));
        TreeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 16 pixels per level; for example, depth 3 gives an indent of 48.
    /// </summary>
    public double Indent => Depth * 16;
}
