/*
 * Runs Git work so that only one operation per repository executes at a time, while separate local
 * and network pools bound how many run across all repositories. A call resolves a serialization
 * key, takes that key's single-slot semaphore, then takes a slot from the pool chosen by the work
 * kind, and releases both when the work ends. Pool capacities come from the settings store and are
 * resized whenever its Changed event fires. ForgetRepositoryAsync drops an idle repository gate,
 * and RunAsync retries when the gate it waited on was dropped.
 */
using System.Collections.Concurrent;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Core.Services;

/// <summary>Diagnostic snapshot of scheduler capacity and queue pressure.</summary>
public sealed record SchedulerSnapshot(
    int LocalCapacity,
    int LocalInUse,
    int LocalQueued,
    int NetworkCapacity,
    int NetworkInUse,
    int NetworkQueued);

/// <summary>
/// Centralizes repository-scoped Git serialization and resizable local/network concurrency
/// limits.
/// </summary>
public sealed class RepositoryOperationScheduler : IRepositoryOperationScheduler, IDisposable
{
    private readonly IRepositoryIdentityService _identities;
    private readonly ISettingsStore _settings;
    private readonly AdjustableSemaphore _localGate;
    private readonly AdjustableSemaphore _networkGate;
    /// <summary>
    /// Keys are compared ordinally because ResolveKeyAsync already upper-cases them on
    /// case-insensitive file systems.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _repositoryGates =
        new(StringComparer.Ordinal);

    public RepositoryOperationScheduler(IRepositoryIdentityService identities, ISettingsStore settings)
    {
        _identities = identities;
        _settings = settings;
        var options = settings.Current.Concurrency;
        _localGate = new AdjustableSemaphore(ConcurrencyDefaults.ResolveLocal(options.LocalParallelism));
        _networkGate = new AdjustableSemaphore(ConcurrencyDefaults.ResolveNetwork(options.NetworkParallelism));
        // The handler is removed in Dispose, so settings changes resize the pools until then.
        settings.Changed += OnSettingsChanged;
    }

    private void OnSettingsChanged(object? sender, AppSettings settings)
    {
        _localGate.SetCapacity(ConcurrencyDefaults.ResolveLocal(settings.Concurrency.LocalParallelism));
        _networkGate.SetCapacity(ConcurrencyDefaults.ResolveNetwork(settings.Concurrency.NetworkParallelism));
    }

    public async Task<T> RunAsync<T>(
        string repositoryPath,
        GitWorkKind kind,
        Func<CancellationToken, Task<T>> work,
        CancellationToken cancellationToken)
    {
        var repositoryKey = await ResolveKeyAsync(repositoryPath, cancellationToken);

        while (true)
        {
            // Callers with the same key get the same instance from GetOrAdd, even if another
            // caller created it.
            var repositoryGate = _repositoryGates.GetOrAdd(repositoryKey, _ => new SemaphoreSlim(1, 1));
            await repositoryGate.WaitAsync(cancellationToken);

            // A concurrent ForgetRepositoryAsync may have retired this gate before we acquired its
            // semaphore. Work completed against a retired gate would not exclude a new gate for the
            // same repository, so discard it and acquire the current gate instead.
            if (!_repositoryGates.TryGetValue(repositoryKey, out var currentGate) ||
                !ReferenceEquals(currentGate, repositoryGate))
            {
                repositoryGate.Release();
                continue;
            }

            try
            {
                // The pool slot is taken after the repository gate, so work queued behind a busy
                // repository holds no local or network slot while it waits.
                using var _ = await GateFor(kind).AcquireAsync(cancellationToken);
                return await work(cancellationToken);
            }
            finally
            {
                repositoryGate.Release();
            }
        }
    }

    public async Task RunAsync(
        string repositoryPath,
        GitWorkKind kind,
        Func<CancellationToken, Task> work,
        CancellationToken cancellationToken)
    {
        // Wraps untyped work so it uses the generic path, with null as the unused result.
        await RunAsync<object?>(repositoryPath, kind, async token =>
        {
            await work(token);
            return null;
        }, cancellationToken);
    }

    public async Task<T> RunUnscopedAsync<T>(
        GitWorkKind kind,
        Func<CancellationToken, Task<T>> work,
        CancellationToken cancellationToken)
    {
        // Unscoped work takes only the global bucket, not a repository gate.
        using var _ = await GateFor(kind).AcquireAsync(cancellationToken);
        return await work(cancellationToken);
    }

    private async Task<string> ResolveKeyAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        try
        {
            var identity = await _identities.GetAsync(repositoryPath, cancellationToken);
            // An invalid identity or an empty key falls through to the path-based key, as does any
            // exception other than cancellation.
            if (identity.IsValid && identity.SerializationKey.Length > 0)
                return identity.SerializationKey;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // The ordinary path below is a best-effort fallback if identity discovery fails.
        }

        var normalized = PathUtilities.Normalize(repositoryPath);
        // Upper-casing on a case-insensitive file system makes, for example, /src/Repo and
        // /src/repo share one gate.
        return PathUtilities.IsCaseInsensitiveFileSystem ? normalized.ToUpperInvariant() : normalized;
    }

    public async Task ForgetRepositoryAsync(string repositoryPath, CancellationToken cancellationToken = default)
    {
        var key = await ResolveKeyAsync(repositoryPath, cancellationToken);
        // A CurrentCount of 1 means no caller holds the gate. The key/value overload removes the
        // entry only while this same instance is still mapped, so a gate created after the lookup
        // stays in place.
        if (_repositoryGates.TryGetValue(key, out var gate) && gate.CurrentCount == 1)
            _repositoryGates.TryRemove(KeyValuePair.Create(key, gate));
    }

    internal int RepositoryGateCount => _repositoryGates.Count;

    private AdjustableSemaphore GateFor(GitWorkKind kind)
        => kind == GitWorkKind.Network ? _networkGate : _localGate;

    public SchedulerSnapshot GetSnapshot() => new(
        _localGate.Capacity,
        _localGate.InUse,
        _localGate.QueueLength,
        _networkGate.Capacity,
        _networkGate.InUse,
        _networkGate.QueueLength);

    public void Dispose()
    {
        // The handler is removed first so a settings change no longer resizes the pools; the two
        // pools themselves are not disposed here.
        _settings.Changed -= OnSettingsChanged;
        foreach (var gate in _repositoryGates.Values)
            gate.Dispose();
        _repositoryGates.Clear();
    }
}
