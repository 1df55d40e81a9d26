/*
 * Keeps the latest status snapshot for each repository, keyed by normalized path, and raises
 * StateChanged whenever a snapshot is stored. RefreshAsync lets concurrent callers for the same
 * path share one running refresh, and RunRefreshAsync spaces refresh starts at least the minimum
 * interval apart before it queues a status query through the scheduler. Refresh results, including
 * faulted ones, flow into Publish, which carries the last fetch time forward. The fetch methods
 * and MarkRemoteTrackingStale change only the remote-tracking fields, and Forget drops all
 * per-path state.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

public sealed class RepositoryStateService : IRepositoryStateService
{
    public static readonly TimeSpan DefaultMinRefreshInterval = TimeSpan.FromMilliseconds(500);

    private readonly IGitQueryService _queries;
    private readonly IRepositoryOperationScheduler _scheduler;
    private readonly IRepositoryIdentityService _identities;
    private readonly IAppClock _clock;
    private readonly TimeSpan _minRefreshInterval;
    /// <summary>
    /// Both dictionaries are keyed by PathUtilities.Normalize output compared with PathComparer, so
    /// every public method normalizes its path before any lookup.
    /// </summary>
    private readonly ConcurrentDictionary<string, RepoStatusSnapshot> _snapshots = new(PathUtilities.PathComparer);
    private readonly ConcurrentDictionary<string, PathRefreshState> _refreshStates = new(PathUtilities.PathComparer);

    public RepositoryStateService(IGitQueryService queries, IRepositoryOperationScheduler scheduler, IRepositoryIdentityService identities)
        : this(queries, scheduler, identities, SystemAppClock.Instance, DefaultMinRefreshInterval)
    {
    }

    public RepositoryStateService(IGitQueryService queries, IRepositoryOperationScheduler scheduler, IRepositoryIdentityService identities, IAppClock clock)
        : this(queries, scheduler, identities, clock, DefaultMinRefreshInterval)
    {
    }

    public RepositoryStateService(
        IGitQueryService queries,
        IRepositoryOperationScheduler scheduler,
        IRepositoryIdentityService identities,
        IAppClock clock,
        TimeSpan minRefreshInterval)
    {
        _queries = queries;
        _scheduler = scheduler;
        _identities = identities;
        _clock = clock;
        _minRefreshInterval = minRefreshInterval;
    }

    public event EventHandler<RepositoryStateChanged>? StateChanged;

    public RepoStatusSnapshot? TryGet(string repositoryPath)
    {
        return _snapshots.TryGetValue(PathUtilities.Normalize(repositoryPath), out RepoStatusSnapshot? snapshot) ? snapshot : null;
    }

    public Task<RepoStatusSnapshot> RefreshAsync(string repositoryPath, bool isBackgroundRefresh, CancellationToken cancellationToken)
    {
        string normalized = PathUtilities.Normalize(repositoryPath);
        // The per-path state outlives single refreshes so the throttle timestamp is kept between
        // calls, until Forget removes it.
        PathRefreshState state = _refreshStates.GetOrAdd(normalized, _ => new PathRefreshState());
        Task<RepoStatusSnapshot> task;
        lock (state.Gate)
        {
            // The IsCompleted check also covers a refresh that finished synchronously: its finally
            // block runs inside this same lock, which Monitor lets the same thread re-enter,
            // before InFlight is assigned.
            if (state.InFlight != null && !state.InFlight.IsCompleted)
            {
                task = state.InFlight;
            }
            else
            {
                // The shared refresh gets no caller token, so one caller cancelling cannot cancel
                // work that other callers are awaiting.
                task = RunRefreshAsync(normalized, state, isBackgroundRefresh, CancellationToken.None);
                state.InFlight = task;
            }
        }

        // WaitAsync lets this caller stop waiting on cancellation while the shared refresh keeps
        // running; uncancellable tokens get the task itself.
        return cancellationToken.CanBeCanceled ? task.WaitAsync(cancellationToken) : task;
    }

    private async Task<RepoStatusSnapshot> RunRefreshAsync(
        string normalized,
        PathRefreshState state,
        bool isBackgroundRefresh,
        CancellationToken cancellationToken)
    {
        try
        {
            DateTimeOffset lastStarted;
            lock (state.Gate)
            {
                lastStarted = state.LastStartedUtc;
            }

            // A default timestamp means no refresh has started for this path, so the first refresh
            // never waits.
            if (lastStarted != default)
            {
                // With a 500 ms interval and a start 200 ms ago, remaining is 300 ms and the
                // refresh is delayed by that amount; a start 600 ms ago gives a negative value and
                // no delay.
                TimeSpan remaining = _minRefreshInterval - (_clock.UtcNow - lastStarted);
                if (remaining > TimeSpan.Zero)
                {
                    await _clock.DelayAsync(remaining, cancellationToken);
                }
            }

            lock (state.Gate)
            {
                state.LastStartedUtc = _clock.UtcNow;
            }

            RepoStatusSnapshot snapshot;
            try
            {
                snapshot = await _scheduler.RunAsync(
                    normalized,
                    GitWorkKind.LocalRead,
                    token => _queries.GetStatusAsync(normalized, isBackgroundRefresh, token),
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any failure other than cancellation becomes a faulted snapshot that is published
                // and returned, so callers see an error state instead of an exception.
                snapshot = RepoStatusSnapshot.Faulted(normalized, ex.Message);
            }

            cancellationToken.ThrowIfCancellationRequested();
            Publish(normalized, snapshot);
            return snapshot;
        }
        finally
        {
            lock (state.Gate)
            {
                // Clearing InFlight in finally ensures the next RefreshAsync starts a new refresh
                // even after a cancellation.
                state.InFlight = null;
            }
        }
    }

    public async Task<ImmutableArray<RepoStatusSnapshot>> RefreshManyAsync(
        IReadOnlyList<string> repositoryPaths,
        bool isBackgroundRefresh,
        IProgress<RepoStatusSnapshot>? progress,
        CancellationToken cancellationToken)
    {
        // Task.WhenAll returns results in the same order as repositoryPaths, while progress is
        // reported as each refresh completes, in completion order.
        RepoStatusSnapshot[] snapshots = await Task.WhenAll(repositoryPaths.Select(async path =>
        {
            try
            {
                RepoStatusSnapshot snapshot = await RefreshAsync(path, isBackgroundRefresh, cancellationToken);
                progress?.Report(snapshot);
                return snapshot;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
        }));

        // The fresh copy from ToArray is wrapped without a further copy, so no other code holds a
        // reference to the returned array's storage.
        return ImmutableCollectionsMarshal.AsImmutableArray(snapshots.ToArray());
    }

    public void Publish(string repositoryPath, RepoStatusSnapshot snapshot)
    {
        string normalized = PathUtilities.Normalize(repositoryPath);
        if (_snapshots.TryGetValue(normalized, out RepoStatusSnapshot? existing))
        {
            // A snapshot without a fetch time keeps the previous fetch time and staleness flag;
            // for example, an existing snapshot fetched at 10:00 and marked stale makes a fresh
            // status snapshot inherit 10:00 and stale.
            if (!snapshot.LastSuccessfulFetchUtc.HasValue)
            {
                if (existing.LastSuccessfulFetchUtc.HasValue)
                {
                    snapshot = snapshot with
                    {
                        LastSuccessfulFetchUtc = existing.LastSuccessfulFetchUtc,
                        RemoteTrackingIsStale = existing.RemoteTrackingIsStale,
                    };
                }
            }
        }

        _snapshots[normalized] = snapshot;
        StateChanged?.Invoke(this, new RepositoryStateChanged(normalized, snapshot));
    }

    public void PublishAfterSuccessfulFetch(string repositoryPath, RepoStatusSnapshot snapshot)
    {
        string normalized = PathUtilities.Normalize(repositoryPath);
        // Fetch results are stamped with the clock's current time and marked fresh, replacing any
        // stored snapshot without merging.
        RepoStatusSnapshot updated = snapshot with
        {
            LastSuccessfulFetchUtc = _clock.UtcNow,
            RemoteTrackingIsStale = false,
        };
        _snapshots[normalized] = updated;
        StateChanged?.Invoke(this, new RepositoryStateChanged(normalized, updated));
    }

    public void MarkRemoteTrackingStale(string repositoryPath)
    {
        string normalized = PathUtilities.Normalize(repositoryPath);
        if (!_snapshots.TryGetValue(normalized, out RepoStatusSnapshot? snapshot))
        {
            return;
        }

        // Returning early when the snapshot is already stale avoids raising a redundant
        // StateChanged event.
        if (snapshot.RemoteTrackingIsStale)
        {
            return;
        }

        RepoStatusSnapshot updated = snapshot with { RemoteTrackingIsStale = true };
        _snapshots[normalized] = updated;
        StateChanged?.Invoke(this, new RepositoryStateChanged(normalized, updated));
    }

    public void Forget(string repositoryPath)
    {
        string normalized = PathUtilities.Normalize(repositoryPath);
        // Forget raises no StateChanged event, and a refresh still in flight may store a snapshot
        // again when it completes.
        _snapshots.TryRemove(normalized, out _);
        _refreshStates.TryRemove(normalized, out _);
        _identities.Invalidate(normalized);
    }

    private sealed class PathRefreshState
    {
        /// <summary>
        /// Gate is the lock for InFlight and LastStartedUtc, which are read and written by both
        /// RefreshAsync and RunRefreshAsync.
        /// </summary>
        public object Gate { get; } = new();
        public Task<RepoStatusSnapshot>? InFlight { get; set; }
        public DateTimeOffset LastStartedUtc { get; set; }
    }
}
