using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.Services;

/// <summary>The most recently completed batch operation and its frozen command
/// transcripts.</summary>
public sealed record LastOperationRecord
{
    public BatchSummary? Summary { get; init; }
    public required TranscriptSnapshot Transcripts { get; init; }
}

/// <summary>Holds the latest <see cref="LastOperationRecord"/> for the lifetime of
/// the process. Stored by the coordinator.</summary>
public sealed partial class LastOperationRecordStore : ObservableObject
{
    [ObservableProperty]
    private LastOperationRecord? _current;

    /// <summary>
    /// Replaces the whole record. Earlier records are not kept.
    /// </summary>
    public void Store(LastOperationRecord record) => Current = record;
}

/// <summary>
/// Single-operation gate: while <see cref="IsRunning"/> no other operation may start.
/// <para>
/// Progress goes to a toast (<see cref="ToastService"/>): a determinate one
/// filling as repositories complete, or an indeterminate one for operations without
/// countable targets.
/// </para>
/// </summary>
public sealed partial class OperationCoordinator : ObservableObject, IDisposable
{
    private readonly IDialogService _dialogs;
    private readonly IOperationLog _log;
    private readonly ILocalizationService _localization;
    private readonly ToastService _toasts;
    private readonly IOperationTranscriptRecorder _transcript;
    private readonly LastOperationRecordStore _lastOperation;
    private readonly ITargetedRefresh _targeted;
    /// <summary>
    /// Count 1, maximum 1: at most one operation holds it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _disposed;
    private CancellationTokenSource? _cancellation;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private string? _currentOperation;

    /// <summary>Targets processed so far (cached results included), for the "(2/5)" title.</summary>
    [ObservableProperty]
    private int _completedCount;

    /// <summary>Targets in the current batch, or 0 while an indeterminate operation runs.</summary>
    [ObservableProperty]
    private int _totalCount;

    public OperationCoordinator(
        IDialogService dialogs,
        IOperationLog log,
        ILocalizationService localization,
        ToastService toasts,
        IOperationTranscriptRecorder transcript,
        LastOperationRecordStore lastOperation,
        ITargetedRefresh targeted)
    {
        _dialogs = dialogs;
        _log = log;
        _localization = localization;
        _toasts = toasts;
        _transcript = transcript;
        _lastOperation = lastOperation;
        _targeted = targeted;
    }

    public void Dispose()
    {
        // Repeated calls are ignored, so the gate is disposed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _gate.Dispose();
    }

    /// <summary>
    /// Receives every per-target update reported by batches run through <see cref="RunAsync"/>.
    /// </summary>
    public Action<BatchItemUpdate>? ItemObserver { get; set; }

    /// <summary>
    /// False once a cancel has been requested, so the cancel control disables after one click.
    /// </summary>
    public bool CanCancel => IsRunning && _cancellation is { IsCancellationRequested: false };

    public void Cancel()
    {
        // Read once, because EndOperation may set the field to null between the check and the
        // call.
        var cancellation = _cancellation;
        if (cancellation is null || cancellation.IsCancellationRequested)
        {
            return;
        }

        _log.Information($"{CurrentOperation}: cancellation requested.");
        cancellation.Cancel();
        // CanCancel is computed, so its change must be raised by hand. The same applies in
        // TryBeginAsync and EndOperation.
        OnPropertyChanged(nameof(CanCancel));
    }

    /// <summary>Runs a batch inside the gate, with a determinate toast showing progress.</summary>
    public async Task<BatchSummary?> RunAsync(
        string operationName,
        int targetCount,
        Func<IProgress<BatchItemUpdate>, CancellationToken, Task<BatchSummary>> action,
        bool showSummary = true)
    {
        // An empty batch has nothing to fill a bar with: give it an indeterminate one.
        var summary = await RunGuardedAsync(
            operationName,
            targetCount,
            indeterminate: targetCount <= 0,
            busyDialog: true,
            async (toast, token) =>
            {
                var summary = await RunWithProgressAsync(toast, targetCount, action, token);
                CompleteBatchToast(toast, operationName, summary, showSummary);
                return summary;
            });

        if (summary is not null)
        {
            // One read probe per distinct touched repository, after the gate has released.
            var touched = summary.Items
                .Where(i => i.State != RepositoryOperationState.Skipped)
                .Select(i => i.Target.RepositoryPath)
                .Distinct(global::MultiGitGui.Core.PathUtilities.PathComparer)
                .ToList();
            if (touched.Count > 0)
            {
                // This runs after the gate is released, so the refresh never counts as part of the
                // operation. It gets no token because the operation's token source is already
                // disposed. A null summary (busy, canceled or failed) refreshes nothing.
                await _targeted.RunAsync(touched, default);
            }
        }

        return summary;
    }

