namespace MultiGitGui.Core.Services;

public sealed class Debouncer(IAppClock clock, TimeSpan interval)
{
    private readonly IAppClock _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    private readonly TimeSpan _interval = interval > TimeSpan.Zero
        ? interval
        : throw new ArgumentOutOfRangeException(nameof(interval));

    private CancellationTokenSource? _pending;

    /// <summary>
    /// Requests a pending action, cancelling the prior request. The cancelled task
    /// never completes with an exception; it simply stops without running the action.
    /// </summary>
    public void Schedule(Func<Task> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Cancelling the previous source makes its delay throw, which RunAsync swallows. Only the
        // most recent Schedule can reach its action.
        _pending?.Cancel();
        _pending?.Dispose();

        var pending = new CancellationTokenSource();
        _pending = pending;
        // The call is fire-and-forget. Cancellation is caught inside RunAsync, and any other
        // exception from the action stays on the discarded task.
        _ = RunAsync(action, pending);
    }

    public void Cancel()
    {
        _pending?.Cancel();
        _pending?.Dispose();
        _pending = null;
    }

    private async Task RunAsync(Func<Task> action, CancellationTokenSource pending)
    {
        try
        {
            // The token is used only for the delay. Once the action starts, a later Schedule or
            // Cancel does not stop it.
            await _clock.DelayAsync(_interval, pending.Token);

            // If cancellation raced the blocking delay (delay may complete cooperatively
            // at the same moment), bail out rather than running a stale action.
            if (pending.IsCancellationRequested)
            {
                return;
            }

            await action();
        }
        catch (OperationCanceledException)
        {
            // Superseded or cancelled before the delay elapsed; swallow.
        }
        finally
        {
            // A newer Schedule may already own _pending. Clearing it only when it is still ours
            // avoids dropping the newer request.
            if (ReferenceEquals(_pending, pending))
            {
                _pending = null;
            }
        }
    }
}
