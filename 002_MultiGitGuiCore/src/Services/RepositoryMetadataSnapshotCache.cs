/*
 * Caches per-repository metadata values, one entry per field, and refreshes them through the
 * operation scheduler as local reads. Each normalized path maps to a state object whose Gate lock
 * guards that path's entries, in-flight loads and per-field generation counters. Publish,
 * Invalidate, MarkStale and a stored refresh all bump the field's generation. A refresh stores its
 * result only if the generation still equals the one it captured at start, so a load that races a
 * publish or invalidation is discarded. Callers of GetOrRefreshAsync join one shared load task and
 * then read the stored entry back under the lock.
 */
using System.Collections.Concurrent;

namespace MultiGitGui.Core.Services;

/// <summary>
/// Stale-capable cache keyed by normalized path and metadata kind. Concurrent refreshes of the same
/// field share one load, and a failed load keeps the previous value marked as stale.
/// </summary>
public sealed class RepositoryMetadataSnapshotCache : IRepositoryMetadataSnapshotCache
{
    private readonly IRepositoryOperationScheduler _scheduler;
    private readonly IAppClock _clock;
    private readonly IOperationLog? _log;
    /// <summary>
    /// Each state is created on first use by GetState and removed only by Forget.
    /// </summary>
    private readonly ConcurrentDictionary<string, RepositoryFieldState> _states = new(PathUtilities.PathComparer);

    public RepositoryMetadataSnapshotCache(
        IRepositoryOperationScheduler scheduler,
        IAppClock clock,
        IOperationLog? log = null)
    {
        _scheduler = scheduler;
        _clock = clock;
        _log = log;
    }

    public RepositoryMetadataSnapshot<T>? TryGet<T>(string repositoryPath, RepositoryMetadataField field)
    {
        var state = GetState(repositoryPath);
        FieldEntry? entry;
        lock (state.Gate)
        {
            entry = state.Entries.TryGetValue(field, out var current) ? current : null;
        }

        // A stored null never yields a snapshot here, even for a nullable T, unlike TryProject; a
        // value of another type also returns null.
        if (entry?.Value is T value)
            return new RepositoryMetadataSnapshot<T>(value, entry.CapturedAtUtc, entry.IsStale);
        return null;
    }

    public Task<RepositoryMetadataSnapshot<T>> GetOrRefreshAsync<T>(
        string repositoryPath,
        RepositoryMetadataField field,
        Func<CancellationToken, Task<T>> load,
        CancellationToken cancellationToken)
    {
        var state = GetState(repositoryPath);

        lock (state.Gate)
        {
            // Only a non-stale entry of the requested type returns at once; a stale or mistyped
            // entry falls through, so the caller waits for a refresh.
            if (state.Entries.TryGetValue(field, out var fresh) &&
                !fresh.IsStale &&
                TryProject<T>(fresh.Value, out var freshValue))
            {
                return Task.FromResult(new RepositoryMetadataSnapshot<T>(
                    freshValue,
                    fresh.CapturedAtUtc,
                    false));
            }

            // A finished task can still sit in InFlight, because the refresh removes it in its
            // finally; the IsCompleted check starts a new load instead of joining such a leftover.
            if (state.InFlight.TryGetValue(field, out var shared) && !shared.IsCompleted)
                return WaitForSharedAsync<T>(state, field, shared, cancellationToken);

            // Example: generation 3 is captured here, and an Invalidate during the load moves it
            // to 4, so the result is dropped and waiters get InvalidOperationException.
            var generation = state.GetGeneration(field);
            // The load is started while the lock is held, so no second caller can start its own
            // load for this field before the task is recorded.
            var task = RunRefreshAsync(state, field, load, generation, repositoryPath);
            state.InFlight[field] = task;
            return WaitForSharedAsync<T>(state, field, task, cancellationToken);
        }
    }

    public void Publish<T>(string repositoryPath, RepositoryMetadataField field, T value)
    {
        var state = GetState(repositoryPath);
        lock (state.Gate)
        {
            var generation = state.NextGeneration(field);
            // The generation bump makes any refresh already running for this field skip storing
            // its result, so it cannot overwrite the published value.
            state.Entries[field] = new FieldEntry(generation, _clock.UtcNow, false, value!);
        }
    }

    public void Invalidate(string repositoryPath, params RepositoryMetadataField[] fields)
    {
        if (fields.Length == 0)
            return;
        var state = GetState(repositoryPath);
        lock (state.Gate)
        {
            foreach (var field in fields)
            {
                // Bumping before removing stops a running refresh from re-inserting a value it
                // loaded before the invalidation.
                state.NextGeneration(field);
                state.Entries.Remove(field);
            }
        }
    }