    /// <summary>Runs one mutating git command under the same gate.</summary>
    public async Task<bool> RunSingleAsync(
        string operationName,
        Func<CancellationToken, Task<Core.Git.GitCommandResult>> action,
        IReadOnlyList<string>? targetedRefreshPaths = null)
    {
        var workStarted = false;
        var succeeded = await RunGuardedAsync(
            operationName,
            1,
            indeterminate: true,
            busyDialog: false,
            async (toast, token) =>
            {
                workStarted = true;
                var result = await action(token);
                if (!result.Succeeded)
                {
                    toast.CompleteError(_localization.Format("ToastSingleFailed", operationName), reveal: null);
                    // A failed result is returned, not thrown, so RunGuardedAsync stores no
                    // last-operation record for it. The dialog is awaited while the gate is still
                    // held.
                    await _dialogs.ShowMessageAsync(_localization.Get("Error"), result.FailureSummary);
                    return false;
                }

                toast.CompleteSuccess(_localization.Format("ToastSingleSucceeded", operationName), reveal: null);
                return true;
            });

        // workStarted stays false when the gate was busy, so nothing is refreshed then. An action
        // that threw still set it, so its paths are refreshed.
        if (workStarted && targetedRefreshPaths is not null && targetedRefreshPaths.Count > 0)
        {
            // Include failed commands too: partial on-disk changes are still observable.
            var paths = targetedRefreshPaths
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(global::MultiGitGui.Core.PathUtilities.Normalize)
                .Where(p => p.Length > 0)
                .Distinct(global::MultiGitGui.Core.PathUtilities.PathComparer)
                .ToList();
            if (paths.Count > 0)
            {
                await _targeted.RunAsync(paths, default);
            }
        }

        return succeeded;
    }

    /// <summary>Runs one mutating git command for one repository and refreshes it afterwards.</summary>
    public Task<bool> RunSingleAsync(
        string operationName,
        Func<CancellationToken, Task<Core.Git.GitCommandResult>> action,
        string targetedRefreshPath)
        => RunSingleAsync(operationName, action, [targetedRefreshPath]);

    /// <summary>
    /// Runs an out-of-process flow under the coordinator's single-operation gate.
    /// The action gets a toast it drives itself.
    /// </summary>
    public async Task<TOut?> RunExternalAsync<TOut>(
        string operationName,
        int totalCount,
        bool indeterminate,
        Func<IToastHandle, CancellationToken, Task<TOut>> action,
        bool busyDialog = true)
    {
        if (!await TryBeginAsync(operationName, totalCount, busyDialog))
        {
            return default;
        }

        IToastHandle? toast = null;
        try
        {
            toast = _toasts.BeginProgress(operationName, totalCount, indeterminate, Cancel);
            // Non-null here because TryBeginAsync set it and the gate is held until EndOperation.
            return await action(toast, _cancellation!.Token);
        }
        catch (OperationCanceledException)
        {
            toast?.Dismiss();
            return default;
        }
        catch (Exception exception)
        {
            toast?.Dismiss();
            _log.Error($"{operationName} failed: {exception.Message}");
            // The dialog is awaited before the finally runs, so the gate stays held until this
            // call returns.
            await _dialogs.ShowMessageAsync(_localization.Get("Error"), exception.Message);
            return default;
        }
        finally
        {
            EndOperation();
        }
    }

    /// <summary>
    /// Progress report shape for external flows: terminal ticks fill the bar,
    /// other updates refresh the detail line.
    /// </summary>
    public sealed record ExternalProgressUpdate
    {
        public required string DisplayName { get; init; }
        /// <summary>Stable identity used to count a terminal tick once; falls back to
        /// <see cref="DisplayName"/> when absent.</summary>
        public string? ProgressKey { get; init; }
        public bool ProgressOnly { get; init; }
        public bool IsTerminal { get; init; }
        public bool IsSuccess { get; init; }
        public bool IsFailed { get; init; }
        public bool IsSkipped { get; init; }
    }

