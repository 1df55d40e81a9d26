/*
 * Manages one rebase workbench view model per repository path, using a path-aware comparer, and
 * shows it either as an overlay through the dialog service or as a separate window. `Show` creates
 * or reuses the view model and picks the presentation. When the overlay or window closes,
 * `DropIfInactive` forgets the view model unless its session is still active. The guard queries
 * (write blocking, commit permission) read the tracked view model's phase.
 * `OfferRestoreIfNeededAsync` checks for a replay in progress and asks before opening the
 * workbench. View models created before `Attach` receive null callbacks.
 */
using Avalonia.Controls;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.Views;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.Services;

public sealed class RebaseWorkbenchHost : IRebaseSessionGuard
{
    private readonly IRebaseSessionService _sessions;
    private readonly IGitHistoryService _history;
    private readonly IGitQueryService _queries;
    private readonly IRepositoryOperationScheduler _scheduler;
    private readonly IGitEnvironment _git;
    private readonly IGitProcessRunner _runner;
    private readonly ILocalizationService _localization;
    private readonly IDialogService? _dialogs;
    private readonly Func<RebaseWorkbenchViewModel, RebaseWorkbenchWindow>? _windowFactory;
    private readonly IGitCommandService? _commands;
    private readonly ITargetedRefresh? _targeted;
    private readonly IDiffToolLauncher? _diffTool;
    private readonly IShellService? _shell;
    /// <summary>
    /// Outlives its window or overlay while the session is active, so guard queries keep working
    /// after the UI is closed.
    /// </summary>
    private readonly Dictionary<string, RebaseWorkbenchViewModel> _viewModels = new(PathUtilities.PathComparer);
    private readonly Dictionary<string, RebaseWorkbenchWindow> _windows = new(PathUtilities.PathComparer);
    /// <summary>
    /// Paths where the user declined restoring. Nothing here removes entries, so a declined
    /// repository is not asked again for the lifetime of this host.
    /// </summary>
    private readonly HashSet<string> _restoreDeclined = new(PathUtilities.PathComparer);
    /// <summary>
    /// A 0/1 flag switched with Interlocked: a second restore offer that arrives while one is
    /// pending returns at once instead of queueing.
    /// </summary>
    private int _restoreOfferBusy;
    /// <summary>
    /// At most one overlay exists at a time; this is the view model it currently shows.
    /// </summary>
    private RebaseWorkbenchViewModel? _overlaySession;
    private RebaseWorkbenchCallbacks? _callbacks;

    public RebaseWorkbenchHost(
        IRebaseSessionService sessions,
        IGitHistoryService history,
        IGitQueryService queries,
        IRepositoryOperationScheduler scheduler,
        IGitEnvironment git,
        IGitProcessRunner runner,
        ILocalizationService localization,
        IDialogService? dialogs = null,
        Func<RebaseWorkbenchViewModel, RebaseWorkbenchWindow>? windowFactory = null,
        IGitCommandService? commands = null,
        ITargetedRefresh? targeted = null,
        IDiffToolLauncher? diffTool = null,
        IShellService? shell = null)
    {
        _sessions = sessions;
        _history = history;
        _queries = queries;
        _scheduler = scheduler;
        _git = git;
        _runner = runner;
        _localization = localization;
        _dialogs = dialogs;
        _windowFactory = windowFactory;
        _commands = commands;
        _targeted = targeted;
        _diffTool = diffTool;
        _shell = shell;
    }

    public void Attach(RebaseWorkbenchCallbacks callbacks)
    {
        _callbacks = callbacks ?? throw new ArgumentNullException(nameof(callbacks));
    }

    public IReadOnlyDictionary<string, RebaseWorkbenchWindow> Windows => _windows;

    public int Count => _windows.Count;

    /// <summary>
    /// Checks only `_viewModels`; a window whose view model was dropped is not counted.
    /// </summary>
    public bool HasRunningExecution =>
        TrackedViewModels().Any(vm =>
            vm.Phase is RebaseWorkbenchPhase.Starting or RebaseWorkbenchPhase.Running);

    /// <summary>
    /// An empty path is never open; otherwise a window or the current overlay for the same path
    /// counts.
    /// </summary>
    public bool IsOpen(string repositoryPath) =>
        !string.IsNullOrEmpty(repositoryPath) &&
        (_windows.ContainsKey(repositoryPath) ||
         (_overlaySession is { } overlay &&
          PathUtilities.AreSame(overlay.RepositoryPath, repositoryPath)));

    /// <summary>
    /// Active means any phase other than Planning, Completed or Aborted.
    /// </summary>
    public bool IsBabysitting(string repositoryPath) =>
        TryGetViewModel(repositoryPath, out var viewModel) && IsActiveSession(viewModel);

    public bool BlocksLocalWrites(string repositoryPath) => IsBabysitting(repositoryPath);

    /// <summary>
    /// A commit is allowed only while the tracked session sits at a paused stop, even though that
    /// session still blocks other writes.
    /// </summary>
    public bool AllowsCommit(string repositoryPath) =>
        TryGetViewModel(repositoryPath, out var viewModel) &&
        viewModel.IsPausedStop;

