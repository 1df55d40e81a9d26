/*
 * View model for the refs panel. It holds the observable lists of branches, tags, remotes,
 * stashes, submodules, worktrees and LFS data for the primary repository of the current scope,
 * loads them, and provides the remote, stash and tag commands. SetScope switches repository,
 * cancels any load in progress, increments _loadGeneration and marks the data stale.
 * EnsureLoadedAsync then reloads only if the current scope isn't loaded yet. ReloadLocalAsync runs
 * six queries in parallel on the scheduler and replaces the lists only if its generation is still
 * current. It then publishes branches, remotes and stashes to the metadata cache and starts the
 * LFS load without awaiting it. Background fetch events for the same repository update the remote
 * status text and mark the data stale.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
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

public sealed partial class RefsViewModel : ObservableObject
{
    private readonly IGitQueryService queries;
    private readonly IGitCommandService commands;
    private readonly IRepositoryOperationScheduler scheduler;
    private readonly IGitHistoryService history;
    private readonly RepositoryOperationsService operations;
    private readonly OperationCoordinator coordinator;
    private readonly IRepositoryStateService state;
    private readonly IDialogService dialogs;
    private readonly IGitLfsService lfs;
    private readonly IShellService shell;
    private readonly IRepositoryMetadataSnapshotCache metadata;
    private readonly RebaseWorkbenchHost rebaseWorkbench;
    private readonly RebaseFlowService rebaseFlow;
    private readonly ISettingsStore _settings;
    private readonly WindowLayoutState _layout;
    /// <summary>
    /// Set the first time a layout-backed property is read, so the layout's PropertyChanged is
    /// subscribed at most once per instance.
    /// </summary>
    private bool _layoutForwardingHooked;
    /// <summary>
    /// The full scope given to SetScope. Repository is its primary repository, and
    /// UpdateSubmodulesAsync walks all of its targets.
    /// </summary>
    private RepositoryScope _scope;
    /// <summary>
    /// Set only after a version lookup finishes for a generation and path that are still current.
    /// After that the lookup is not repeated, and later loads reuse _cachedLfsVersion.
    /// </summary>
    private bool _lfsVersionChecked;
    /// <summary>
    /// A null or empty version means LFS is treated as not installed. ClearLfsState reads this
    /// field to decide LfsInstalled and the version text.
    /// </summary>
    private string? _cachedLfsVersion;

    /// <summary>
    /// Starts with the empty scope, empty collections and _isStale set to true, so the first
    /// EnsureLoadedAsync always triggers a load.
    /// </summary>
    public RefsViewModel(
        IGitQueryService queries,
        IGitCommandService commands,
        IRepositoryOperationScheduler scheduler,
        IGitHistoryService history,
        RepositoryOperationsService operations,
        OperationCoordinator coordinator,
        IRepositoryStateService state,
        IDialogService dialogs,
        ILocalizationService localization,
        ISettingsStore settings,
        IGitLfsService lfs,
        IShellService shell,
        IRepositoryMetadataSnapshotCache metadata,
        WindowLayoutState layout,
        RebaseWorkbenchHost rebaseWorkbench,
        RebaseFlowService rebaseFlow)
    {
        this.queries = queries;
        this.commands = commands;
        this.scheduler = scheduler;
        this.history = history;
        this.operations = operations;
        this.coordinator = coordinator;
        this.state = state;
        this.dialogs = dialogs;
        this.lfs = lfs;
        this.shell = shell;
        this.metadata = metadata;
        this.rebaseWorkbench = rebaseWorkbench;
        this.rebaseFlow = rebaseFlow;
        _settings = settings;
        _layout = layout;
        _scope = RepositoryScope.Empty;
        Localization = localization;
        LocalBranches = new RangeObservableCollection<BranchInfo>();
        RemoteBranches = new RangeObservableCollection<BranchInfo>();
        Tags = new RangeObservableCollection<TagInfo>();
        Remotes = new RangeObservableCollection<RemoteInfo>();
        Stashes = new RangeObservableCollection<StashInfo>();
        Submodules = new RangeObservableCollection<SubmoduleInfo>();
        Worktrees = new RangeObservableCollection<WorktreeInfo>();
        LfsFiles = new RangeObservableCollection<LfsFileInfo>();
        LfsPatterns = new RangeObservableCollection<LfsTrackPattern>();
        _lfsVersionText = string.Empty;
        _lfsStatusText = string.Empty;
        _isStale = true;
    }

    public ILocalizationService Localization { get; }
    /// <summary>
    /// Forwarded from the shared window layout. Reading it hooks change forwarding on the first
    /// access.
    /// </summary>
    public bool IsContentMaximized
    {
        get
        {
            EnsureLayoutForwarding();
            return _layout.IsContentMaximized;
        }
    }
    /// <summary>
    /// Returns the layout's own command, after hooking forwarding, so toggling here updates
    /// IsContentMaximized on this view model.
    /// </summary>
    public ICommand ToggleContentMaximizedCommand
    {
        get
        {
            EnsureLayoutForwarding();
            return _layout.ToggleContentMaximizedCommand;
        }
    }

    private void EnsureLayoutForwarding()
    {
        if (_layoutForwardingHooked)
        {
            return;
        }

        _layoutForwardingHooked = true;
        _layout.PropertyChanged += (_, e) =>
        {
            // A null property name means that all properties changed, so it is forwarded as well.
            if (e.PropertyName is nameof(WindowLayoutState.IsContentMaximized) or null)
            {
                OnPropertyChanged(nameof(IsContentMaximized));
            }
        };
    }
    public RangeObservableCollection<BranchInfo> LocalBranches { get; }
    public RangeObservableCollection<BranchInfo> RemoteBranches { get; }
    public RangeObservableCollection<TagInfo> Tags { get; }
    public RangeObservableCollection<RemoteInfo> Remotes { get; }
    public RangeObservableCollection<StashInfo> Stashes { get; }
    public RangeObservableCollection<SubmoduleInfo> Submodules { get; }
    public RangeObservableCollection<WorktreeInfo> Worktrees { get; }
    public RangeObservableCollection<LfsFileInfo> LfsFiles { get; }
    public RangeObservableCollection<LfsTrackPattern> LfsPatterns { get; }

    /// <summary>
    /// Changed only by SetScope; every command reads it again rather than caching it across scope
    /// changes.
    /// </summary>
    public RepositoryStatusViewModel? Repository { get; private set; }

    public bool HasRepository => Repository is not null;

    public string? RepositoryName => Repository?.DisplayName;
    /// <summary>
    /// The empty-state flags stay false while a load is running, so the placeholders are not shown
    /// during a load. OnIsLoadingChanged and NotifyEmptyStates raise their change notifications.
    /// </summary>
    public bool ShowLocalBranchesEmpty => !IsLoading && LocalBranches.Count == 0;
    public bool ShowRemoteBranchesEmpty => !IsLoading && RemoteBranches.Count == 0;
    public bool ShowTagsEmpty => !IsLoading && Tags.Count == 0;
    public bool ShowRemotesEmpty => !IsLoading && Remotes.Count == 0;
    public bool ShowStashesEmpty => !IsLoading && Stashes.Count == 0;
    public bool ShowSubmodulesEmpty => !IsLoading && Submodules.Count == 0;
    public bool ShowWorktreesEmpty => !IsLoading && Worktrees.Count == 0;
    /// <summary>
    /// The LFS placeholder appears only when LFS is enabled, its load has finished and both the
    /// pattern list and the file list are empty.
    /// </summary>
    public bool ShowLfsEmpty => !IsLfsLoading && LfsEnabled && LfsFiles.Count == 0 && LfsPatterns.Count == 0;

    [ObservableProperty]
    private BranchInfo? _selectedLocalBranch;

    [ObservableProperty]
    private BranchInfo? _selectedRemoteBranch;

    [ObservableProperty]
    private TagInfo? _selectedTag;

    [ObservableProperty]
    private RemoteInfo? _selectedRemote;

    [ObservableProperty]
    private StashInfo? _selectedStash;

    [ObservableProperty]
    private WorktreeInfo? _selectedWorktree;

    [ObservableProperty]
    private SubmoduleInfo? _selectedSubmodule;

    [ObservableProperty]
    private LfsFileInfo? _selectedLfsFile;

    [ObservableProperty]
    private LfsTrackPattern? _selectedLfsPattern;

    [ObservableProperty]
    private string _lfsVersionText;

    [ObservableProperty]
    private bool _lfsInstalled;

    [ObservableProperty]
    private bool _lfsEnabled;

    [ObservableProperty]
    private string _lfsStatusText;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// These computed flags depend on IsLoading but have no notifications of their own, so each one
    /// is raised here.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowLocalBranchesEmpty));
        OnPropertyChanged(nameof(ShowRemoteBranchesEmpty));
        OnPropertyChanged(nameof(ShowTagsEmpty));
        OnPropertyChanged(nameof(ShowRemotesEmpty));
        OnPropertyChanged(nameof(ShowStashesEmpty));
        OnPropertyChanged(nameof(ShowSubmodulesEmpty));
        OnPropertyChanged(nameof(ShowWorktreesEmpty));
        OnPropertyChanged(nameof(ShowLfsEmpty));
    }

    [ObservableProperty]
    private bool _isRemoteRefreshing;

    [ObservableProperty]
    private bool _isLfsLoading;

    [ObservableProperty]
    private string? _notice;

    [ObservableProperty]
    private string? _remoteStatusText;

    /// <summary>
    /// Together with _loadedRepositoryPath, this decides HasLoadedCurrentScope.
    /// </summary>
    private bool _isStale;
    private string? _loadedRepositoryPath;
    /// <summary>
    /// Incremented by SetScope and by every ReloadLocalAsync. Async work captures its value and
    /// applies results, or clears loading flags, only while it still matches.
    /// </summary>
    private long _loadGeneration;
    /// <summary>
    /// Belongs to the current reload. Replaced and cancelled when a new reload starts or SetScope
    /// runs.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Holds the fetch in progress so that repeated RefreshRemote calls share it.
    /// </summary>
    private Task? _remoteRefreshTask;
    private IBackgroundFetchService? _backgroundFetch;

    /// <summary>
    /// Raised with a file-system path, from a submodule or a worktree, that the host should add as
    /// a repository.
    /// </summary>
    public event EventHandler<string>? AddRepositoryPathRequested;

    /// <summary>
    /// Unsubscribes from the previous service before subscribing to the new one, so attaching again
    /// never doubles the handler.
    /// </summary>
    public void AttachBackgroundFetch(IBackgroundFetchService backgroundFetch)
    {
        if (_backgroundFetch is not null)
        {
            _backgroundFetch.ItemChanged -= OnBackgroundFetchItemChanged;
        }

        _backgroundFetch = backgroundFetch;
        _backgroundFetch.ItemChanged += OnBackgroundFetchItemChanged;
    }

    public void SetScope(RepositoryScope scope)
    {
        var previousPath = Repository?.RepositoryPath;
        // Cancels and disposes any load in progress and increments the generation, so results and
        // finally blocks from older loads are ignored.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        _loadGeneration++;
        // Resets the loading flags here because the finally blocks of older loads skip the reset
        // once their generation is out of date.
        IsLoading = false;
        IsLfsLoading = false;
        _scope = scope;
        Repository = scope.PrimaryRepository;
        OnPropertyChanged(nameof(HasRepository));
        OnPropertyChanged(nameof(RepositoryName));
        _isStale = true;
        _loadedRepositoryPath = null;
        // Lists are cleared only when the repository path changes according to PathComparer.
        // Rescoping to the same repository keeps its lists visible until a reload replaces them.
        // Two null paths count as equal.
        if (!PathUtilities.PathComparer.Equals(previousPath, Repository?.RepositoryPath))
        {
            ClearReferenceCollections();
            ClearLfsState();
        }

        UpdateRemoteStatusText();
        NotifyEmptyStates();
    }

    /// <summary>
    /// True only after a successful load, or an empty-scope reload, for the current Repository
    /// path. A scope without a repository counts as loaded once ReloadLocalAsync has run, because
    /// both paths are then null.
    /// </summary>
    internal bool HasLoadedCurrentScope => !_isStale
        && string.Equals(
            _loadedRepositoryPath,
            Repository?.RepositoryPath,
            PathUtilities.PathComparison);

    /// <summary>
    /// Does not reload; the next EnsureLoadedAsync will.
    /// </summary>
    public void MarkStale() => _isStale = true;

    private void OnBackgroundFetchItemChanged(object? sender, BackgroundFetchItemChanged e)
    {
        // Ignores events for other repositories; the comparison uses the platform's path comparer.
        if (Repository is null
            || !PathUtilities.PathComparer.Equals(e.RepositoryPath, Repository.RepositoryPath))
        {
            return;
        }

        // The status update and the stale flag are applied through UiThread.Post. A successful
        // fetch only marks the data stale, and the lists refresh on the next EnsureLoadedAsync.
        UiThread.Post(() =>
        {
            UpdateRemoteStatusText(e);
            if (e.State == BackgroundFetchItemState.Succeeded)
            {
                _isStale = true;
            }
        });
    }

    private void UpdateRemoteStatusText(
        BackgroundFetchItemChanged? latest = null)
    {
        // With no event passed in, the last background fetch result for this repository is used,
        // if there is one.
        latest ??= Repository is null
            ? null
            : _backgroundFetch?.TryGetLastResult(Repository.RepositoryPath);
        if (latest is null)
        {
            // Without any fetch result, the text shows the snapshot's last successful fetch time,
            // in local time with the "g" short date and time format. If there is no such time, it
            // shows the stale text.
            var snapshot = Repository?.Snapshot;
            RemoteStatusText = snapshot?.LastSuccessfulFetchUtc is { } time
                ? Localization.Format("RefsLastFetch", time.ToLocalTime().ToString("g"))
                : Localization.Get("RefsRemoteTrackingStale");
            return;
        }

        // A success with no CompletedAt shows the current time. A state not listed here keeps the
        // existing text.
        RemoteStatusText = latest.State switch
        {
            BackgroundFetchItemState.Pending or BackgroundFetchItemState.Running =>
                Localization.Get("RefsRemoteRefreshing"),
            BackgroundFetchItemState.Succeeded => Localization.Format(
                "RefsLastFetch",
                (latest.CompletedAt ?? DateTimeOffset.Now)
                .ToLocalTime()
                .ToString("g")),
            BackgroundFetchItemState.Canceled =>
                latest.Message ?? Localization.Get("RefsRemoteTrackingStale"),
            BackgroundFetchItemState.Failed => Localization.Format(
                "RefsRemoteFetchFailed",
                latest.Message ?? Localization.Get("Error")),
            BackgroundFetchItemState.Skipped =>
                Localization.Get("RefsRemoteTrackingStale"),
            _ => RemoteStatusText
        };
    }

    private void NotifyEmptyStates()
    {
        OnPropertyChanged(nameof(ShowLocalBranchesEmpty));
        OnPropertyChanged(nameof(ShowRemoteBranchesEmpty));
        OnPropertyChanged(nameof(ShowTagsEmpty));
        OnPropertyChanged(nameof(ShowRemotesEmpty));
        OnPropertyChanged(nameof(ShowStashesEmpty));
        OnPropertyChanged(nameof(ShowSubmodulesEmpty));
        OnPropertyChanged(nameof(ShowWorktreesEmpty));
        OnPropertyChanged(nameof(ShowLfsEmpty));
    }

    /// <summary>
    /// Clears only the reference lists and raises the empty-state flags. LFS data and selections
    /// are left alone.
    /// </summary>
    private void ClearReferenceCollections()
    {
        LocalBranches.Clear();
        RemoteBranches.Clear();
        Tags.Clear();
        Remotes.Clear();
        Stashes.Clear();
        Submodules.Clear();
        Worktrees.Clear();
        NotifyEmptyStates();
    }

    /// <summary>
    /// Keeps the cached LFS version, so LfsInstalled and the version text survive a clear. The
    /// status is reset to "not installed", and LoadLfsAsync overwrites it when it knows more.
    /// </summary>
    private void ClearLfsState()
    {
        LfsFiles.Clear();
        LfsPatterns.Clear();
        SelectedLfsFile = null;
        SelectedLfsPattern = null;
        LfsVersionText = _cachedLfsVersion is { Length: > 0 } ? Localization.Format("LfsVersion", _cachedLfsVersion) : string.Empty;
        LfsInstalled = _cachedLfsVersion is { Length: > 0 };
        LfsEnabled = false;
        LfsStatusText = Localization.Get("LfsNotInstalled");
    }

    /// <summary>
    /// When both a remote and a local branch are selected, the remote branch wins.
    /// </summary>
    private string? SelectedBranchName() =>
        SelectedRemoteBranch?.Name ?? SelectedLocalBranch?.Name;

    /// <summary>
    /// Uses NameWithoutRemote when it is present. Otherwise it strips "remote/" with an ordinal
    /// prefix match: "origin/feature/x" with RemoteName "origin" gives "feature/x". A name without
    /// that prefix is returned unchanged.
    /// </summary>
    private static string ShortRemoteBranchName(BranchInfo branch)
    {
        if (!string.IsNullOrEmpty(branch.NameWithoutRemote))
        {
            return branch.NameWithoutRemote!;
        }

        var remote = branch.RemoteName;
        return !string.IsNullOrEmpty(remote) && branch.Name.StartsWith(remote + "/", StringComparison.Ordinal)
            ? branch.Name[(remote.Length + 1)..]
            : branch.Name;
    }

    /// <summary>
    /// Returns false with no repository. It also returns false when the rebase workbench gives a
    /// block reason for this path and its interrupt state; that reason is first shown under the
    /// Rebase title.
    /// </summary>
    private async Task<bool> EnsureLocalWritesAllowedAsync()
    {
        if (Repository is null)
        {
            return false;
        }

        var blocked = rebaseWorkbench.GetLocalWriteBlockReason(
            Repository.RepositoryPath,
            Repository.Interrupt);
        if (blocked is null)
        {
            return true;
        }

        await dialogs.ShowMessageAsync(Localization.Get("Rebase"), blocked);
        return false;
    }

    /// <summary>
    /// Started without awaiting from ReloadLocalAsync, with that reload's generation and token. A
    /// later reload or SetScope cancels it through the token.
    /// </summary>
    private async Task LoadLfsRegionAsync(
        string repositoryPath,
        long generation,
        CancellationToken cancellationToken)
    {
        // If the scope has moved on before this starts, nothing runs and the loading flag is left
        // untouched.
        if (generation != _loadGeneration
            || !PathUtilities.PathComparer.Equals(repositoryPath, Repository?.RepositoryPath))
        {
            return;
        }

        try
        {
            IsLfsLoading = true;
            await scheduler.RunAsync(
                repositoryPath,
                GitWorkKind.LocalRead,
                token => LoadLfsAsync(repositoryPath, generation, token),
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Errors show a generic text rather than the exception message, and only while this
            // generation is still current.
            if (generation == _loadGeneration)
            {
                LfsStatusText = Localization.Get("Error");
            }
        }
        finally
        {
            if (generation == _loadGeneration)
            {
                IsLfsLoading = false;
                OnPropertyChanged(nameof(ShowLfsEmpty));
            }
        }
    }

    /// <summary>
    /// Fills the LFS state in steps: version (looked up once per instance), then whether LFS is
    /// enabled for the repository, then patterns and files. After each await the generation and
    /// path are checked again, and the lists are replaced only at the very end. An empty version
    /// leads to "not installed". A version with LFS off gives installed but disabled, with empty
    /// lists.
    /// </summary>
    private async Task LoadLfsAsync(string repositoryPath, long generation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_lfsVersionChecked)
        {
            var version = await lfs.GetVersionAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (generation != _loadGeneration
                || !PathUtilities.PathComparer.Equals(repositoryPath, Repository?.RepositoryPath))
            {
                return;
            }

            _cachedLfsVersion = version;
            _lfsVersionChecked = true;
        }

        if (_cachedLfsVersion is not { Length: > 0 })
        {
            if (generation == _loadGeneration
                && PathUtilities.PathComparer.Equals(repositoryPath, Repository?.RepositoryPath))
            {
                ClearLfsState();
                LfsStatusText = Localization.Get("LfsNotInstalled");
            }
            return;
        }

        var enabled = await lfs.IsEnabledAsync(repositoryPath, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (generation != _loadGeneration
            || !PathUtilities.PathComparer.Equals(repositoryPath, Repository?.RepositoryPath))
        {
            return;
        }

        if (!enabled)
        {
            ClearLfsState();
            LfsInstalled = true;
            LfsVersionText = Localization.Format("LfsVersion", _cachedLfsVersion);
            LfsStatusText = Localization.Get("LfsDisabled");
            return;
        }

        var patterns = await lfs.ListTrackPatternsAsync(repositoryPath, cancellationToken);
        var files = await lfs.ListFilesAsync(repositoryPath, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (generation != _loadGeneration
            || !PathUtilities.PathComparer.Equals(repositoryPath, Repository?.RepositoryPath))
        {
            return;
        }

        ClearLfsState();
        LfsInstalled = true;
        LfsEnabled = true;
        LfsVersionText = Localization.Format("LfsVersion", _cachedLfsVersion);
        LfsPatterns.AddRange(patterns);
        LfsFiles.AddRange(files);
        LfsStatusText = string.Empty;
    }

    private Task LoadLfsAsync(string repositoryPath, CancellationToken cancellationToken)
        => LoadLfsAsync(repositoryPath, _loadGeneration, cancellationToken);

    /// <summary>
    /// Returns at once if the current scope is already loaded; otherwise it runs a full reload.
    /// </summary>
    public Task EnsureLoadedAsync(CancellationToken cancellationToken = default)
    {
        if (HasLoadedCurrentScope)
        {
            return Task.CompletedTask;
        }

        return ReloadLocalAsync(cancellationToken);
    }

    [RelayCommand]
    private Task Reload() => ReloadLocalAsync();

    /// <summary>
    /// Each call supersedes the previous one. The old token source is cancelled, and the new one is
    /// linked to the caller's token so that either can cancel. Interlocked.Increment gives this
    /// call its own generation.
    /// </summary>
    public async Task ReloadLocalAsync(CancellationToken cancellationToken = default)
    {
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _loadCancellation = cancellation;
        var generation = Interlocked.Increment(ref _loadGeneration);

        // With no repository, all lists and LFS state are cleared and a notice is shown. The view
        // counts as loaded with a null path, so EnsureLoadedAsync does not retry until the scope
        // changes.
        if (Repository is null)
        {
            ClearReferenceCollections();
            ClearLfsState();
            Notice = Localization.Get("RefsNoRepository");
            _isStale = false;
            _loadedRepositoryPath = null;
            IsLoading = false;
            IsLfsLoading = false;
            _loadCancellation = null;
            cancellation.Dispose();
            return;
        }

        var path = Repository.RepositoryPath;
        // Marked stale for the whole load, so a failed or cancelled load leaves
        // HasLoadedCurrentScope false and the next EnsureLoadedAsync retries.
        _isStale = true;
        try
        {
            IsLoading = true;
            Notice = null;

            var result = await scheduler.RunAsync(path, GitWorkKind.LocalRead, async token =>
            {
                var branchesTask = queries.GetBranchesAsync(path, token);
                var tagsTask = queries.GetTagsAsync(path, token);
                var remotesTask = queries.GetRemotesAsync(path, token);
                var stashesTask = queries.GetStashesAsync(path, token);
                var submodulesTask = queries.GetSubmodulesAsync(path, token);
                var worktreesTask = queries.GetWorktreesAsync(path, token);
                // The six queries run concurrently. If any fails, awaiting WhenAll throws its
                // first exception, and the catch below turns it into a Notice.
                await Task.WhenAll(branchesTask, tagsTask, remotesTask, stashesTask, submodulesTask, worktreesTask);

                // All tasks have already finished, so these awaits only unwrap their results.
                var branches = await branchesTask;
                var tags = await tagsTask;
                var remotes = await remotesTask;
                var stashes = await stashesTask;
                var submodules = await submodulesTask;
                var worktrees = await worktreesTask;
                return (branches, tags, remotes, stashes, submodules, worktrees);
            }, cancellation.Token);

            // A newer reload or SetScope has run since this one started, so its results are
            // dropped without touching the lists. The finally block also skips IsLoading.
            if (generation != _loadGeneration)
            {
                return;
            }

            ClearReferenceCollections();

            // The single branch query feeds both lists, split on IsRemote.
            LocalBranches.AddRange(result.branches.Where(b => !b.IsRemote));
            RemoteBranches.AddRange(result.branches.Where(b => b.IsRemote));
            Tags.AddRange(result.tags);
            Remotes.AddRange(result.remotes);
            Stashes.AddRange(result.stashes);
            Submodules.AddRange(result.submodules);
            Worktrees.AddRange(result.worktrees);
            _isStale = false;
            _loadedRepositoryPath = path;
            UpdateRemoteStatusText();
            // Shares the loaded branches, remotes and stashes through the metadata cache under
            // this repository path.
            metadata.Publish(
                path,
                RepositoryMetadataField.Branches,
                result.branches);
            metadata.Publish(
                path,
                RepositoryMetadataField.Remotes,
                result.remotes);
            metadata.Publish(
                path,
                RepositoryMetadataField.Stashes,
                result.stashes);
            // LFS loads after the reference lists are shown and is not awaited, so the reload
            // completes before LFS data arrives.
            _ = LoadLfsRegionAsync(path, generation, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors are shown only for the current generation. Cancellations are silent because
            // they come from a newer load or the caller.
            if (generation == _loadGeneration)
            {
                Notice = ex.Message;
            }
        }
        finally
        {
            if (generation == _loadGeneration)
            {
                IsLoading = false;
            }
        }
    }

    [RelayCommand]
    private Task RefreshRemote()
    {
        // While a fetch is still running, the same task is returned, so repeated invocations share
        // one fetch.
        if (_remoteRefreshTask is { IsCompleted: false })
        {
            return _remoteRefreshTask;
        }

        _remoteRefreshTask = RefreshRemoteCoreAsync();
        return _remoteRefreshTask;
    }

    private async Task RefreshRemoteCoreAsync()
    {
        if (Repository is null)
        {
            return;
        }

        IsRemoteRefreshing = true;
        RemoteStatusText = Localization.Get("RefsRemoteRefreshing");
        var fetchFailed = false;
        try
        {
            // The configured timeout is clamped to between 10 and 1800 seconds: 5 becomes 10, 3600
            // becomes 1800, and 120 stays 120.
            var timeoutSeconds = Math.Clamp(
                _settings.Current.Concurrency.BackgroundFetchTimeoutSeconds,
                10,
                1800);
            // Fetches all remotes with prune and tags, without progress reporting and without a
            // cancellation token.
            await operations.FetchAsync(
                [Repository.ToTarget()],
                new FetchRequest
                {
                    AllRemotes = true,
                    Prune = true,
                    Tags = true,
                    Timeout = TimeSpan.FromSeconds(timeoutSeconds)
                },
                progress: null,
                CancellationToken.None);
            // ReloadLocalAsync catches its own errors, so a failure reaching the catch here comes
            // from the fetch.
            await ReloadLocalAsync();
        }
        catch (Exception ex)
        {
            fetchFailed = true;
            RemoteStatusText = Localization.Format("RefsRemoteFetchFailed", ex.Message);
        }
        finally
        {
            IsRemoteRefreshing = false;
            // After success the status text is worked out again from the background fetch result
            // or the snapshot. After a failure the failure text set in the catch stays visible.
            if (!fetchFailed)
            {
                UpdateRemoteStatusText();
            }
            // Cleared when the fetch ends, so the next RefreshRemote starts a new fetch.
            _remoteRefreshTask = null;
        }
    }

    [RelayCommand]
    private async Task AddRemoteAsync()
    {
        if (Repository is null)
        {
            return;
        }

        // The name is asked for first, starting from "origin", and the URL second. Cancelling
        // either prompt aborts without running git.
        var name = await dialogs.PromptAsync(new PromptRequest
        {
            Title = Localization.Get("AddRemote"),
            Label = Localization.Get("ColName"),
            InitialValue = "origin",
            Validate = value => GitValidation.ValidateRemoteName(value).Error
        });
        if (name is null)
        {
            return;
        }

        var url = await dialogs.PromptAsync(new PromptRequest
        {
            Title = Localization.Get("AddRemote"),
            Label = Localization.Get("ColUrl"),
            Validate = value => string.IsNullOrWhiteSpace(value)
                ? Localization.Get("ColUrl")
                : null
        });
        if (url is null)
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("AddRemote"),
            token => commands.AddRemoteAsync(Repository.RepositoryPath, name, url, token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task RemoveRemoteAsync()
    {
        if (Repository is null || SelectedRemote is null)
        {
            return;
        }

        var remote = SelectedRemote;
        // Confirmation appears only when ConfirmDestructiveOperations is on. The message shows the
        // name and the fetch URL.
        if (_settings.Current.Ui.ConfirmDestructiveOperations
            && !await dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("RemoveRemote"),
                Message = remote.Name + " - " + remote.FetchUrl,
                AffectedRepositories = [Repository.DisplayName],
                ConfirmLabel = Localization.Get("Remove"),
                IsDestructive = true
            }))
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("RemoveRemote"),
            token => commands.RemoveRemoteAsync(Repository.RepositoryPath, remote.Name, token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task RenameRemoteAsync()
    {
        if (Repository is null || SelectedRemote is null)
        {
            return;
        }

        var remote = SelectedRemote;
        var name = await dialogs.PromptAsync(new PromptRequest
        {
            Title = Localization.Get("RenameRemote"),
            Label = Localization.Get("ColName"),
            InitialValue = remote.Name,
            Validate = value => GitValidation.ValidateRemoteName(value).Error
        });
        // A cancelled prompt or an unchanged name skips the rename.
        if (name is null || name == remote.Name)
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("RenameRemote"),
            token => commands.RenameRemoteAsync(Repository.RepositoryPath, remote.Name, name, token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task EditRemoteUrlAsync()
    {
        if (Repository is null || SelectedRemote is null)
        {
            return;
        }

        var remote = SelectedRemote;
        var url = await dialogs.PromptAsync(new PromptRequest
        {
            Title = Localization.Get("EditRemoteUrl"),
            Label = Localization.Get("ColUrl"),
            InitialValue = remote.FetchUrl,
            Validate = value => string.IsNullOrWhiteSpace(value)
                ? Localization.Get("ColUrl")
                : null
        });
        // A cancelled prompt or an unchanged URL skips the command.
        if (url is null || url == remote.FetchUrl)
        {
            return;
        }

        // pushUrl is false, so this sets the fetch URL of the remote.
        await coordinator.RunSingleAsync(
            Localization.Get("EditRemoteUrl"),
            token => commands.SetRemoteUrlAsync(Repository.RepositoryPath, remote.Name, url, pushUrl: false, token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private Task ApplyStashAsync() => ApplyStashCoreAsync(pop: false);

    [RelayCommand]
    private Task PopStashAsync() => ApplyStashCoreAsync(pop: true);

    /// <summary>
    /// Shared by apply and pop; pop is passed through to the stash command, and restoreIndex is
    /// always false. The stash index is read before the coordinator runs. Local writes are refused
    /// while the rebase workbench blocks them.
    /// </summary>
    private async Task ApplyStashCoreAsync(bool pop)
    {
        if (Repository is null || SelectedStash is null)
        {
            return;
        }

        if (!await EnsureLocalWritesAllowedAsync())
        {
            return;
        }

        var index = SelectedStash.Index;
        await coordinator.RunSingleAsync(
            Localization.Get(pop ? "PopStash" : "ApplyStash"),
            token => commands.StashApplyAsync(Repository.RepositoryPath, index, pop, restoreIndex: false, token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task DropStashAsync()
    {
        if (Repository is null || SelectedStash is null)
        {
            return;
        }

        var stash = SelectedStash;
        // Confirmation appears only when ConfirmDestructiveOperations is on, and it shows the
        // stash message.
        if (_settings.Current.Ui.ConfirmDestructiveOperations
            && !await dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("DropStash"),
                Message = stash.Message,
                Warning = Localization.Get("CleanWarning"),
                AffectedRepositories = [Repository.DisplayName],
                ConfirmLabel = Localization.Get("DropStash"),
                IsDestructive = true
            }))
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("DropStash"),
            token => commands.StashDropAsync(Repository.RepositoryPath, stash.Index, token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task CreateTagAsync()
    {
        if (Repository is null)
        {
            return;
        }

        var name = await dialogs.PromptAsync(new PromptRequest
        {
            Title = Localization.Get("CreateTag"),
            Label = Localization.Get("Tags"),
            Validate = value => GitValidation.ValidateTagName(value).Error
        });
        if (name is null)
        {
            return;
        }

        // A message makes the tag annotated; an empty one keeps it lightweight.
        var message = await dialogs.PromptAsync(new PromptRequest
        {
            Title = Localization.Get("CreateTag"),
            Label = Localization.Get("TagMessage")
        });
        // A null answer means cancel and aborts. An empty answer is still accepted and continues.
        if (message is null)
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("CreateTag"),
            token => commands.CreateTagAsync(
                Repository.RepositoryPath,
                new TagRequest { Name = name, Message = message.Length == 0 ? null : message, Annotated = message.Length > 0 },
                token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task DeleteTagAsync()
    {
        if (Repository is null || SelectedTag is null)
        {
            return;
        }

        var tag = SelectedTag;
        // Confirmation appears only when ConfirmDestructiveOperations is on.
        if (_settings.Current.Ui.ConfirmDestructiveOperations
            && !await dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("DeleteTag"),
                Message = tag.Name,
                AffectedRepositories = [Repository.DisplayName],
                ConfirmLabel = Localization.Get("Delete"),
                IsDestructive = true
            }))
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("DeleteTag"),
            token => commands.DeleteTagAsync(Repository.RepositoryPath, tag.Name, token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task PushTagAsync()
    {
        if (Repository is null || SelectedTag is null)
        {
            return;
        }

        // The tag is pushed to the first remote in the loaded Remotes list. With no remotes a
        // message is shown instead. No reload follows, because local refs do not change.
        var remote = Remotes.FirstOrDefault()?.Name;
        if (remote is null)
        {
            await dialogs.ShowMessageAsync(Localization.Get("PushTag"), Localization.Get("PushNothingToDo"));
            return;
        }

        var tag = SelectedTag;
        await coordinator.RunSingleAsync(
            Localization.Get("PushTag"),
            token => commands.PushTagAsync(Repository.RepositoryPath, remote, tag.Name, delete: false, token),
            Repository.RepositoryPath);
    }
}
