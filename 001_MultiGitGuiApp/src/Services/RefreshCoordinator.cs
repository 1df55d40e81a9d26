/*
 * Coordinates local git status refreshes and background fetches for repository rows, driven by two
 * timers, manual calls and targeted path lists. Every local refresh goes through one path: rows
 * are de-duplicated, each path is counted as busy under one lock, and background fetching is
 * suspended while any local refresh is active. When the last overlapping refresh ends, fetching
 * resumes and any targets collected from refreshes that asked for a fetch are enqueued. Row busy
 * state is the union of the local counts and the fetch states reported by the background fetch
 * service, and every change is pushed to the window through the callbacks set by Attach. Attach
 * must run before the timers fire or any refresh runs, or the no-op defaults make each refresh
 * find nothing to do.
 */
using System.Diagnostics;
using Avalonia.Threading;
using MultiGitGui.App.ViewModels;
using MultiGitGui.Core;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.App.Services;

/// <summary>
/// Owns the two background timers (auto-refresh and auto-fetch) and manual
/// refresh, so the main window no longer orchestrates repository enumeration,
/// cancellation/stale-result guards and timing itself. The coordinator reads
/// the current rows/scope through the references handed to
/// <see cref="Attach"/> and drives the loaders through narrow callbacks,
/// so it holds no window state.
/// </summary>
public sealed class RefreshCoordinator : IRepositoryActivity, ITargetedRefresh, IDisposable
{
    private readonly ISettingsStore _settings;
    private readonly IRepositoryStateService _state;
    private readonly IBackgroundFetchService _backgroundFetch;
    private readonly IOperationLog _log;
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// Neither timer is enabled here; ApplyTimerSettings turns them on from the current settings.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    private readonly DispatcherTimer _fetchTimer;
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    private readonly object _localRefreshGate = new();
    /// <summary>
    /// Maps a normalized path to the number of local refreshes currently covering it; a path is
    /// present only while its count is at least one.
    /// </summary>
    private readonly Dictionary<string, int> _localRefreshCounts = new(PathUtilities.PathComparer);
    /// <summary>
    /// Normalized paths whose background fetch the service last reported as Pending or Running.
    /// </summary>
    private readonly HashSet<string> _fetchActive = new(PathUtilities.PathComparer);
    /// <summary>
    /// Fetch targets collected from refreshes that asked for a background fetch, held until the
    /// last overlapping local refresh ends and then enqueued in one batch.
    /// </summary>
    private readonly Dictionary<string, BatchTarget> _foregroundFetchTargets = new(PathUtilities.PathComparer);
    /// <summary>
    /// Sum of the row counts of all active local refreshes, not the number of refresh calls; it
    /// returns to zero only when every refresh has ended.
    /// </summary>
    private int _localRefreshDepth;
    private bool _foregroundFetchSuspended;
    /// <summary>
    /// Held as an int so Interlocked can use it as a 0/1 flag that stops auto-refresh ticks from
    /// overlapping.
    /// </summary>
    private int _autoRefreshRunning;
    private bool _disposed;

    // Wired by Attach(); defaults keep the coordinator safe before the
    // window has finished constructing.
    private Func<IReadOnlyList<RepositoryStatusViewModel>> _allRows = () => [];
    private Func<RepositoryScope> _scope = () => RepositoryScope.Empty;
    private Func<int> _selectedTabIndex = () => 0;
    private Action<string> _rowRefreshingChanged = _ => { };
    private Action _markOverviewRefreshed = () => { };
    private Func<int, CancellationToken, bool, Task> _refreshVisiblePage = (_, _, _) => Task.CompletedTask;
    private Action _startHistoryPreload = () => { };
    private Action _markPagesStale = () => { };

    public RefreshCoordinator(
        ISettingsStore settings,
        IRepositoryStateService state,
        IBackgroundFetchService backgroundFetch,
        IOperationLog log,
        IUiDispatcher ui)
    {
        _settings = settings;
        _state = state;
        _backgroundFetch = backgroundFetch;
        _log = log;
        _ui = ui;

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // The returned task is discarded, so the tick does not wait for the refresh to finish.
        _refreshTimer.Tick += (_, _) => _ = AutoRefreshTickAsync();
        _fetchTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        _fetchTimer.Tick += (_, _) => AutoFetchTick();
        _backgroundFetch.ItemChanged += OnFetchItemChanged;
    }

