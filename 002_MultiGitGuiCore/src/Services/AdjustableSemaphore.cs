namespace MultiGitGui.Core.Services;

/// <summary>
/// An async gate whose capacity can change while work runs. Waiters are served first come, first
/// served; lowering the capacity lets running work finish and holds new work until InUse drops
/// below the new capacity.
/// </summary>
public sealed class AdjustableSemaphore
{
    private readonly object _gate = new();
    private readonly LinkedList<TaskCompletionSource<IDisposable>> _waiters = new();
    private int _capacity;
    private int _inUse;

    public AdjustableSemaphore(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
    }

    public int Capacity { get { lock (_gate) return _capacity; } }

    public int InUse { get { lock (_gate) return _inUse; } }

    public int QueueLength { get { lock (_gate) return _waiters.Count; } }

    /// <summary>Waits for a slot; disposing the returned handle gives the slot back.</summary>
    public Task<IDisposable> AcquireAsync(CancellationToken cancellationToken)
    {
        TaskCompletionSource<IDisposable> waiter;
        LinkedListNode<TaskCompletionSource<IDisposable>> node;
        lock (_gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_waiters.Count == 0 && _inUse < _capacity)
            {
                _inUse++;
                return Task.FromResult<IDisposable>(new Releaser(this));
            }

            waiter = new TaskCompletionSource<IDisposable>(TaskCreationOptions.RunContinuationsAsynchronously);
            node = _waiters.AddLast(waiter);
        }

        if (cancellationToken.CanBeCanceled)
        {
            var registration = cancellationToken.Register(() =>
            {
                lock (_gate)
                {
                    // A waiter already granted a slot keeps it; only a queued one is withdrawn.
                    if (node.List is null)
                        return;
                    _waiters.Remove(node);
                }
                waiter.TrySetCanceled(cancellationToken);
            });
            _ = waiter.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        }

        return waiter.Task;
    }

    /// <summary>Sets a new capacity (at least 1); a raise starts queued work at once.</summary>
    public void SetCapacity(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        lock (_gate)
        {
            _capacity = capacity;
            GrantWaiters();
        }
    }

    private void Release()
    {
        lock (_gate)
        {
            _inUse--;
            GrantWaiters();
        }
    }

    private void GrantWaiters()
    {
        while (_inUse < _capacity && _waiters.First is { } first)
        {
            _waiters.RemoveFirst();
            _inUse++;
            first.Value.TrySetResult(new Releaser(this));
        }
    }

    private sealed class Releaser(AdjustableSemaphore owner) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                owner.Release();
        }
    }
}