    private sealed class ExternalUiProgress(Action<ExternalProgressUpdate> onReport)
        : IProgress<ExternalProgressUpdate>
    {
        /// <summary>
        /// Posting to the UI thread keeps the counters in the handler below on one thread, so they
        /// need no locking.
        /// </summary>
        public void Report(ExternalProgressUpdate value) => UiThread.Post(() => onReport(value));
    }

    public async Task<T> RunExternalWithProgressAsync<T>(
        IToastHandle toast,
        int targetCount,
        Func<IProgress<ExternalProgressUpdate>, CancellationToken, Task<T>> action,
        CancellationToken token)
    {
        // Ordinal keys, unlike the path comparer used for batches, because these keys are display
        // names or caller keys, not paths.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var succeeded = 0;
        var failed = 0;
        var skipped = 0;
        var progress = new ExternalUiProgress(update =>
        {
            // Dedupe on the update's stable key (see ExternalProgressUpdate.ProgressKey).
            var key = update.ProgressKey ?? update.DisplayName;
            if (update.ProgressOnly)
            {
                if (seen.Add(key))
                {
                    CompletedCount++;
                    toast.Report(CompletedCount, succeeded, failed, skipped);
                }
                toast.ReportDetail(_localization.Format("ToastProcessing", update.DisplayName));
                return;
            }

            if (update.IsTerminal)
            {
                // A key already counted by a progress-only update is not counted again, and its
                // outcome is not tallied.
                if (seen.Add(key))
                {
                    CompletedCount++;
                    // Flags are checked in order, so success wins if several are set. A terminal
                    // update with none set still advances the bar.
                    if (update.IsSuccess)
                    {
                        succeeded++;
                    }
                    else if (update.IsFailed)
                    {
                        failed++;
                    }
                    else if (update.IsSkipped)
                    {
                        skipped++;
                    }
                    toast.Report(CompletedCount, succeeded, failed, skipped);
                }
            }
            else
            {
                toast.ReportDetail(_localization.Format("ToastProcessing", update.DisplayName));
            }
        });
        return await action(progress, token);
    }