    /// <summary>
    /// Wires the coordinator to the window's current state and the loader
    /// callbacks it should drive.
    /// </summary>
    public void Attach(
        Func<IReadOnlyList<RepositoryStatusViewModel>> allRows,
        Func<RepositoryScope> scope,
        Func<int> selectedTabIndex,
        Action<string> rowRefreshingChanged,
        Action markOverviewRefreshed,
        Func<int, CancellationToken, bool, Task> refreshVisiblePage,
        Action startHistoryPreload,
        Action markPagesStale)
    {
        _allRows = allRows;
        _scope = scope;
        _selectedTabIndex = selectedTabIndex;
        _rowRefreshingChanged = rowRefreshingChanged;
        _markOverviewRefreshed = markOverviewRefreshed;
        _refreshVisiblePage = refreshVisiblePage;
        _startHistoryPreload = startHistoryPreload;
        _markPagesStale = markPagesStale;
    }

    // Overload for callers that have no page data to invalidate.
    public void Attach(
        Func<IReadOnlyList<RepositoryStatusViewModel>> allRows,
        Func<RepositoryScope> scope,
        Func<int> selectedTabIndex,
        Action<string> rowRefreshingChanged,
        Action markOverviewRefreshed,
        Func<int, CancellationToken, bool, Task> refreshVisiblePage,
        Action startHistoryPreload)
        => Attach(allRows, scope, selectedTabIndex, rowRefreshingChanged, markOverviewRefreshed, refreshVisiblePage, startHistoryPreload, () => { });

    /// <summary>
    /// Runs the initial repository discovery refresh with the same local
    /// foreground ownership as manual refresh.
    /// </summary>
    public Task RefreshInitialStatusAsync()
        => RefreshLocalForegroundAsync(_allRows(), queueBackgroundFetch: false);

    /// <summary>
    /// Local-only refresh of every row; its paths are collected for a background fetch that starts
    /// once local work ends.
    /// </summary>
    public Task RefreshAsync()
        => RefreshLocalForegroundAsync(_allRows(), queueBackgroundFetch: true);

    /// <summary>
    /// Refreshes a caller-chosen subset; holdDetails is false and, unless the list happens to cover
    /// the whole scope, the visible page is not reloaded.
    /// </summary>
    public Task RefreshNodesAsync(IReadOnlyList<RepositoryStatusViewModel> repositories, IProgress<BatchItemUpdate>? progress = null)
        => repositories.Count == 0
            ? Task.CompletedTask
            : RefreshLocalForegroundAsync(repositories, queueBackgroundFetch: true, progress, holdDetails: false);

    public bool IsRefreshingAnything
    {
        get
        {
            // Both sets are guarded by the same lock as the refresh bookkeeping, so this reads a
            // consistent pair.
            lock (_localRefreshGate)
                return _localRefreshCounts.Count > 0 || _fetchActive.Count > 0;
        }
    }

    public void ApplyTimerSettings()
    {
        var c = _settings.Current.Concurrency;
        // The interval never drops below 5 seconds; for example, a setting of 3 runs every 5
        // seconds, while 0 or less disables the timer.
        _refreshTimer.Interval = TimeSpan.FromSeconds(Math.Max(5, c.AutoRefreshIntervalSeconds));
        _refreshTimer.IsEnabled = c.AutoRefreshEnabled && c.AutoRefreshIntervalSeconds > 0;
        // Same clamp for fetch with a 1-minute floor; a setting of 0 leaves the interval at 1
        // minute but disables the timer.
        _fetchTimer.Interval = TimeSpan.FromMinutes(Math.Max(1, c.AutoFetchIntervalMinutes));
        _fetchTimer.IsEnabled = c.AutoFetchIntervalMinutes > 0;
    }

    /// <summary>
    /// Fetch events are marshalled to the UI thread; Pending and Running count as busy, and any
    /// other state clears the path from the fetch set.
    /// </summary>
    private void OnFetchItemChanged(object? sender, BackgroundFetchItemChanged e)
        => _ui.Post(() => SetFetchRefreshing(
            e.RepositoryPath,
            e.State == BackgroundFetchItemState.Pending || e.State == BackgroundFetchItemState.Running));

