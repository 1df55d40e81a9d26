/*
 * Keeps an observable list of toast notifications and manages each toast's lifetime. Plain toasts
 * come from Show, and progress toasts come from BeginProgress, which returns a handle that later
 * reports progress and completes the toast. A finished toast is auto-dismissed on a timer, which
 * is paused while the pointer is over it and is not used for persistent toasts. Closing is
 * two-step: the toast is first marked IsClosing, and it is removed on the UI dispatcher 160 ms
 * later. All item state and the Items list are changed under _gate, and Dispose cancels every
 * pending timer through _lifetime.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Services;

namespace MultiGitGui.App.Services;

public sealed class ToastService : ObservableObject, IDisposable
{
    /// <summary>
    /// Used for the first timer of a plain toast, for the timer of a progress toast that completes
    /// non-persistently, and again in full each time the pointer leaves a toast.
    /// </summary>
    private static readonly TimeSpan VisibleDuration = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan CloseDuration = TimeSpan.FromMilliseconds(160);
    /// <summary>
    /// Only non-running toasts count toward this limit, so progress toasts are never evicted and
    /// can push the visible total above four.
    /// </summary>
    private const int MaxVisible = 4;
    private readonly IAppClock _clock;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Guards Items and every mutable toast field. Monitor locks are reentrant, so BeginClose can
    /// be called while AutoDismissAsync already holds the lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Parent of every per-toast dismissal source and the token for every close delay, so
    /// cancelling it in Dispose stops all pending timers at once.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _disposed;

    public ObservableCollection<ToastItemViewModel> Items { get; } = new();

    public ToastService(IAppClock clock, IUiDispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(dispatcher);
        _clock = clock;
        _dispatcher = dispatcher;
    }

    /// <summary>
    /// A running toast gets no auto-dismiss timer and is not evicted. It stays until the returned
    /// handle completes or dismisses it, or until the user dismisses it.
    /// </summary>
    public IToastHandle BeginProgress(string operation, int total, bool indeterminate, Action? onCancel)
    {
        ArgumentNullException.ThrowIfNull(operation);
        var item = new ToastItemViewModel(operation, ToastKind.Running, onCancel)
        {
            Total = total,
            IsIndeterminate = indeterminate
        };
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            Bind(item);
            Items.Add(item);
        }
        return new ToastHandle(item, this);
    }

    public void Show(string message, ToastKind kind = ToastKind.Success, TimeSpan? duration = null)
    {
        var item = new ToastItemViewModel(message, kind, null);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            Bind(item);
            Items.Add(item);
            // Eviction runs after the add, so the new toast is counted and is never the one
            // removed unless it is the only candidate.
            EvictIfNeeded();
        }
        // Runs outside the lock because ScheduleAutoDismiss takes the lock itself and checks again
        // whether the item is still eligible.
        ScheduleAutoDismiss(item, duration ?? VisibleDuration);
    }

    private void Bind(ToastItemViewModel item)
    {
        // Lets the view's dismiss action and hover changes reach the service without the item
        // holding a reference to it.
        item.BindServiceCallbacks(() => Dismiss(item), isOver => OnPointerOverChanged(item, isOver));
    }

    internal void ReportProgress(
        ToastItemViewModel item,
        int completed,
        int succeeded,
        int failed,
        int skipped,
        string? detail)
    {
        lock (_gate)
        {
            // Updates that arrive after disposal, after closing has begun, or after the item has
            // been evicted are silently dropped.
            if (_disposed || item.IsClosing || !Items.Contains(item)) return;
            item.Completed = completed;
            item.SucceededCount = succeeded;
            item.FailedCount = failed;
            item.SkippedCount = skipped;
            if (detail is not null) item.Detail = detail;
        }
    }

    internal void ReportDetail(ToastItemViewModel item, string? detail)
    {
        lock (_gate)
        {
            // Unlike ReportProgress, this also requires the toast to still be running, so a
            // completed toast keeps its final detail text.
            if (_disposed || item.IsClosing || !item.IsRunning || !Items.Contains(item)) return;
            item.Detail = detail;
        }
    }

    internal void ReportPhaseProgress(ToastItemViewModel item, string operation, int total)
    {
        lock (_gate)
        {
            // A new phase restarts the counters from zero against the new total and clears the old
            // detail.
            if (_disposed || item.IsClosing || !item.IsRunning || !Items.Contains(item)) return;
            item.Message = operation;
            item.Total = total;
            item.Completed = 0;
            item.SucceededCount = 0;
            item.FailedCount = 0;
            item.SkippedCount = 0;
            item.Detail = null;
        }
    }

    internal void Complete(
        ToastItemViewModel item,
        ToastKind kind,
        string message,
        Action? onOpenDetails,
        bool persistent)
    {
        lock (_gate)
        {
            if (_disposed || item.IsClosing || !Items.Contains(item)) return;
            item.SetOpenDetails(onOpenDetails);
            // When a details action exists, the detail line becomes the localized "view details"
            // label; otherwise any leftover progress detail is cleared.
            item.Detail = onOpenDetails is null ? null : MultiGitGui.Ui.Localization.Loc.Get("ToastViewDetails");
            item.Message = message;
            item.Kind = kind;
            item.IsPersistent = persistent;
        }
        // Error results and warnings completed with autoDismiss false are persistent and stay
        // until they are dismissed.
        if (!persistent) ScheduleAutoDismiss(item, VisibleDuration);
    }

    internal void Dismiss(ToastItemViewModel item)
    {
        lock (_gate)
        {
            // The lock is released before BeginClose, which repeats the IsClosing check, so two
            // concurrent dismissals start only one close.
            if (_disposed || item.IsClosing || !Items.Contains(item)) return;
        }
        BeginClose(item);
    }

    public void DismissLatest()
    {
        ToastItemViewModel? latest;
        lock (_gate)
        {
            if (_disposed) return;
            // Picks the newest finished toast, so Escape-style dismissal never closes a running
            // progress toast.
            latest = Items.LastOrDefault(item => !item.IsClosing && !item.IsRunning);
        }
        if (latest is not null) Dismiss(latest);
    }

    private void ScheduleAutoDismiss(ToastItemViewModel item, TimeSpan delay)
    {
        lock (_gate)
        {
            // Any earlier timer is cancelled first, so each toast has at most one live dismissal
            // source.
            if (_disposed || item.IsClosing || item.IsRunning || item.IsPersistent || item.IsPointerOver || !Items.Contains(item)) return;
            CancelDismissal(item);
            var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            item.DismissalCts = cts;
            // Fire-and-forget: cancellation ends the task quietly, and everything else it does
            // happens under the lock.
            _ = AutoDismissAsync(item, cts, delay);
        }
    }

    private async Task AutoDismissAsync(ToastItemViewModel item, CancellationTokenSource cts, TimeSpan delay)
    {
        try
        {
            await _clock.DelayAsync(delay, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        lock (_gate)
        {
            // Checks again after the delay, because hover, a close or an eviction may have
            // happened while it was waiting.
            if (_disposed || item.IsClosing || item.IsPointerOver || !Items.Contains(item)) return;
            // Disposes this task's own source and clears DismissalCts before closing.
            CancelDismissal(item);
            BeginClose(item);
        }
    }

    private void OnPointerOverChanged(ToastItemViewModel item, bool isOver)
    {
        if (isOver)
        {
            lock (_gate) CancelDismissal(item);
            return;
        }
        // Leaving the toast restarts a full four-second timer rather than resuming the remaining
        // time.
        ScheduleAutoDismiss(item, VisibleDuration);
    }

    private static void CancelDismissal(ToastItemViewModel item)
    {
        var cts = item.DismissalCts;
        // Clears the field before cancelling, so the item never points to a source that is already
        // disposed.
        item.DismissalCts = null;
        cts?.Cancel();
        cts?.Dispose();
    }

    private void EvictIfNeeded()
    {
        // Example: with five finished toasts where the oldest is persistent, the second-oldest is
        // removed. If all five are persistent, the oldest is removed. Eviction removes the toast
        // at once, without the closing delay.
        while (Items.Count(item => !item.IsRunning) > MaxVisible)
        {
            var evictionCandidate = Items.FirstOrDefault(item => !item.IsRunning && !item.IsPersistent)
                ?? Items.FirstOrDefault(item => !item.IsRunning);
            if (evictionCandidate is null) break;
            CancelDismissal(evictionCandidate);
            Items.Remove(evictionCandidate);
        }
    }

    private void BeginClose(ToastItemViewModel item)
    {
        lock (_gate)
        {
            if (_disposed || item.IsClosing) return;
            // Setting IsClosing first makes every report, completion and new timer request for
            // this toast a no-op.
            item.IsClosing = true;
            CancelDismissal(item);
            _ = CloseAfterAsync(item, _lifetime.Token);
        }
    }

    private async Task CloseAfterAsync(ToastItemViewModel item, CancellationToken cancellationToken)
    {
        try
        {
            // Waits for CloseDuration; cancellation of _lifetime during Dispose abandons the
            // removal.
            await _clock.DelayAsync(CloseDuration, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        lock (_gate)
        {
            if (_disposed || cancellationToken.IsCancellationRequested) return;
            // Removal is posted to the UI dispatcher, and the posted callback checks _disposed
            // again because disposal can happen before it runs.
            _dispatcher.Post(() =>
            {
                lock (_gate)
                {
                    if (!_disposed) Items.Remove(item);
                }
            });
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Cancels only the per-toast timers; pending close delays are stopped by cancelling
            // _lifetime below, and Items is left as it is.
            foreach (var item in Items) CancelDismissal(item);
        }
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Forwards every call to the service with its own toast item, so updates after disposal or
    /// closing are dropped by the service's checks.
    /// </summary>
    private sealed class ToastHandle : IToastHandle
    {
        private readonly ToastItemViewModel _item;
        private readonly ToastService _service;

        public ToastHandle(ToastItemViewModel item, ToastService service)
        {
            _item = item;
            _service = service;
        }

        public void Report(int completed, int succeeded, int failed, int skipped, string? detail = null)
        {
            _service.ReportProgress(_item, completed, succeeded, failed, skipped, detail);
        }

        public void ReportDetail(string? detail) => _service.ReportDetail(_item, detail);
        public void ReportPhase(string operation, int total) => _service.ReportPhaseProgress(_item, operation, total);
        public void CompleteSuccess(string message, Action? onOpenDetails = null)
            => _service.Complete(_item, ToastKind.Success, message, onOpenDetails, false);
        /// <summary>
        /// autoDismiss is the inverse of persistent; leaving the default of true makes the warning
        /// close on the normal timer.
        /// </summary>
        public void CompleteWarning(string message, Action? onOpenDetails = null, bool autoDismiss = true)
            => _service.Complete(_item, ToastKind.Warning, message, onOpenDetails, persistent: !autoDismiss);
        /// <summary>
        /// Errors always stay visible until they are dismissed.
        /// </summary>
        public void CompleteError(string message, Action? onOpenDetails = null)
            => _service.Complete(_item, ToastKind.Error, message, onOpenDetails, persistent: true);
        public void Dismiss() => _service.Dismiss(_item);
    }
}