    public string? GetLocalWriteBlockReason(
        string repositoryPath,
        RepositoryInterruptState interrupt,
        bool isCommit = false)
    {
        // Commits are let through at a paused stop before the general write check, which would
        // otherwise block them as well.
        if (isCommit && AllowsCommit(repositoryPath))
        {
            return null;
        }

        return BlocksLocalWrites(repositoryPath) ? _localization.Get("RebaseWorkbenchWriteBlocked") : null;
    }

    public async Task<bool> HasRestorableSessionAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(repositoryPath))
        {
            return false;
        }

        // `ConfigureAwait(true)` resumes on the captured context, so callers continue on the UI
        // thread.
        var inspection = await _sessions.InspectAsync(repositoryPath, cancellationToken).ConfigureAwait(true);
        return inspection.IsReplayInProgress;
    }

    public async Task OfferRestoreIfNeededAsync(
        RepositoryStatusViewModel repository,
        bool interruptBannerCoversRepo,
        IDialogService dialogs)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(dialogs);

        // Claims the flag only if it was 0; a concurrent caller sees 1 and leaves without
        // prompting.
        if (Interlocked.CompareExchange(ref _restoreOfferBusy, 1, 0) != 0)
        {
            return;
        }

        try
        {
            if (!ShouldOfferRestore(repository, interruptBannerCoversRepo, dialogs))
            {
                return;
            }

            // No cancellation token is passed here, so the inspection runs to completion.
            if (!await HasRestorableSessionAsync(repository.RepositoryPath).ConfigureAwait(true))
            {
                return;
            }

            // Checked again because a window, overlay or dialog may have opened while the
            // inspection was awaited.
            if (!ShouldOfferRestore(repository, interruptBannerCoversRepo, dialogs))
            {
                return;
            }

            var confirmed = await dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = _localization.Get("RebaseWorkbenchRestoreTitle"),
                Message = _localization.Format("RebaseWorkbenchRestorePrompt", repository.DisplayName),
                ConfirmLabel = _localization.Get("Rebase")
            }).ConfigureAwait(true);

            if (!confirmed)
            {
                // Remembered so later status refreshes do not prompt again for this path.
                _restoreDeclined.Add(repository.RepositoryPath);
                return;
            }

            Show(repository, RebaseWorkbenchOpenRequest.Linear());
        }
        finally
        {
            // Released in `finally` so a thrown dialog or inspection error cannot leave offers
            // locked out.
            Volatile.Write(ref _restoreOfferBusy, 0);
        }
    }

    private bool ShouldOfferRestore(
        RepositoryStatusViewModel repository,
        bool interruptBannerCoversRepo,
        IDialogService dialogs)
    {
        if (interruptBannerCoversRepo)
        {
            return false;
        }

        var path = repository.RepositoryPath;
        if (IsOpen(path) || IsBabysitting(path) || _restoreDeclined.Contains(path))
        {
            return false;
        }

        return !dialogs.HasOpenDialog;
    }

    /// <summary>
    /// Brings forward only the first Starting or Running session in dictionary order, then stops.
    /// </summary>
    public void ActivateRunning()
    {
        foreach (var viewModel in TrackedViewModels())
        {
            // Sessions in any other phase are skipped, including a paused stop.
            if (viewModel.Phase is not (RebaseWorkbenchPhase.Starting or RebaseWorkbenchPhase.Running))
            {
                continue;
            }

            if (IsOpen(viewModel.RepositoryPath))
            {
                viewModel.Activate();
            }
            else
            {
                // Reopens the session's UI from its stored repository and request, because its
                // window or overlay was closed while it kept running.
                Show(viewModel.Repository, viewModel.Request);
            }

            return;
        }
    }

    /// <summary>
    /// Closes the UI only; no rebase abort is issued, so any repository mid-replay stays in that
    /// state.
    /// </summary>
    public void CloseAllLeavingSequencer()
    {
        _overlaySession?.CancelInitialize();
        _overlaySession?.DismissOverlay();

        // `ToList` is required because each window's Closed handler removes it from `_windows`
        // during this loop.
        foreach (var window in _windows.Values.ToList())
        {
            if (window.DataContext is RebaseWorkbenchViewModel viewModel)
            {
                // Set before `Close` so the view model permits the native close.
                viewModel.AllowNativeClose = true;
            }

            window.Close();
        }
    }

    public void Show(RepositoryStatusViewModel repository, RebaseWorkbenchOpenRequest request)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(request);

        var path = repository.RepositoryPath;
        // Captured before `GetOrCreate` so only a reused view model has its plan refreshed; a new
        // one is left to its own initialization.
        var existed = _viewModels.ContainsKey(path);
        var viewModel = GetOrCreate(repository, request);

        void RefreshPlanningIfIdle()
        {
            if (existed && viewModel.IsPlanning && !viewModel.IsInitializing)
            {
                _ = viewModel.RefreshPlanCommand.ExecuteAsync(null);
            }
        }

        // Applied to reused view models too, so a second Show with a different request updates the
        // existing session.
        viewModel.ApplyRequest(request);

        // The overlay path is used whenever a dialog host is ready. If this view model is already
        // the overlay, it is only activated and no second dialog is shown.
        if (CanShowDialog())
        {
            if (ReferenceEquals(_overlaySession, viewModel))
            {
                viewModel.Activate();
                return;
            }

            RefreshPlanningIfIdle();
            // Replaces any other overlay session in the tracking field; the earlier dialog's
            // `finally` then leaves this field alone.
            _overlaySession = viewModel;
            _ = PresentOverlayAsync(viewModel);
            return;
        }

        // An existing window is only brought forward, with no plan refresh and no new
        // initialization.
        if (_windows.ContainsKey(path))
        {
            PresentWindow(viewModel);
            return;
        }

        RefreshPlanningIfIdle();
        PresentWindow(viewModel);
        // Fire-and-forget: initialization errors are caught and stored on the view model.
        _ = ObserveInitializeAsync(viewModel);
    }

    private RebaseWorkbenchViewModel GetOrCreate(RepositoryStatusViewModel repository, RebaseWorkbenchOpenRequest request)
    {
        var path = repository.RepositoryPath;
        if (_viewModels.TryGetValue(path, out var viewModel))
        {
            return viewModel;
        }

        viewModel = new RebaseWorkbenchViewModel(
            repository,
            request,
            _sessions,
            _history,
            _queries,
            _scheduler,
            _git,
            _runner,
            _localization,
            new RebaseWorkbenchDependencies(_callbacks, _commands, _targeted, _diffTool, _dialogs, _shell));
        _viewModels[path] = viewModel;
        return viewModel;
    }

    private async Task PresentOverlayAsync(RebaseWorkbenchViewModel viewModel)
    {
        try
        {
            // `_dialogs` is non-null here because callers reach this only after `CanShowDialog`
            // returned true.
            await _dialogs!.ShowAsync<bool>(viewModel).ConfigureAwait(true);
        }
        finally
        {
            // Cleared only if still current, since a later Show may already have replaced the
            // overlay.
            if (ReferenceEquals(_overlaySession, viewModel))
            {
                _overlaySession = null;
            }

            DropIfInactive(viewModel);
        }
    }

    private void PresentWindow(RebaseWorkbenchViewModel viewModel)
    {
        var key = viewModel.RepositoryPath;
        if (_windows.TryGetValue(key, out var existing))
        {
            existing.Activate();
            return;
        }

        // A supplied factory takes precedence; otherwise the window is built directly around the
        // view model.
        var window = _windowFactory is not null
            ? _windowFactory(viewModel)
            : new RebaseWorkbenchWindow(viewModel);
        _windows[key] = window;
        // Removes the window entry on close and, if the session is no longer active, the view
        // model too.
        window.Closed += (_, _) =>
        {
            _windows.Remove(key);
            DropIfInactive(viewModel);
        };
        window.Show();
    }

    private void DropIfInactive(RebaseWorkbenchViewModel viewModel)
    {
        if (IsActiveSession(viewModel))
        {
            return;
        }

        // An active session keeps its entry, for example a running rebase whose window was closed,
        // so `ActivateRunning` can reopen it.
        _viewModels.Remove(viewModel.RepositoryPath);
    }

    private static bool IsActiveSession(RebaseWorkbenchViewModel viewModel) =>
        viewModel.Phase is not (RebaseWorkbenchPhase.Planning or RebaseWorkbenchPhase.Completed or
            RebaseWorkbenchPhase.Aborted);

    /// <summary>
    /// Any dialog service other than `DialogService` counts as ready; a `DialogService` must also
    /// report `IsAttached`.
    /// </summary>
    private bool CanShowDialog() =>
        _dialogs is not null && (_dialogs is not DialogService concrete || concrete.IsAttached);

    private bool TryGetViewModel(string repositoryPath, out RebaseWorkbenchViewModel viewModel)
    {
        if (_viewModels.TryGetValue(repositoryPath, out var found))
        {
            viewModel = found;
            return true;
        }

        // Fallback for a window whose view model is no longer in `_viewModels`.
        if (_windows.TryGetValue(repositoryPath, out var window) &&
            window.DataContext is RebaseWorkbenchViewModel fromWindow)
        {
            viewModel = fromWindow;
            return true;
        }

        // `null!` satisfies the out parameter; callers read it only when the method returns true.
        viewModel = null!;
        return false;
    }

    private IEnumerable<RebaseWorkbenchViewModel> TrackedViewModels()
    {
        foreach (var viewModel in _viewModels.Values)
        {
            yield return viewModel;
        }
    }

    /// <summary>
    /// Cancellation is treated as a normal end. Any other failure is shown through the view model's
    /// `Error` rather than escaping the discarded task.
    /// </summary>
    private static async Task ObserveInitializeAsync(RebaseWorkbenchViewModel viewModel)
    {
        try
        {
            await viewModel.InitializeAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            viewModel.Error = ex.Message;
        }
    }
}