    internal async Task AutoRefreshTickAsync()
    {
        // Never overlap ticks, and never run while a manual refresh is already
        // in flight; the next tick will catch anything that changed meanwhile.
        if (Interlocked.CompareExchange(ref _autoRefreshRunning, 1, 0) != 0)
            return;

        try
        {
            if (IsRefreshingAnything)
                return;

            // Auto-refresh reads local git state only.
            await RefreshLocalForegroundAsync(_scope().Repositories, queueBackgroundFetch: false, holdDetails: true);
        }
        finally
        {
            Interlocked.Exchange(ref _autoRefreshRunning, 0);
        }
    }

    private void AutoFetchTick()
    {
        // Queues the whole scope's targets directly, even while a local refresh is running.
        var scope = _scope();
        if (scope.IsEmpty)
            return;

        var targets = scope.Targets;
        if (targets.Count == 0)
            return;

        _backgroundFetch.Enqueue(targets, "auto-fetch");
        _log.Information($"background-fetch-queued: {targets.Count} repositories (auto-fetch)");
    }

    /// <summary>
    /// Refreshes the given rows through the shared local-only request path.
    /// This owns foreground scheduling, background fetch suspension, the start
    /// sequence, visible-page loading and the post-action page refresh.
    /// </summary>
    private async Task RefreshLocalForegroundAsync(IEnumerable<RepositoryStatusViewModel> source, bool queueBackgroundFetch, IProgress<BatchItemUpdate>? progress = null, bool holdDetails = false)
    {
        // De-duplicating first keeps the depth counter and per-path counts in step with the rows
        // that are actually refreshed.
        var repositories = DistinctRepositories(source);
        if (repositories.Count == 0)
            return;

        // The linked source is cancelled when the coordinator is disposed, which is how in-flight
        // refreshes stop on shutdown.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCancellation.Token);
        var token = cancellation.Token;
        var targets = repositories.Select(r => r.ToTarget()).ToList();
        var stopwatch = Stopwatch.StartNew();

        // Capture the tab that was active when the refresh started, so the
        // page load targets that tab even if the user switches meanwhile.
        var selectedTabIndexAtRefresh = _selectedTabIndex();
        // The visible page, overview mark and history preload run only when this refresh covers
        // the whole current scope.
        var refreshVisiblePage = RepositoriesCoverScope(repositories);
        // Guards EndLocalRefresh so the depth counter is decremented only if BeginLocalRefresh
        // actually ran and incremented it.
        var beganRefresh = false;
        try
        {
            token.ThrowIfCancellationRequested();
            BeginLocalRefresh(repositories, targets, queueBackgroundFetch);
            beganRefresh = true;

            // Status reads and the page load run concurrently; a fault in either lands in the
            // general catch and is logged as a warning.
            await Task.WhenAll(
                RefreshLocalStatusAsync(repositories, token, progress),
                refreshVisiblePage
                    ? _refreshVisiblePage(selectedTabIndexAtRefresh, token, holdDetails)
                    : Task.CompletedTask);
            _log.Information($"local-status: {repositories.Count} repositories in {stopwatch.Elapsed.TotalMilliseconds:F0} ms");
        }
        catch (OperationCanceledException)
        {
            // A newer local refresh or UI shutdown superseded this one.
        }
        catch (Exception exception)
        {
            _log.Warning("Status refresh failed: " + exception.Message);
        }
        finally
        {
            if (beganRefresh)
                EndLocalRefresh(repositories);

            if (beganRefresh && refreshVisiblePage && !token.IsCancellationRequested)
                _markOverviewRefreshed();
        }

        if (token.IsCancellationRequested)
            return;

        if (refreshVisiblePage)
            _startHistoryPreload();

        // Only logs; the actual enqueue happens in EndLocalRefresh from the targets recorded in
        // BeginLocalRefresh.
        if (queueBackgroundFetch)
        {
            _log.Information($"background-fetch-queued: {targets.Count} repositories (manual-refresh)");
        }
    }

