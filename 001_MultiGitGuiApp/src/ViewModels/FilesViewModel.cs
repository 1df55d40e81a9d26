/*
 * Backs the Files tab: it reads the chosen repository's working tree from disk and shows it as a
 * flat list of rows, and it runs file actions on the selected row. SetScope picks the repository
 * and resets everything. EnsureLoadedAsync or ReloadAsync then reads the top level off the UI
 * thread through ReadDirectoryAsync and CreateNode. Each directory node is given
 * LoadChildrenAsync, so its children are read on demand. Every node reports changes through
 * TreeChanged to OnTreeChanged, which records expanded paths and rebuilds VisibleNodes. The filter
 * asks the git query service for matching paths, and both the tree and the results use one
 * comparer built from the sort settings.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels;

/// <summary>The column the Files grids are ordered by.</summary>
public enum FilesSortColumn
{
    /// <summary>
    /// Name orders by name alone; Size and Modified fall back to the name when two entries tie.
    /// </summary>
    Name,
    Size,
    Modified
}

/// <summary>
/// The Files tab: the selected repository's working tree as read from disk, a filter over its
/// tracked and untracked files, and the per-file actions. Directories are read when first
/// expanded; the grid shows the expanded tree flattened into rows.
/// </summary>
public sealed partial class FilesViewModel : ObservableObject
{
    /// <summary>The filter lists at most this many files.</summary>
    private const int MaxSearchResults = 2000;

    private readonly IShellService _shell;
    private readonly IDialogService _dialogs;
    private readonly IGitCommandService _commands;
    private readonly IGitQueryService _queries;
    private readonly OperationCoordinator _coordinator;
    private readonly IRepositoryMetadataSnapshotCache _metadata;
    private readonly ToastService _toasts;
    private readonly WindowLayoutState _layout;
    private readonly IDiffToolLauncher _diffTool;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Top-level nodes of the current tree; deeper nodes hang off their parents, and VisibleNodes
    /// is always rebuilt from here.
    /// </summary>
    private readonly List<FileTreeNodeViewModel> _roots = [];
    /// <summary>Relative paths of expanded directories, so a reload opens them again.</summary>
    private readonly HashSet<string> _expandedPaths = new(StringComparer.Ordinal);
    /// <summary>
    /// Null when the scope has no single or primary repository; every repository-bound command is
    /// gated on this through HasRepository or HasSelection.
    /// </summary>
    private RepositoryStatusViewModel? _repository;
    private FilesSortColumn _sortColumn;
    private bool _sortDescending;
    /// <summary>
    /// Starts true so the first EnsureLoadedAsync reads the tree; SetScope and MarkStale set it
    /// again.
    /// </summary>
    private bool _isStale = true;
    /// <summary>
    /// Each ReloadAsync takes the next number, so a read that finishes after a newer one began can
    /// tell it is out of date.
    /// </summary>
    private long _loadGeneration;

    [ObservableProperty]
    private string _filterText = string.Empty;

    /// <summary>
    /// Text shown in place of the tree: the select-repository prompt, a read error or the no-match
    /// message.
    /// </summary>
    [ObservableProperty]
    private string? _notice;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// True while a filter is applied; ReloadAsync then runs the search again so the results follow
    /// the new disk state.
    /// </summary>
    [ObservableProperty]
    private bool _isSearching;

    /// <summary>
    /// The attributes re-evaluate each selection-bound command when the selection changes;
    /// SparseCheckoutCommand and RevealCommand depend on the repository instead and are refreshed
    /// in SetScope.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BlameCommand))]
    [NotifyCanExecuteChangedFor(nameof(ShowHistoryCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenInDiffToolCommand))]
    [NotifyCanExecuteChangedFor(nameof(ViewInViewerCommand))]
    [NotifyCanExecuteChangedFor(nameof(SparseCheckoutThisDirectoryCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyPathCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyFullPathCommand))]
    [NotifyCanExecuteChangedFor(nameof(RenameCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenWithSystemCommand))]
    private FileTreeNodeViewModel? _selectedNode;

    public FilesViewModel(
        IShellService shell,
        IDialogService dialogs,
        IGitCommandService commands,
        IGitQueryService queries,
        OperationCoordinator coordinator,
        ILocalizationService localization,
        IRepositoryMetadataSnapshotCache metadata,
        ToastService toasts,
        WindowLayoutState layout,
        IDiffToolLauncher diffTool,
        ISettingsStore settings)
    {
        _shell = shell;
        _dialogs = dialogs;
        _commands = commands;
        _queries = queries;
        _coordinator = coordinator;
        _metadata = metadata;
        _toasts = toasts;
        _layout = layout;
        _diffTool = diffTool;
        _settings = settings;
        Localization = localization;
        // An empty or unknown stored column name fails to parse and falls back to Name.
        _sortColumn = Enum.TryParse<FilesSortColumn>(settings.Current.Ui.FilesSortColumn, out var column) ? column : FilesSortColumn.Name;
        _sortDescending = settings.Current.Ui.FilesSortDescending;
        // Only the layout's IsContentMaximized change is re-raised, under the same name, so this
        // tab's own binding updates.
        _layout.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(WindowLayoutState.IsContentMaximized))
                OnPropertyChanged(nameof(IsContentMaximized));
        };
    }

    public ILocalizationService Localization { get; }

    /// <summary>The expanded tree, one row per visible node.</summary>
    public RangeObservableCollection<FileTreeNodeViewModel> VisibleNodes { get; } = [];

    /// <summary>The files matching the last applied filter.</summary>
    public RangeObservableCollection<FileTreeNodeViewModel> SearchResults { get; } = [];

    public string? RepositoryName => _repository?.DisplayName;

    private bool HasRepository => _repository is not null;

    public double SavedSizeColumnWidth => _settings.Current.Ui.FilesSizeColumnWidth;

    public double SavedModifiedColumnWidth => _settings.Current.Ui.FilesModifiedColumnWidth;

    public bool IsContentMaximized => _layout.IsContentMaximized;

    public ICommand ToggleContentMaximizedCommand => _layout.ToggleContentMaximizedCommand;

    /// <summary>Raised with a repository-relative path for the shell to open in the Blame tab.</summary>
    public event EventHandler<string>? BlameRequested;

    /// <summary>Raised with a repository-relative path for the shell to show its history.</summary>
    public event EventHandler<string>? HistoryRequested;

    /// <summary>
    /// A placeholder row never counts as a selection, and neither does any row once the repository
    /// is gone.
    /// </summary>
    private bool HasSelection => SelectedNode is { IsPlaceholder: false } && _repository is not null;

    private bool HasSelectedFile => HasSelection && SelectedNode!.IsFile;

    private bool HasSelectedDirectory => HasSelection && SelectedNode!.IsDirectory;

    /// <summary>
    /// The tab follows the single selected repository; with none, or several, it stays empty.
    /// </summary>
    public void SetScope(RepositoryScope scope)
    {
        // The primary repository wins; the single repository is the fallback, and both null leaves
        // the tab empty.
        var repository = scope.PrimaryRepository ?? scope.SingleRepository;
        // The same object, or another object for the same folder per PathUtilities.AreSame, keeps
        // the loaded tree, expansion and search results; only a real change resets them.
        if (ReferenceEquals(repository, _repository)
            || (repository is not null && _repository is not null && PathUtilities.AreSame(repository.RepositoryPath, _repository.RepositoryPath)))
        {
            return;
        }

        _repository = repository;
        // Expanded paths belong to the old repository, so they are dropped rather than reopened in
        // the new one.
        _expandedPaths.Clear();
        ClearTree();
        ClearSearchResults();
        SelectedNode = null;
        // No read happens here; the next EnsureLoadedAsync reads the new tree.
        _isStale = true;
        Notice = repository is null ? Localization.Get("FilesSelectRepository") : null;
        OnPropertyChanged(nameof(RepositoryName));
        // These two commands depend on HasRepository, which the SelectedNode attributes do not
        // cover.
        SparseCheckoutCommand.NotifyCanExecuteChanged();
        RevealCommand.NotifyCanExecuteChanged();
    }

    public void MarkStale() => _isStale = true;

    /// <summary>Reads the tree unless it is already current.</summary>
    public Task EnsureLoadedAsync(CancellationToken cancellationToken = default) =>
        _isStale ? ReloadAsync(cancellationToken) : Task.CompletedTask;

    /// <summary>
    /// Reads the top level again and reopens the directories that were expanded.
    /// </summary>
    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        // This is cleared before the read, so a failed read also stays unretried until MarkStale
        // or a scope change sets it again.
        _isStale = false;
        // A worked case: reload A takes 5 and reload B takes 6. If A's read ends after B started,
        // A sees 6 ≠ 5 and leaves the tree alone, and its finally leaves IsLoading to B.
        var generation = ++_loadGeneration;
        // With no repository the tree is emptied and IsLoading is not touched.
        if (_repository is not { } repository)
        {
            ClearTree();
            return;
        }

        IsLoading = true;
        try
        {
            // Depth 0 and an empty relative directory mean the repository root.
            var roots = await ReadDirectoryAsync(repository.RepositoryPath, string.Empty, 0, cancellationToken);
            if (generation != _loadGeneration)
            {
                return;
            }

            // ClearTree unsubscribes the old nodes before the new roots go in, so stale nodes no
            // longer rebuild the rows.
            ClearTree();
            _roots.AddRange(roots);
            RebuildVisible();
            Notice = null;
            // Only top-level directories are reopened here; deeper ones are reopened by
            // LoadChildrenAsync as their parents' children are read.
            ReopenExpanded(roots);
            if (IsSearching)
            {
                // The filter is run again with the same token, so search results match the tree
                // that was just read.
                await SearchAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become the notice; cancellation is dropped silently, and
            // any other exception reaches the caller.
            Notice = exception.Message;
        }
        finally
        {
            // Only the newest reload clears the spinner, so an older one ending late cannot hide a
            // load still running.
            if (generation == _loadGeneration)
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Double-click or Enter: a directory opens or closes, a file opens in the viewer.
    /// </summary>
    public void ActivateSelected()
    {
        if (SelectedNode is not { IsPlaceholder: false } node)
        {
            return;
        }

        if (node.IsDirectory)
        {
            // For a directory, expanding is just flipping IsExpanded; no read starts here.
            node.IsExpanded = !node.IsExpanded;
        }
        else
        {
            // Not awaited; the viewer reports its own errors in a dialog.
            _ = ViewInViewerAsync();
        }
    }

    /// <summary>
    /// Sorting the same column again reverses it; the choice is kept in the settings.
    /// </summary>
    public void ToggleSort(FilesSortColumn column)
    {
        // Clicking a new column sorts ascending, and clicking the same column flips the order. For
        // example, Name ascending → Size gives Size ascending, Size again gives descending, and a
        // third click gives ascending.
        _sortDescending = column == _sortColumn && !_sortDescending;
        _sortColumn = column;
        _settings.Update(s =>
        {
            s.Ui.FilesSortColumn = column.ToString();
            s.Ui.FilesSortDescending = _sortDescending;
        });
        // The comparer captures the column and direction now, so it must be built after both
        // fields are updated.
        var comparer = CreateComparer();
        _roots.Sort(comparer);
        foreach (var root in _roots)
        {
            root.SortChildren(comparer);
        }

        RebuildVisible();
        // Search results are sorted with the same comparer and swapped in as one batch.
        var sorted = SearchResults.OrderBy(n => n, comparer).ToList();
        SearchResults.Clear();
        SearchResults.AddRange(sorted);
    }

    /// <summary>Widths under one pixel of the stored ones are not written again.</summary>
    public void PersistColumnWidths(double sizeWidth, double modifiedWidth)
    {
        var ui = _settings.Current.Ui;
        // For example, a stored 120 and a new 120.4 are skipped when the other width is also
        // within a pixel; 121.6 is stored as 122.
        if (Math.Abs(ui.FilesSizeColumnWidth - sizeWidth) < 1 && Math.Abs(ui.FilesModifiedColumnWidth - modifiedWidth) < 1)
        {
            return;
        }

        _settings.Update(s =>
        {
            s.Ui.FilesSizeColumnWidth = Math.Round(sizeWidth);
            s.Ui.FilesModifiedColumnWidth = Math.Round(modifiedWidth);
        });
    }

    [RelayCommand]
    private Task ApplySearchAsync()
    {
        // A whitespace-only filter behaves like clearing it.
        if (string.IsNullOrWhiteSpace(FilterText))
        {
            ClearSearch();
            return Task.CompletedTask;
        }

        // Set before searching, so a reload during or after this search runs it again.
        IsSearching = true;
        return SearchAsync(CancellationToken.None);
    }

    [RelayCommand]
    private void ClearSearch()
    {
        // The notice is cleared only when a search was active, so a read error or the
        // select-repository prompt survives clearing an empty filter.
        FilterText = string.Empty;
        if (IsSearching)
        {
            Notice = null;
        }

        IsSearching = false;
        ClearSearchResults();
    }

    [RelayCommand]
    private Task Reload() => ReloadAsync(CancellationToken.None);

    [RelayCommand(CanExecute = nameof(HasSelectedFile))]
    private void Blame() => BlameRequested?.Invoke(this, SelectedNode!.RelativePath);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void ShowHistory() => HistoryRequested?.Invoke(this, SelectedNode!.RelativePath);

    /// <summary>
    /// Reveals the selected entry if there is one, otherwise the repository root.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasRepository))]
    private void Reveal() => _shell.RevealInFileManager(HasSelection ? SelectedNode!.FullPath : _repository!.RepositoryPath);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task CopyPathAsync() => _shell.CopyTextAsync(SelectedNode!.RelativePath);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task CopyFullPathAsync() => _shell.CopyTextAsync(SelectedNode!.FullPath);

    [RelayCommand(CanExecute = nameof(HasSelectedFile))]
    private void OpenWithSystem() => _shell.OpenWithDefaultApp(SelectedNode!.FullPath);

    /// <summary>Compares the committed file with the one on disk in the diff tool.</summary>
    [RelayCommand(CanExecute = nameof(HasSelectedFile))]
    private async Task OpenInDiffToolAsync()
    {
        // The same relative path is used for both sides: HEAD on one, the working tree on the
        // other. Any error text returned is shown in a dialog.
        var node = SelectedNode!;
        var error = await _diffTool.LaunchFileDiffAsync(
            _repository!.RepositoryPath,
            "HEAD",
            null,
            node.RelativePath,
            node.RelativePath,
            Localization.Get("DiffToolSideHead"),
            Localization.Get("DiffToolSideWorkingTree"),
            null,
            CancellationToken.None);
        if (error is not null)
        {
            await _dialogs.ShowMessageAsync(Localization.Get("DiffToolOpenInDiffTool"), error);
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedFile))]
    private async Task ViewInViewerAsync()
    {
        if (_diffTool.LaunchViewer(SelectedNode!.FullPath) is { } error)
        {
            await _dialogs.ShowMessageAsync(Localization.Get("DiffToolViewInViewer"), error);
        }
    }

    [RelayCommand(CanExecute = nameof(HasRepository))]
    private Task SparseCheckoutAsync() => EditSparseCheckoutAsync(null);

    [RelayCommand(CanExecute = nameof(HasSelectedDirectory))]
    private Task SparseCheckoutThisDirectoryAsync() => EditSparseCheckoutAsync(SelectedNode!.RelativePath);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task RenameAsync()
    {
        var node = SelectedNode!;
        // The parent folder, used both to validate the new name and to build the target path.
        var directory = Path.GetDirectoryName(node.FullPath)!;
        // Validate returns null to accept a name and a message to reject it.
        var name = await _dialogs.PromptAsync(new PromptRequest
        {
            Title = Localization.Get("FilesRename"),
            Label = Localization.Get("Rename"),
            InitialValue = node.Name,
            Validate = value => IsValidNewName(directory, node.Name, value) ? null! : Localization.Get("FilesNameInvalid"),
        });
        // A cancelled prompt, or a name that trims to the current one, ends here without touching
        // the disk.
        if (name is null || name.Trim() == node.Name)
        {
            return;
        }

        // The trimmed name is used, matching what IsValidNewName checked.
        var target = Path.Combine(directory, name.Trim());
        try
        {
            if (node.IsDirectory)
                Directory.Move(node.FullPath, target);
            else
                File.Move(node.FullPath, target);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            await _dialogs.ShowMessageAsync(Localization.Get("FilesRename"), exception.Message, isError: true);
            return;
        }

        // The whole tree is read again so the renamed entry shows in its new sort position.
        await ReloadAsync(CancellationToken.None);
    }

    /// <summary>
    /// Deletes from disk only; for a tracked file the deletion then shows in the Changes tab.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task DeleteAsync()
    {
        var node = SelectedNode!;
        // The prompt names the repository and the relative path and is marked destructive;
        // declining ends here.
        if (!await _dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("FilesDelete"),
                Message = node.RelativePath,
                AffectedRepositories = [_repository!.DisplayName],
                ConfirmLabel = Localization.Get("Delete"),
                IsDestructive = true,
            }))
        {
            return;
        }

        try
        {
            // A directory is removed with all of its contents.
            if (node.IsDirectory)
                Directory.Delete(node.FullPath, recursive: true);
            else
                File.Delete(node.FullPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            await _dialogs.ShowMessageAsync(Localization.Get("FilesDelete"), exception.Message, isError: true);
            return;
        }

        // The toast comes only after a successful delete; the reload then drops the row.
        _toasts.Show(Localization.Format("FilesDeleted", node.RelativePath));
        await ReloadAsync(CancellationToken.None);
    }

    /// <summary>
    /// Opens the sparse checkout dialog, offering <paramref name="directory"/> as a new pattern,
    /// and applies what it returns.
    /// </summary>
    private async Task EditSparseCheckoutAsync(string? directory)
    {
        var repositoryPath = _repository!.RepositoryPath;
        SparseCheckoutState state;
        try
        {
            // The sparse state comes from the metadata cache; the query runs only when the cache
            // decides to refresh it.
            state = (await _metadata.GetOrRefreshAsync(
                repositoryPath,
                RepositoryMetadataField.SparseState,
                token => _queries.GetSparseCheckoutStateAsync(repositoryPath, token),
                CancellationToken.None)).Value;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failed state read becomes the notice and no dialog opens; cancellation still
            // reaches the caller.
            Notice = exception.Message;
            return;
        }

        var result = await _dialogs.ShowAsync<SparseCheckoutDialogResult>(
            new SparseCheckoutDialogViewModel(state, directory, Localization));
        // Null means the dialog was dismissed, so nothing changes.
        if (result is null)
        {
            return;
        }

        // The coordinator runs the steps as one operation against this repository path.
        await _coordinator.RunSingleAsync(
            Localization.Get("SparseCheckout"),
            async token =>
            {
                // Disable wins over any patterns the dialog also returned.
                if (result.Disable)
                {
                    return await _commands.SparseCheckoutDisableAsync(repositoryPath, token);
                }

                // Init runs only when sparse checkout is still off; if init fails, its result is
                // returned and the patterns are not set.
                if (!state.IsEnabled)
                {
                    var initialized = await _commands.SparseCheckoutInitAsync(repositoryPath, result.Cone, token);
                    if (!initialized.Succeeded)
                    {
                        return initialized;
                    }
                }

                return await _commands.SparseCheckoutSetAsync(repositoryPath, result.Patterns, result.Cone, token);
            },
            [repositoryPath]);
        // The cached state is invalidated whatever the outcome, so the next dialog reads it fresh.
        _metadata.Invalidate(repositoryPath, RepositoryMetadataField.SparseState);
        await ReloadAsync(CancellationToken.None);
    }

    private async Task SearchAsync(CancellationToken cancellationToken)
    {
        if (_repository is not { } repository)
        {
            return;
        }

        IsLoading = true;
        try
        {
            // The query returns at most MaxSearchResults paths that match the filter.
            var paths = await _queries.ListMatchingWorkingTreeFilesAsync(repository.RepositoryPath, FilterText, MaxSearchResults, cancellationToken);
            // Nodes are built off the UI thread at depth 0, so results show as a flat list.
            // Entries that vanished come back null and are dropped by OfType.
            var nodes = await Task.Run(() => paths
                .Select(path => CreateNode(repository.RepositoryPath, path, 0))
                .OfType<FileTreeNodeViewModel>()
                .OrderBy(n => n, CreateComparer())
                .ToList(), cancellationToken);
            // The old results are unsubscribed before the new ones replace them.
            ClearSearchResults();
            SearchResults.AddRange(nodes);
            Notice = nodes.Count == 0 ? Localization.Get("FilesNoMatch") : null;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Reads one directory's entries off the UI thread. The repository's .git folder is left out.
    /// </summary>
    private Task<List<FileTreeNodeViewModel>> ReadDirectoryAsync(string repositoryPath, string relativeDirectory, int depth, CancellationToken cancellationToken)
    {
        // The comparer is built on the calling thread before Task.Run, so the listing follows the
        // sort chosen at call time.
        var comparer = CreateComparer();
        return Task.Run(() =>
        {
            var directory = relativeDirectory.Length == 0 ? repositoryPath : Path.Combine(repositoryPath, relativeDirectory);
            var nodes = new List<FileTreeNodeViewModel>();
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                // Cancellation is checked for each entry, so a large directory stops promptly.
                cancellationToken.ThrowIfCancellationRequested();
                var name = Path.GetFileName(entry);
                // Only a .git entry at the root is skipped; one inside a subdirectory is listed.
                if (relativeDirectory.Length == 0 && name == ".git")
                {
                    continue;
                }

                // Relative paths always use '/', whatever the platform. For example, "src" and
                // "App.cs" give "src/App.cs".
                var relative = relativeDirectory.Length == 0 ? name : relativeDirectory + "/" + name;
                if (CreateNode(repositoryPath, relative, depth) is { } node)
                {
                    nodes.Add(node);
                }
            }

            nodes.Sort(comparer);
            return nodes;
        }, cancellationToken);
    }

    /// <summary>Null when the entry vanished while it was being read.</summary>
    private FileTreeNodeViewModel? CreateNode(string repositoryPath, string relativePath, int depth)
    {
        // '/' is turned into the platform separator here. For example, "src/App.cs" on Windows
        // becomes repository\src\App.cs.
        var fullPath = Path.Combine(repositoryPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
        // A trailing '/' is dropped, so "docs/" gives the name "docs" and the relative path
        // "docs".
        var name = Path.GetFileName(relativePath.TrimEnd('/'));
        FileTreeNodeViewModel node;
        // Directories are checked first. A path that is neither a directory nor an existing file
        // yields null.
        if (Directory.Exists(fullPath))
        {
            // Directory nodes get LoadChildrenAsync to read their children and carry no size; file
            // nodes get a size but no loader.
            node = new FileTreeNodeViewModel(name, relativePath.TrimEnd('/'), fullPath, isDirectory: true, LoadChildrenAsync,
                lastWriteTime: Directory.GetLastWriteTime(fullPath));
        }
        else
        {
            var info = new FileInfo(fullPath);
            if (!info.Exists)
            {
                return null;
            }

            node = new FileTreeNodeViewModel(name, relativePath, fullPath, isDirectory: false,
                sizeBytes: info.Length, lastWriteTime: info.LastWriteTime);
        }

        node.Depth = depth;
        // Every node, from the tree or from a search, is subscribed; ClearTree and
        // ClearSearchResults undo this.
        node.TreeChanged += OnTreeChanged;
        return node;
    }

    private async Task LoadChildrenAsync(FileTreeNodeViewModel node)
    {
        // Nothing is read without a repository, when the node has no need to load, or when
        // TryBeginChildrenLoad refuses.
        if (_repository is not { } repository || !node.NeedsLoad || !node.TryBeginChildrenLoad())
        {
            return;
        }

        try
        {
            // Children sit one level deeper than their parent, which the grid uses for
            // indentation.
            var children = await ReadDirectoryAsync(repository.RepositoryPath, node.RelativePath, node.Depth + 1, CancellationToken.None);
            node.ReplaceChildren(children);
            // Reopens any child directory that was expanded before the reload.
            ReopenExpanded(children);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Notice = exception.Message;
        }
        finally
        {
            // Paired with the successful TryBeginChildrenLoad, so a failed read does not leave the
            // node marked as loading.
            node.EndChildrenLoad();
        }
    }

    private void ReopenExpanded(IEnumerable<FileTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes.Where(n => n.IsDirectory && _expandedPaths.Contains(n.RelativePath)))
        {
            node.IsExpanded = true;
        }
    }

    private void OnTreeChanged(object? sender, EventArgs e)
    {
        // Expansion is recorded by relative path, so it survives the node objects being replaced
        // on reload.
        if (sender is FileTreeNodeViewModel { IsDirectory: true } node)
        {
            if (node.IsExpanded)
                _expandedPaths.Add(node.RelativePath);
            else
                _expandedPaths.Remove(node.RelativePath);
        }

        // Every node change rebuilds all the rows.
        RebuildVisible();
    }

    /// <summary>Flattens the expanded tree into the grid's rows, keeping the selection.</summary>
    private void RebuildVisible()
    {
        // The tree is walked depth-first in order. For example, roots [src, README] with src
        // expanded to [App.cs] give the rows src, App.cs, README.
        var selected = SelectedNode;
        var rows = new List<FileTreeNodeViewModel>();
        void Walk(IEnumerable<FileTreeNodeViewModel> nodes)
        {
            foreach (var node in nodes)
            {
                rows.Add(node);
                if (node.IsDirectory && node.IsExpanded)
                {
                    Walk(node.Children);
                }
            }
        }

        Walk(_roots);
        VisibleNodes.Clear();
        VisibleNodes.AddRange(rows);
        // Clearing the collection can reset the grid's bound selection; assigning the node back
        // restores it only when its row still exists.
        if (selected is not null && rows.Contains(selected))
        {
            SelectedNode = selected;
        }
    }

    private void ClearTree()
    {
        // Each node is detached recursively, so no old node keeps calling OnTreeChanged.
        foreach (var node in _roots)
        {
            Detach(node);
        }

        _roots.Clear();
        VisibleNodes.Clear();
    }

    private void ClearSearchResults()
    {
        foreach (var node in SearchResults)
        {
            node.TreeChanged -= OnTreeChanged;
        }

        SearchResults.Clear();
    }

    private void Detach(FileTreeNodeViewModel node)
    {
        node.TreeChanged -= OnTreeChanged;
        // Placeholder children are skipped, since they are never created or subscribed here.
        foreach (var child in node.Children.Where(c => !c.IsPlaceholder))
        {
            Detach(child);
        }
    }

    /// <summary>
    /// Directories come before files in either direction; ties fall back to the name.
    /// </summary>
    private IComparer<FileTreeNodeViewModel> CreateComparer()
    {
        // Column and direction are copied now, so a later ToggleSort does not change a comparer
        // that is already in use.
        var column = _sortColumn;
        var sign = _sortDescending ? -1 : 1;
        return Comparer<FileTreeNodeViewModel>.Create((a, b) =>
        {
            // Directories sort before files in both directions, because this return skips the
            // sign.
            if (a.IsDirectory != b.IsDirectory)
            {
                return a.IsDirectory ? -1 : 1;
            }

            // The Name column yields 0 here, so it falls through to the name comparison.
            var result = column switch
            {
                FilesSortColumn.Size => Nullable.Compare(a.SizeBytes, b.SizeBytes),
                FilesSortColumn.Modified => Nullable.Compare(a.LastWriteTime, b.LastWriteTime),
                _ => 0,
            };
            if (result == 0)
            {
                // Names compare ordinally and ignore case, so "a.txt" and "A.TXT" tie.
                result = StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
            }

            // The sign also reverses the name fallback when the order is descending.
            return sign * result;
        });
    }

    private static bool IsValidNewName(string directory, string currentName, string? value)
    {
        // The name is trimmed before checking. It must not be empty, must contain no invalid
        // file-name characters, must not be "." or "..", and must not name an existing entry
        // unless it is the current name. For example, " a.txt " while renaming a.txt passes, and
        // RenameAsync then skips the move.
        var name = value?.Trim() ?? string.Empty;
        return name.Length > 0
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && name is not "." and not ".."
            && (name == currentName || !Path.Exists(Path.Combine(directory, name)));
    }
}
