using MultiGitGui.App.ViewModels;
using MultiGitGui.Core;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.Services;

/// <summary>
/// The toast-owning driver for a manual refresh or a repository import. One toast covers both
/// phases: it is a determinate progress bar through the refresh and the fetch that follows it,
/// and morphs into a result toast when the batch goes quiet.
///
/// <para>
/// Scope is the exact set of rows the caller refreshes, keyed by path for the fetch phase, never
/// the session's whole pending set.
/// </para>
/// </summary>
public sealed class RefreshSession : IRefreshSession
{
    private readonly ToastService _toasts;
    private readonly ILocalizationService _localization;
    private readonly RefreshCoordinator _refresh;
    private readonly IBackgroundFetchService _backgroundFetch;
    private readonly IRepositoryActivity _activity;
    private readonly IUiDispatcher _ui;
    private readonly IAppClock _clock;
    private readonly ISettingsStore _settings;
    private readonly IOperationLog _log;

    public RefreshSession(
        ToastService toasts,
        ILocalizationService localization,
        RefreshCoordinator refresh,
        IBackgroundFetchService backgroundFetch,
        IRepositoryActivity activity,
        IUiDispatcher ui,
        IAppClock clock,
        ISettingsStore settings,
        IOperationLog log)
    {
        _toasts = toasts;
        _localization = localization;
        _refresh = refresh;
        _backgroundFetch = backgroundFetch;
        _activity = activity;
        _ui = ui;
        _clock = clock;
        _settings = settings;
        _log = log;
    }

    /// <inheritdoc />
    public Action? FailureDetailsOpener { get; set; }