    /// <summary>
    /// Keeps the first row for each path, comparing raw paths with the shared path comparer.
    /// </summary>
    private static List<RepositoryStatusViewModel> DistinctRepositories(IEnumerable<RepositoryStatusViewModel> repositories)
    {
        var seen = new HashSet<string>(PathUtilities.PathComparer);
        return repositories
            .Where(repository => seen.Add(repository.RepositoryPath))
            .ToList();
    }

    /// <summary>
    /// Example: scope {A, B} with rows {A} gives false; rows {A, B, C} gives true; an empty scope
    /// always gives false.
    /// </summary>
    private bool RepositoriesCoverScope(IReadOnlyList<RepositoryStatusViewModel> repositories)
    {
        var scope = _scope();
        if (scope.IsEmpty)
            return false;

        var paths = new HashSet<string>(
            repositories.Select(repository => PathUtilities.Normalize(repository.RepositoryPath)),
            PathUtilities.PathComparer);
        return scope.Repositories.All(repository => paths.Contains(PathUtilities.Normalize(repository.RepositoryPath)));
    }

    private void BeginLocalRefresh(IReadOnlyList<RepositoryStatusViewModel> repositories, IReadOnlyList<BatchTarget> targets, bool queueBackgroundFetch)
    {
        lock (_localRefreshGate)
        {
            // Only the first refresh of an overlapping group suspends fetching, and it passes just
            // its own paths.
            if (_localRefreshDepth == 0)
            {
                _backgroundFetch.SuspendForForeground(repositories.Select(repository => repository.RepositoryPath).ToList());
                _foregroundFetchSuspended = true;
            }
            // Example: overlapping refreshes of 3 rows and 2 rows raise the depth to 5, and
            // fetching resumes only after both have subtracted their counts.
            _localRefreshDepth += repositories.Count;

            // Overlapping refreshes can supply the same repository twice.
            // The path-keyed count keeps one refresh's first completion from
            // clearing the busy state while another refresh for that path is active.
            foreach (var (repository, target) in repositories.Zip(targets))
            {
                var path = PathUtilities.Normalize(repository.RepositoryPath);
                _localRefreshCounts[path] = _localRefreshCounts.TryGetValue(path, out var count) ? count + 1 : 1;
                if (queueBackgroundFetch)
                    _foregroundFetchTargets[path] = target;
                // The row callback runs while the lock is held.
                SetRowRefreshing(path);
            }
        }
    }

    private void EndLocalRefresh(IReadOnlyList<RepositoryStatusViewModel> repositories)
    {
        lock (_localRefreshGate)
        {
            _localRefreshDepth -= repositories.Count;
            // Nothing to resume while other refreshes are active or if this group never suspended
            // fetching.
            if (_localRefreshDepth != 0 || !_foregroundFetchSuspended)
                return;

            _foregroundFetchSuspended = false;
            var queued = _foregroundFetchTargets.Values.ToList();
            _foregroundFetchTargets.Clear();
            // After dispose, the collected targets are dropped rather than enqueued.
            if (!_lifetimeCancellation.IsCancellationRequested)
                _backgroundFetch.ResumeAndEnqueue(queued, queued.Count > 0 ? "manual-refresh" : "local-refresh-complete");
        }
    }

    /// <summary>
    /// Returns true only when the path's last local refresh ends and no fetch target is waiting for
    /// it; in that case the caller posts a row update, otherwise no update is sent from here.
    /// </summary>
    private bool ReleaseLocalRefreshCount(string path)
    {
        lock (_localRefreshGate)
        {
            if (!_localRefreshCounts.TryGetValue(path, out var count) || count <= 1)
            {
                _localRefreshCounts.Remove(path);
                return !_foregroundFetchTargets.ContainsKey(path);
            }

            _localRefreshCounts[path] = count - 1;
            return false;
        }
    }

    private void SetFetchRefreshing(string repositoryPath, bool isRefreshing)
    {
        lock (_localRefreshGate)
        {
            var path = PathUtilities.Normalize(repositoryPath);
            // The row is notified only when set membership actually changes, so repeated Pending
            // and Running events do not re-notify.
            var changed = isRefreshing ? _fetchActive.Add(path) : _fetchActive.Remove(path);
            if (changed)
                SetRowRefreshing(path);
        }
    }