    private async Task<TOut?> RunGuardedAsync<TOut>(
        string operationName,
        int totalCount,
        bool indeterminate,
        bool busyDialog,
        Func<IToastHandle, CancellationToken, Task<TOut>> action)
    {
        if (!await TryBeginAsync(operationName, totalCount, busyDialog))
        {
            return default;
        }

        IToastHandle? toast = null;
        TranscriptSnapshot? snapshot = null;
        try
        {
            toast = _toasts.BeginProgress(operationName, totalCount, indeterminate, Cancel);
            using (_transcript.BeginOperation())
            {
                try
                {
                    // The inner finally runs before the catches below, so a thrown exception
                    // already has its snapshot.
                    return await action(toast, _cancellation!.Token);
                }
                finally
                {
                    // Captured on every path, so even a failed operation keeps its trace.
                    snapshot = _transcript.Freeze();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation stores no record and shows no dialog. The toast is removed.
            toast?.Dismiss();
            return default;
        }
        catch (Exception exception)
        {
            toast?.Dismiss();
            _log.Error($"{operationName} failed: {exception.Message}");
            // Keep the failed run's transcript as the last operation.
            _lastOperation.Store(new LastOperationRecord { Transcripts = snapshot ?? _transcript.Freeze() });
            await _dialogs.ShowMessageAsync(_localization.Get("Error"), exception.Message);
            return default;
        }
        finally
        {
            EndOperation();
        }
    }

    private async Task<bool> TryBeginAsync(string operationName, int totalCount, bool busyDialog)
    {
        // A zero timeout makes this a try-only check: a second request fails at once instead of
        // waiting. The busy message names the running operation and falls back to the requested
        // name.
        if (!await _gate.WaitAsync(0))
        {
            if (busyDialog)
            {
                await _dialogs.ShowMessageAsync(
                    _localization.Get("AppTitle"),
                    _localization.Format("StatusRunning", CurrentOperation ?? operationName),
                    false);
            }

            return false;
        }

        // A new source per operation, so a cancel from an earlier run cannot reach this one.
        _cancellation = new CancellationTokenSource();
        CurrentOperation = operationName;
        TotalCount = totalCount;
        CompletedCount = 0;
        IsRunning = true;
        OnPropertyChanged(nameof(CanCancel));
        return true;
    }

    private void EndOperation()
    {
        _cancellation?.Dispose();
        _cancellation = null;
        IsRunning = false;
        CurrentOperation = null;
        CompletedCount = 0;
        TotalCount = 0;
        OnPropertyChanged(nameof(CanCancel));
        // Released last, after every field is reset, so an operation that starts right away cannot
        // have its new token source and counters cleared or disposed by this reset.
        _gate.Release();
    }

    // Counts each progress key once, so repeated updates for one repository do not
    // advance the bar twice.
    private async Task<BatchSummary> RunWithProgressAsync(
        IToastHandle toast,
        int targetCount,
        Func<IProgress<BatchItemUpdate>, CancellationToken, Task<BatchSummary>> action,
        CancellationToken token)
    {
        // The shared path comparer makes differently spelled aliases of one path count once.
        var seen = new HashSet<string>(global::MultiGitGui.Core.PathUtilities.PathComparer);
        var succeeded = 0;
        var failed = 0;
        var skipped = 0;
        var progress = new UiThreadProgress(update =>
        {
            var key = update.ProgressKey ?? update.Target.RepositoryPath;

            // A progress-only update advances the bar once per key but leaves the
            // outcome tallies alone.
            if (update.ProgressOnly)
            {
                if (seen.Add(key))
                {
                    CompletedCount++;
                    toast.Report(CompletedCount, succeeded, failed, skipped);
                }
                toast.ReportDetail(_localization.Format("ToastProcessing", update.Target.RepositoryName));
                // Returning here keeps progress-only updates from reaching ItemObserver.
                return;
            }

            if (update.State.IsTerminal())
            {
                if (seen.Add(key))
                {
                    CompletedCount++;
                    // Any other terminal state advances the bar without adding to a tally.
                    switch (update.State)
                    {
                        case RepositoryOperationState.Success:
                            succeeded++;
                            break;
                        case RepositoryOperationState.Failed:
                            failed++;
                            break;
                        case RepositoryOperationState.Skipped:
                            skipped++;
                            break;
                    }
                    toast.Report(CompletedCount, succeeded, failed, skipped);
                }
            }
            else
            {
                toast.ReportDetail(_localization.Format("ToastProcessing", update.Target.RepositoryName));
            }

            // Repeated updates leave the bar alone, but the observer still sees every one.
            ItemObserver?.Invoke(update);
        });
        return await action(progress, token);
    }

    /// <summary>
    /// Resolves the determinate toast into one of its terminal states, each with a
    /// link that reopens the summary dialog.
    /// </summary>
    private void CompleteBatchToast(
        IToastHandle toast,
        string operationName,
        BatchSummary summary,
        bool showSummary)
    {
        // With no summary, nothing is stored and the previous record stays current.
        if (!showSummary)
        {
            toast.Dismiss();
            return;
        }

        // A fresh operation replaces the stored record.
        var record = new LastOperationRecord { Summary = summary, Transcripts = _transcript.Freeze() };
        _lastOperation.Store(record);

        // The order sets precedence. A canceled batch with failures shows the error toast. The
        // count adds both kinds: 2 failed and 1 needing attention shows 3.
        if (summary.HasProblems)
        {
            toast.CompleteError(
                _localization.Format("ToastBatchProblems", operationName, summary.FailedCount + summary.NeedsAttentionCount),
                () => _ = _dialogs.ShowSummaryAsync(record));
        }
        else if (summary.WasCanceled)
        {
            toast.CompleteWarning(
                _localization.Format("ToastBatchCanceled", operationName),
                () => _ = _dialogs.ShowSummaryAsync(record),
                autoDismiss: true);
        }
        else if (summary.SkippedCount > 0)
        {
            toast.CompleteWarning(
                _localization.Format("ToastBatchSkipped", operationName, summary.SkippedCount),
                () => _ = _dialogs.ShowSummaryAsync(record),
                autoDismiss: false);
        }
        else
        {
            toast.CompleteSuccess(
                _localization.Format("ToastBatchSuccess", operationName, summary.Items.Length),
                () => _ = _dialogs.ShowSummaryAsync(record));
        }
    }

    private sealed class UiThreadProgress(Action<BatchItemUpdate> onReport)
        : IProgress<BatchItemUpdate>
    {
        public void Report(BatchItemUpdate value) => UiThread.Post(() => onReport(value));
    }
}