    public void MarkStale(string repositoryPath, RepositoryMetadataField field)
    {
        var state = GetState(repositoryPath);
        lock (state.Gate)
        {
            // With no entry, or one already stale, the generation is left alone, so a running
            // refresh can still store its result.
            if (!state.Entries.TryGetValue(field, out var entry) || entry.IsStale)
                return;
            var generation = state.NextGeneration(field);
            // The bump here also makes a refresh started before this call discard its result.
            state.Entries[field] = entry with { IsStale = true, Generation = generation };
        }
    }

    public void Forget(string repositoryPath)
        => _states.TryRemove(PathUtilities.Normalize(repositoryPath), out _);

    public long GetGeneration(string repositoryPath, RepositoryMetadataField field)
    {
        var state = GetState(repositoryPath);
        lock (state.Gate)
            return state.GetGeneration(field);
    }

    private RepositoryFieldState GetState(string repositoryPath)
        => _states.GetOrAdd(PathUtilities.Normalize(repositoryPath), _ => new RepositoryFieldState());

    private static async Task<RepositoryMetadataSnapshot<T>> WaitForSharedAsync<T>(
        RepositoryFieldState state,
        RepositoryMetadataField field,
        Task<object?> shared,
        CancellationToken cancellationToken)
    {
        try
        {
            // The caller's token cancels only this caller's wait; the shared load keeps running
            // for the other waiters. If the load faulted, awaiting it rethrows that exception to
            // every waiter.
            if (cancellationToken.CanBeCanceled)
                await shared.WaitAsync(cancellationToken);
            else
                await shared;
        }
        catch (OperationCanceledException)
        {
            throw;
        }

        lock (state.Gate)
        {
            // The value is read from the stored entry, not from the task, which always returns
            // null, so a Publish or MarkStale that ran after the refresh is what the waiter sees.
            if (state.Entries.TryGetValue(field, out var entry) && TryProject<T>(entry.Value, out var value))
                return new RepositoryMetadataSnapshot<T>(value, entry.CapturedAtUtc, entry.IsStale);
        }

        // The refresh completed but its result was invalidated before this caller projected it.
        throw new InvalidOperationException($"The metadata for {field} could not be loaded.");
    }

    private async Task<object?> RunRefreshAsync<T>(
        RepositoryFieldState state,
        RepositoryMetadataField field,
        Func<CancellationToken, Task<T>> load,
        long generationAtStart,
        string repositoryPath)
    {
        try
        {
            // As LocalRead work the load is serialized with other work on this repository.
            // CancellationToken.None keeps one waiter's cancellation from aborting the shared
            // load.
            var result = await _scheduler.RunAsync(
                repositoryPath,
                GitWorkKind.LocalRead,
                token => load(token),
                CancellationToken.None);

            lock (state.Gate)
            {
                if (state.GetGeneration(field) == generationAtStart)
                {
                    var generation = state.NextGeneration(field);
                    state.Entries[field] = new FieldEntry(generation, _clock.UtcNow, false, result!);
                }
            }

            return null;
        }
        catch (Exception)
        {
            lock (state.Gate)
            {
                // Keep the old value, marked stale, when the load fails.
                if (state.Entries.TryGetValue(field, out var previous) &&
                    state.GetGeneration(field) == generationAtStart)
                {
                    var generation = state.NextGeneration(field);
                    state.Entries[field] = previous with { IsStale = true, Generation = generation };
                }
            }

            throw;
        }
        finally
        {
            lock (state.Gate)
            {
                // This runs on both success and failure, so a later call can start a new refresh
                // for the field.
                state.InFlight.Remove(field);
            }
        }
    }

    private static bool TryProject<T>(object? stored, out T value)
    {
        if (stored is T typed)
        {
            value = typed;
            return true;
        }

        value = default!;
        // A null stored value projects only to a type whose default is null: with T = string this
        // returns true and null, with T = int it returns false.
        return stored is null && default(T) is null;
    }

    private sealed class RepositoryFieldState
    {
        public object Gate { get; } = new();
        public Dictionary<RepositoryMetadataField, FieldEntry> Entries { get; } = new();
        public Dictionary<RepositoryMetadataField, Task<object?>> InFlight { get; } = new();
        /// <summary>
        /// Counters outlive entries: Invalidate removes the entry but keeps its counter, so the
        /// value never returns to one a running refresh captured.
        /// </summary>
        public Dictionary<RepositoryMetadataField, long> Generations { get; } = new();

        public long GetGeneration(RepositoryMetadataField field)
            => Generations.TryGetValue(field, out var value) ? value : 0;

        public long NextGeneration(RepositoryMetadataField field)
        {
            var next = GetGeneration(field) + 1;
            Generations[field] = next;
            return next;
        }
    }

    /// <summary>
    /// Value holds the result as object; TryProject or the pattern in TryGet checks its type when
    /// it is read.
    /// </summary>
    private sealed record FieldEntry(long Generation, DateTimeOffset CapturedAtUtc, bool IsStale, object Value);
}