    /// <summary>
    /// A row counts as busy while it has either a local refresh or an active background fetch.
    /// </summary>
    public bool IsRepositoryRefreshing(string repositoryPath)
    {
        var path = PathUtilities.Normalize(repositoryPath);
        lock (_localRefreshGate)
            return _localRefreshCounts.ContainsKey(path) || _fetchActive.Contains(path);
    }

    private void SetRowRefreshing(string repositoryPath)
        => _rowRefreshingChanged(repositoryPath);

    private Task RefreshLocalStatusAsync(
        IReadOnlyList<RepositoryStatusViewModel> repositories,
        CancellationToken cancellationToken,
        IProgress<BatchItemUpdate>? progress)
        => Task.Run(() => Task.WhenAll(repositories.Select(async repository =>
        {
            var path = PathUtilities.Normalize(repository.RepositoryPath);
            try
            {
                // A faulted snapshot is reported as Failed rather than thrown; a thrown exception
                // skips the report but still reaches the finally block.
                var snapshot = await _state.RefreshAsync(repository.RepositoryPath, true, cancellationToken);
                progress?.Report(new BatchItemUpdate
                {
                    Target = repository.ToTarget(),
                    State = snapshot.IsFaulted ? RepositoryOperationState.Failed : RepositoryOperationState.Success
                });
            }
            finally
            {
                // The count is released even on failure or cancellation, so a row cannot stay
                // busy; the UI update is posted because this runs off the UI thread.
                if (ReleaseLocalRefreshCount(path))
                    Dispatcher.UIThread.Post(() => SetRowRefreshing(path));
            }
        })));

    /// <summary>
    /// Refreshes a known subset of repositories instead of the whole scope,
    /// then marks the pages stale and reloads the visible page.
    /// </summary>
    public async Task RunAsync(IReadOnlyList<string> repositoryPaths, CancellationToken cancellationToken = default)
    {
        if (repositoryPaths is null || repositoryPaths.Count == 0)
            return;

        // Drop blank paths before doing any work.
        var oldPaths = repositoryPaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(PathUtilities.Normalize)
            .Where(p => p.Length > 0)
            .Distinct(PathUtilities.PathComparer)
            .ToList();
        if (oldPaths.Count == 0)
            return;

        // Restrict to rows we actually know about. If none of them are in
        // the current row set, bail before doing any IO.
        var rows = _allRows();
        var knownPaths = new HashSet<string>(oldPaths, PathUtilities.PathComparer);
        var hasAffected = false;
        foreach (var r in rows)
        {
            if (knownPaths.Contains(PathUtilities.Normalize(r.RepositoryPath)))
            {
                hasAffected = true;
                break;
            }
        }
        if (!hasAffected)
            return;

        try
        {
            // The full normalized list is refreshed, including paths that match no row, once at
            // least one matches.
            await _state.RefreshManyAsync(oldPaths, false, null, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A cancelled status refresh skips the stale mark and page reload entirely.
            return;
        }
        catch (Exception exception)
        {
            // A non-cancellation failure is logged, but the pages are still marked stale and
            // reloaded.
            _log.Warning($"Targeted refresh status failed: {exception.Message}");
        }

        try
        {
            _markPagesStale();
        }
        catch (Exception exception)
        {
            _log.Warning($"Targeted refresh failed: {exception.Message}");
        }

        try
        {
            var selectedTabIndex = _selectedTabIndex();
            // Reloads with holdDetails set to true, as auto-refresh does.
            await _refreshVisiblePage(selectedTabIndex, cancellationToken, true);
        }
        catch (OperationCanceledException)
        {
            // Targeted refresh superseded by a newer one; don't surface as a warning.
        }
        catch (Exception exception)
        {
            _log.Warning($"Targeted refresh failed: {exception.Message}");
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed)
            return;
        _disposed = true;
        _backgroundFetch.ItemChanged -= OnFetchItemChanged;
        _refreshTimer.Stop();
        _fetchTimer.Stop();
        try
        {
            // Cancelling makes in-flight refreshes exit through their cancellation paths and keeps
            // EndLocalRefresh from resuming fetches.
            _lifetimeCancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        _lifetimeCancellation.Dispose();
    }
}