    /// <summary>
    /// Returns once the fetch watch is attached, not when fetching ends. A failed or cancelled
    /// phase 1 is swallowed here and never reaches the caller.
    /// </summary>
    public async Task RunAsync(RefreshSessionKind kind, IReadOnlyList<RepositoryStatusViewModel> rows)
    {
        // An empty selection shows no toast and starts no fetch watch.
        if (rows.Count == 0)
        {
            return;
        }

        int total = rows.Count;
        var (phase1Key, phase2Key, doneKey) = kind switch
        {
            RefreshSessionKind.Manual => ("RefreshRepositoriesProgress", "FetchRepositoriesProgress", "RefreshRepositoriesDone"),
            RefreshSessionKind.Import => ("AddRepositoriesProgress", "FetchRepositoriesProgress", "FetchRepositoriesDone"),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };

        // One toast for the whole session.
        IToastHandle toast = _toasts.BeginProgress(_localization.Format(phase1Key, total), total, indeterminate: false, onCancel: null);

        int localCompleted = 0;
        // Paths whose refresh item resolved Failed locally.
        var localFailedPaths = new HashSet<string>(PathUtilities.PathComparer);

        bool attachStarted = false;
        var cancellation = new CancellationTokenSource();
        try
        {
            // Progress<T> runs its callback on the context captured at construction, so the
            // counters below are updated there and not on the refresh workers.
            var progress = new Progress<BatchItemUpdate>(update =>
            {
                localCompleted++;
                if (update.State is RepositoryOperationState.Failed)
                {
                    // Stored normalized and matched with PathComparer, so different spellings of
                    // one repository count as a single failure.
                    localFailedPaths.Add(PathUtilities.Normalize(update.Target.RepositoryPath));
                }

                // Phase 1 has no skipped state. For example, 5 items done with 2 failed reports 3
                // succeeded and 2 failed.
                toast.Report(
                    localCompleted,
                    localCompleted - localFailedPaths.Count,
                    localFailedPaths.Count,
                    0);
            });

            // Phase 1 against the exact rows this session selected.
            await _refresh.RefreshNodesAsync(rows, progress);

            // The bar restarts for the fetch phase with the same total, because the fetch covers
            // the same rows.
            toast.ReportPhase(_localization.Format(phase2Key, total), total);

            // Set before the call, so once AttachFetch is entered the finally block never cancels
            // or disposes a source that the fetch watch may already hold.
            attachStarted = true;
            AttachFetch(toast, rows, localFailedPaths, doneKey, cancellation);
        }
        catch (Exception)
        {
            // A failed or cancelled phase 1 dismisses the toast quietly.
            toast.Dismiss();
        }
        finally
        {
            // Normally AttachFetch owns the cancellation from here on. If it never ran because
            // phase 1 was cancelled or threw above, release it here.
            if (!attachStarted)
            {
                cancellation.Cancel();
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Reports the session's outcome off a background-fetch subscription, bounded by a fuse.
    ///
    /// <para>
    /// The session ends when every repository has reached a terminal fetch state. The fuse is the
    /// backstop for repositories that never report one, and it logs a warning when it fires.
    /// </para>
    /// </summary>
    private void AttachFetch(
        IToastHandle toast,
        IReadOnlyList<RepositoryStatusViewModel> rows,
        IReadOnlySet<string> localFailedPaths,
        string doneKey,
        CancellationTokenSource cancellation)
    {
        int total = rows.Count;
        var paths = rows.Select(row => row.RepositoryPath).ToHashSet(PathUtilities.PathComparer);
        // The fuse is the fetch timeout clamped to 10–1800 s plus 60 s of slack. A setting of 30
        // gives 90 s, 5 gives 70 s, and 3600 gives 1860 s.
        int fuseTimeoutSeconds = Math.Clamp(
            _settings.Current.Concurrency.BackgroundFetchTimeoutSeconds, 10, 1800) + 60;
        DateTimeOffset deadline = _clock.UtcNow + TimeSpan.FromSeconds(fuseTimeoutSeconds);

        var outcomes = new Dictionary<string, BackgroundFetchItemState>(PathUtilities.PathComparer);
        bool done = false;

        // The subscription is made before the snapshot below, so a result that lands in between is
        // not lost. TryAdd then keeps a result seen both ways from being counted twice.
        _backgroundFetch.ItemChanged += OnItemChanged;

        // Repositories whose fetch already finished before the subscription count straight away.
        foreach (string path in paths)
        {
            BackgroundFetchItemChanged? last = _backgroundFetch.TryGetLastResult(path);
            if (last is not null && IsTerminal(last.State))
            {
                outcomes.TryAdd(path, last.State);
            }
        }

        // If every row had already finished, the session completes immediately. The deadline watch
        // still starts, and the finally block in FinishAsync cancels it.
        if (outcomes.Count >= total)
        {
            Complete();
        }

        _ = WatchDeadlineAsync();

        // Both the deadline watch and OnItemChanged call this. The done flag ensures a single
        // unsubscribe and a single FinishAsync.
        void Complete()
        {
            if (done)
            {
                return;
            }

            done = true;
            _backgroundFetch.ItemChanged -= OnItemChanged;
            _ = FinishAsync();
        }

        async Task WatchDeadlineAsync()
        {
            try
            {
                // The watch ends early through OperationCanceledException when FinishAsync cancels
                // the source.
                await _clock.DelayAsync(deadline - _clock.UtcNow, cancellation.Token);
                var missing = paths.Where(path => !outcomes.ContainsKey(path)).ToList();
                if (missing.Count > 0)
                {
                    _log.Warning(
                        $"Refresh fused after {fuseTimeoutSeconds}s: {missing.Count} of {total} " +
                        $"repositories never reported a fetch terminal: " +
                        string.Join(", ", missing.Select(PathUtilities.Normalize)));
                }

                // Posted so that Complete runs through the same dispatcher as the event handler
                // bodies.
                _ui.Post(Complete);
            }
            catch (OperationCanceledException)
            {
                // The session already finished, so there is nothing left to settle.
            }
        }

        // The do/while runs at least once, so finishing always takes at least one 80 ms settle
        // delay.
        async Task FinishAsync()
        {
            try
            {
                // Poll until nothing is refreshing any more, or the fuse has expired.
                const int SettleDelay = 80;

                int succeeded, failed, skipped;
                do
                {
                    (succeeded, failed, skipped) = FinalCounts(outcomes, localFailedPaths, total);
                    // The first figure counts this session's rows that are no longer refreshing.
                    toast.Report(CountRefreshing(), succeeded, failed, skipped);
                    await _clock.DelayAsync(TimeSpan.FromMilliseconds(SettleDelay), cancellation.Token);
                }
                while (_activity.IsRefreshingAnything && _clock.UtcNow < deadline);

                (succeeded, failed, skipped) = FinalCounts(outcomes, localFailedPaths, total);
                // The bar is forced full before the result toast replaces it.
                toast.Report(total, succeeded, failed, skipped);
                MorphResult(toast, _localization, doneKey, succeeded, failed, skipped);
            }
            catch (OperationCanceledException)
            {
                // Toast already gone.
            }
            finally
            {
                // FinishAsync owns the source from here. Cancelling it stops the deadline watch,
                // which then exits quietly.
                cancellation.Cancel();
                cancellation.Dispose();
            }
        }

        int CountRefreshing()
            => paths.Count(path => !_activity.IsRepositoryRefreshing(path));

        void OnItemChanged(object? sender, BackgroundFetchItemChanged e)
        {
            _ui.Post(() =>
            {
                // Fetches of repositories outside this session also raise the event and are
                // ignored here.
                if (!paths.Contains(e.RepositoryPath))
                {
                    return;
                }

                if (!IsTerminal(e.State))
                {
                    // A non-terminal state only updates the detail line and does not count towards
                    // completion.
                    toast.ReportDetail(_localization.Format("ToastProcessing", Path.GetFileName(e.RepositoryPath)));
                    return;
                }

                // The first terminal state for a path wins. A later event for the same path does
                // not replace it.
                outcomes.TryAdd(e.RepositoryPath, e.State);
                // The live counts cover fetch outcomes only. Phase 1 failures are merged in only
                // by FinalCounts.
                var (succeeded, failed, skipped) = Tally(outcomes);
                toast.Report(outcomes.Count, succeeded, failed, skipped);
                // The deadline is also checked here, so an event that arrives after the fuse
                // finishes the session without waiting for the watch.
                if (outcomes.Count >= total || _clock.UtcNow >= deadline)
                {
                    Complete();
                }
            });
        }
    }

    /// <summary>
    /// The final counts. <c>localFailedPaths</c> is a set, not a count, so a repository that
    /// failed in both phases counts once.
    /// </summary>
    private (int Succeeded, int Failed, int Skipped) FinalCounts(
        IReadOnlyDictionary<string, BackgroundFetchItemState> outcomes,
        IReadOnlySet<string> localFailedPaths,
        int total)
    {
        // A local failure takes precedence over any fetch state, including Skipped. For example,
        // with total 4 and a (locally failed, fetch Succeeded), b Failed, c Skipped, d Succeeded,
        // the result is 1 succeeded, 2 failed and 1 skipped.
        int failed = 0, skipped = 0;
        foreach (var (path, state) in outcomes)
        {
            if (localFailedPaths.Contains(path) || state is BackgroundFetchItemState.Failed)
            {
                failed++;
            }
            else if (state is BackgroundFetchItemState.Skipped)
            {
                skipped++;
            }
        }

        foreach (string path in localFailedPaths)
        {
            if (!outcomes.ContainsKey(path))
            {
                failed++;
            }
        }

        return (total - failed - skipped, failed, skipped);
    }

    private void MorphResult(IToastHandle toast, ILocalizationService localization, string doneKey, int succeeded, int failed, int skipped)
    {
        // Failures outrank skips, and only the error toast offers the failure-details opener.
        if (failed > 0)
        {
            toast.CompleteError(localization.Format(doneKey), FailureDetailsOpener);
            return;
        }

        if (skipped > 0)
        {
            toast.CompleteWarning(localization.Format(doneKey));
            return;
        }

        toast.CompleteSuccess(localization.Format(doneKey));
    }

    /// <summary>
    /// Any other state counts as still in progress.
    /// </summary>
    private static bool IsTerminal(BackgroundFetchItemState state)
        => state is BackgroundFetchItemState.Succeeded or BackgroundFetchItemState.Failed
            or BackgroundFetchItemState.Skipped;

    private static (int Succeeded, int Failed, int Skipped) Tally(IReadOnlyDictionary<string, BackgroundFetchItemState> outcomes)
        => (
            outcomes.Values.Count(s => s == BackgroundFetchItemState.Succeeded),
            outcomes.Values.Count(s => s == BackgroundFetchItemState.Failed),
            outcomes.Values.Count(s => s == BackgroundFetchItemState.Skipped));
}
