/*
 * Runs repository fetches in the background, one batch at a time, and reports each repository's
 * state through ItemChanged while keeping the latest change per normalized path. Enqueue and
 * ResumeAndEnqueue add targets to the pending maps under _gate and start a drain. The drain takes
 * every pending target as a batch, runs it through the fetch runner, and turns progress updates
 * and summary items into events. SuspendForForeground parks pending targets in a re-queue map and
 * cancels the running batch; a later resume or drain pass moves them back to pending. Every event
 * is raised outside the lock, and handler exceptions are swallowed.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading.Channels;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Core.Services;

public sealed class BackgroundFetchService : IBackgroundFetchService, IAsyncDisposable
{
    private readonly IFetchBatchRunner _fetch;
    private readonly IRepositoryStateService _state;
    private readonly ISettingsStore _settings;
    private readonly IOperationLog _log;
    private readonly IAppClock _clock;
    private readonly object _gate = new();
    /// <summary>
    /// Set of normalized paths that are pending; the byte value is never read. It is kept in step
    /// with _pendingTargets and used to skip duplicates.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pending = new(PathUtilities.PathComparer);
    /// <summary>
    /// Targets waiting to be fetched; a target stays here while its batch runs and leaves only
    /// through CompleteOne, suspend or the crash path.
    /// </summary>
    private readonly ConcurrentDictionary<string, BatchTarget> _pendingTargets = new(PathUtilities.PathComparer);
    /// <summary>
    /// Latest event per path, read by TryGetLastResult; only Forget removes entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, BackgroundFetchItemChanged> _lastResults = new(PathUtilities.PathComparer);
    /// <summary>
    /// Targets parked by suspend or by a cancelled batch; they go back to pending on resume, or
    /// when a drain finds nothing else pending.
    /// </summary>
    private readonly ConcurrentDictionary<string, BatchTarget> _requeueAfterSuspend = new(PathUtilities.PathComparer);
    private CancellationTokenSource? _batchCancellation;
    /// <summary>
    /// Tail of the drain chain; each new drain awaits the one before it.
    /// </summary>
    private Task? _drainTask;
    private bool _suspended;
    private bool _disposed;

    public BackgroundFetchService(
        IFetchBatchRunner fetch,
        IRepositoryStateService state,
        ISettingsStore settings,
        IOperationLog log,
        IAppClock? clock = null)
    {
        _fetch = fetch;
        _state = state;
        _settings = settings;
        _log = log;
        _clock = clock ?? SystemAppClock.Instance;
    }

    /// <summary>
    /// Raised on the caller's thread, the drain thread or the progress pump thread, so handlers
    /// must not assume one thread.
    /// </summary>
    public event EventHandler<BackgroundFetchItemChanged>? ItemChanged;

    public void Enqueue(IReadOnlyList<BatchTarget> targets, string reason)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // An empty list returns before any lock is taken, so no event is raised and no drain is
        // started.
        if (targets.Count == 0) return;
        List<BackgroundFetchItemChanged> pending = [];
        bool drain;
        lock (_gate)
        {
            // Targets that are already pending are left as they are.
            foreach (BatchTarget target in targets)
            {
                var key = PathUtilities.Normalize(target.RepositoryPath);
                if (_pending.ContainsKey(key)) continue;
                _pending[key] = 0;
                _pendingTargets[key] = target;
                var change = new BackgroundFetchItemChanged(key, BackgroundFetchItemState.Pending, null, null, reason);
                _lastResults[key] = change;
                pending.Add(change);
            }
            // A drain is wanted only when something new was added; a list made up only of
            // duplicates does not start one.
            drain = !_suspended && pending.Count > 0;
        }
        foreach (var change in pending)
        {
            try { ItemChanged?.Invoke(this, change); }
            catch (Exception) { /* contained by the event consumer */ }
        }
        if (!drain) return;
        // The lock is taken again because a suspend may have run while the events above were
        // raised.
        lock (_gate)
        {
            if (!_suspended) EnsureDrainLocked(reason);
        }
    }

    public void SuspendForForeground(IReadOnlyList<string>? repositoryPaths = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        HashSet<string>? filter = null;
        // A null or empty list parks every pending target. Targets outside a given filter stay
        // pending, but no drain takes them while _suspended is set.
        if (repositoryPaths is { Count: > 0 })
            filter = repositoryPaths.Select(PathUtilities.Normalize).ToHashSet(PathUtilities.PathComparer);
        List<BackgroundFetchItemChanged> events = [];
        lock (_gate)
        {
            _suspended = true;
            // The snapshot lets entries be removed while the loop runs.
            foreach (var (key, target) in _pendingTargets.ToArray())
            {
                if (filter is not null && !filter.Contains(key)) continue;
                _requeueAfterSuspend[key] = target;
                _pending.TryRemove(key, out _);
                _pendingTargets.TryRemove(key, out _);
                var change = new BackgroundFetchItemChanged(key, BackgroundFetchItemState.Canceled,
                    "Paused for local refresh.", _clock.UtcNow, "suspend");
                _lastResults[key] = change;
                events.Add(change);
            }
            // The whole running batch is cancelled even when only some paths are filtered; its
            // in-flight targets are then reported cancelled and re-queued by the drain.
            _batchCancellation?.Cancel();
        }
        foreach (var change in events)
        {
            try { ItemChanged?.Invoke(this, change); }
            catch (Exception) { /* contained by the event consumer */ }
        }
    }

    public void ResumeAndEnqueue(IReadOnlyList<BatchTarget> targets, string reason)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        List<BackgroundFetchItemChanged> events = [];
        lock (_gate)
        {
            _suspended = false;
            foreach (var target in targets)
                _requeueAfterSuspend[PathUtilities.Normalize(target.RepositoryPath)] = target;
            foreach (var (key, target) in _requeueAfterSuspend.ToArray())
            {
                _requeueAfterSuspend.TryRemove(key, out _);
                // Already-pending targets are dropped from the re-queue map without a new event.
                if (_pending.ContainsKey(key)) continue;
                _pending[key] = 0;
                _pendingTargets[key] = target;
                var change = new BackgroundFetchItemChanged(key, BackgroundFetchItemState.Pending, null, null, reason);
                _lastResults[key] = change;
                events.Add(change);
            }
            // This runs even with nothing to add; such a drain finds both maps empty and ends on
            // its first pass.
            EnsureDrainLocked(reason);
        }
        foreach (var change in events)
        {
            try { ItemChanged?.Invoke(this, change); }
            catch (Exception) { /* contained by the event consumer */ }
        }
    }

    public BackgroundFetchItemChanged? TryGetLastResult(string repositoryPath)
        => _lastResults.TryGetValue(PathUtilities.Normalize(repositoryPath), out var value) ? value : null;

    public void Forget(string repositoryPath)
        => _lastResults.TryRemove(PathUtilities.Normalize(repositoryPath), out _);

    /// <summary>
    /// Callers must hold _gate.
    /// </summary>
    private void EnsureDrainLocked(string reason)
    {
        // A running drain is reused only while its token is live; a cancelled drain may still be
        // winding down, so a new one with a fresh token starts once it has finished.
        if (_drainTask is { IsCompleted: false } && _batchCancellation is { IsCancellationRequested: false }) return;
        _batchCancellation?.Dispose();
        _batchCancellation = new CancellationTokenSource();
        var token = _batchCancellation.Token;
        var previous = _drainTask;
        // Chaining makes batches run one after another. For example, if a suspend cancels drain A
        // mid-fetch and a resume starts drain B, B waits until A has reported its targets
        // cancelled and parked them, then picks them up.
        _drainTask = Task.Run(async () =>
        {
            if (previous is not null) await previous.ConfigureAwait(false);
            await DrainAsync(reason, token).ConfigureAwait(false);
        }, CancellationToken.None);
    }

    private async Task DrainAsync(string reason, CancellationToken cancellationToken)
    {
        try
        {
            List<BackgroundFetchItemChanged> repended = [];
            while (true)
            {
                // Events for targets re-pended on the previous pass are raised here, outside the lock.
                foreach (var change in repended) Raise(change);
                repended.Clear();
                List<BatchTarget> batch;
                lock (_gate)
                {
                    // This check runs before each batch. Returning on suspend leaves any
                    // still-pending targets in place for the next drain.
                    if (_suspended || _disposed || cancellationToken.IsCancellationRequested) return;
                    if (_pendingTargets.IsEmpty)
                    {
                        // Nothing pending and nothing to re-queue: the drain stops here.
                        if (_requeueAfterSuspend.IsEmpty)
                        {
                            // Marks this drain as finished so a later Enqueue starts a new one.
                            _batchCancellation?.Cancel();
                            return;
                        }
                        // Parked targets become pending again, and the continue raises their
                        // events before they are taken as the next batch.
                        foreach (var (key, target) in _requeueAfterSuspend.ToArray())
                        {
                            _requeueAfterSuspend.TryRemove(key, out _);
                            _pending[key] = 0;
                            _pendingTargets[key] = target;
                            repended.Add(new BackgroundFetchItemChanged(key, BackgroundFetchItemState.Pending, null, null, reason));
                        }
                        continue;
                    }
                    // The batch holds everything pending at this moment; targets added while it
                    // runs wait for the next pass.
                    batch = _pendingTargets.Values.ToList();
                }
                _log.Information($"Background fetch queued for {batch.Count} {(batch.Count == 1 ? "repository" : "repositories")} ({reason}).");
                // The value is used as seconds and clamped to 10–1800; for example, a setting of 5
                // gives a 10-second timeout.
                var ms = Math.Clamp(_settings.Current.Concurrency.BackgroundFetchTimeoutSeconds, 10, 1800);
                var updates = Channel.CreateUnbounded<BatchItemUpdate>(new UnboundedChannelOptions { SingleReader = true });
                // Report writes straight into the channel on the runner's thread, and the single
                // pump task reads it, so events keep the order the runner reported them in.
                var progress = new ImmediateProgress<BatchItemUpdate>(update => updates.Writer.TryWrite(update));
                var pump = Task.Run(async () =>
                {
                    try
                    {
                        // When the token is cancelled, the read ends early and any buffered
                        // updates are dropped.
                        await foreach (var update in updates.Reader.ReadAllAsync(cancellationToken))
                        {
                            var key = PathUtilities.Normalize(update.Target.RepositoryPath);
                            var state = MapState(update.State);
                            // Cancelled progress updates are not raised here; CompleteOne reports
                            // the terminal cancellation.
                            if (state is not BackgroundFetchItemState.Canceled)
                                Raise(new BackgroundFetchItemChanged(key, state, update.Message, null, reason));
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception) { /* the drain terminal-state fallback owns this failure */ }
                }, CancellationToken.None);
                BatchSummary summary;
                try
                {
                    summary = await _fetch.RunFetchAsync(batch, new FetchRequest
                    {
                        AllRemotes = false,
                        Prune = true,
                        Tags = true,
                        Timeout = TimeSpan.FromSeconds(ms)
                    }, progress, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // The pump is awaited so that its events come before the cancellation events
                    // below.
                    updates.Writer.TryComplete();
                    await pump;
                    foreach (var target in batch)
                        CompleteOne(target, BackgroundFetchItemState.Canceled, "Cancelled.", reason, requeue: true);
                    return;
                }
                catch (Exception exception)
                {
                    _log.Warning($"Background fetch failed: {exception.Message}");
                    updates.Writer.TryComplete();
                    await pump;
                    foreach (var target in batch)
                    {
                        // CompleteOne takes these targets out of pending, so the continue moves on
                        // to whatever was added since rather than retrying them.
                        CompleteOne(target, BackgroundFetchItemState.Failed, exception.Message, reason, requeue: false);
                        MarkStaleSafely(target);
                    }
                    continue;
                }
                // Completing the writer lets the pump finish its buffered updates, so progress
                // events come before the terminal ones.
                updates.Writer.TryComplete();
                await pump;
                // Each target gets its result from the summary. Targets with no result
                // are reported cancelled so no row stays at fetching. Only a cancelled drain
                // re-queues them; otherwise the drain would fetch them again without end.
                var byPath = summary.Items.ToDictionary(
                    item => PathUtilities.Normalize(item.Target.RepositoryPath), PathUtilities.PathComparer);
                foreach (var target in batch)
                {
                    var key = PathUtilities.Normalize(target.RepositoryPath);
                    if (!byPath.TryGetValue(key, out var item))
                    {
                        CompleteOne(target, BackgroundFetchItemState.Canceled, "Cancelled.", reason,
                            requeue: cancellationToken.IsCancellationRequested);
                        continue;
                    }
                    var state = MapState(item.State);
                    // A Canceled item is re-queued only when the drain itself was cancelled; under
                    // a live token it stays terminal and is not fetched again.
                    CompleteOne(target, state, item.Message, reason,
                        requeue: state == BackgroundFetchItemState.Canceled && cancellationToken.IsCancellationRequested);
                    if (state is BackgroundFetchItemState.Failed or BackgroundFetchItemState.Canceled)
                        MarkStaleSafely(target);
                }
                summary = null!;
            }
        }
        catch (Exception exception)
        {
            // Any other exception ends the drain. Whatever is still pending is cleared under the
            // lock and then failed outside it, so no row stays pending.
            _log.Warning($"Background fetch drain crashed: {exception.Message}");
            List<BatchTarget> stranded;
            lock (_gate)
            {
                stranded = _pendingTargets.Values.ToList();
                _pendingTargets.Clear();
                _pending.Clear();
            }
            if (stranded.Count > 0)
                _log.Warning($"Background fetch drain failed {stranded.Count} repositories without a terminal: {string.Join(", ", stranded.Select(target => target.RepositoryName))}");
            foreach (var target in stranded)
                CompleteOne(target, BackgroundFetchItemState.Failed, "Background fetch was interrupted.", reason, requeue: false);
        }
    }

    /// <summary>
    /// Errors are logged rather than thrown, so one repository failing to mark does not stop the
    /// rest of the batch from completing.
    /// </summary>
    private void MarkStaleSafely(BatchTarget target)
    {
        try { _state.MarkRemoteTrackingStale(target.RepositoryPath); }
        catch (Exception exception) { _log.Warning($"Failed to mark remote tracking stale for {target.RepositoryName}: {exception.Message}"); }
    }

    /// <summary>
    /// Pending state is changed under the lock, and the event is recorded and raised outside it.
    /// </summary>
    private void CompleteOne(BatchTarget target, BackgroundFetchItemState state, string? message, string reason, bool requeue)
    {
        var key = PathUtilities.Normalize(target.RepositoryPath);
        var change = new BackgroundFetchItemChanged(key, state, message, _clock.UtcNow, reason);
        lock (_gate)
        {
            _pending.TryRemove(key, out _);
            _pendingTargets.TryRemove(key, out _);
            // Cancelled work is not done, so it is re-pended instead of left terminal.
            if (requeue && !_disposed) _requeueAfterSuspend[key] = target;
        }
        // After disposal nothing is re-queued, so no further drain picks these targets up.
        if (requeue && !_disposed)
            _log.Information($"background-fetch-canceled: {target.RepositoryName} ({reason}); will re-queue");
        _lastResults[key] = change;
        Raise(change);
    }

    /// <summary>
    /// Preflight counts as Pending, and any state not listed maps to Failed.
    /// </summary>
    private static BackgroundFetchItemState MapState(RepositoryOperationState state) => state switch
    {
        RepositoryOperationState.Pending or RepositoryOperationState.Preflight => BackgroundFetchItemState.Pending,
        RepositoryOperationState.Running => BackgroundFetchItemState.Running,
        RepositoryOperationState.Success => BackgroundFetchItemState.Succeeded,
        RepositoryOperationState.Skipped => BackgroundFetchItemState.Skipped,
        RepositoryOperationState.Canceled => BackgroundFetchItemState.Canceled,
        _ => BackgroundFetchItemState.Failed
    };

    private void Raise(BackgroundFetchItemChanged change)
    {
        // The change is stored before handlers run, so a handler that calls TryGetLastResult sees
        // it.
        _lastResults[PathUtilities.Normalize(change.RepositoryPath)] = change;
        try { ItemChanged?.Invoke(this, change); }
        catch (Exception) { /* contained */ }
    }

    /// <summary>
    /// Calling this a second time returns at once, and public methods throw ObjectDisposedException
    /// afterwards.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task? drain;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Setting _suspended makes the drain stop at its next check even if it is between
            // batches.
            _suspended = true;
            _batchCancellation?.Cancel();
            drain = _drainTask;
        }
        if (drain is not null)
        {
            // The drain is awaited outside the lock because its completion path takes _gate;
            // waiting while holding the lock would block it.
            try { await drain.ConfigureAwait(false); }
            catch (Exception) { /* cancelled or faulted drain is disposal-contained */ }
        }
        _batchCancellation?.Dispose();
    }

    /// <summary>Progress that delivers synchronously so events cannot reorder on a thread pool.</summary>
    private sealed class ImmediateProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;
        public ImmediateProgress(Action<T> handler) => _handler = handler;
        /// <summary>
        /// Exceptions from the handler come out of Report into the fetch runner.
        /// </summary>
        public void Report(T value) => _handler(value);
    }
}
