/*
 * Part of the rebase workbench view model that turns rebase session snapshots into dialog state
 * and handles closing the dialog. ApplySnapshot is the central step: it stores the snapshot, maps
 * the session phase to a workbench phase, locks or unlocks the plan, marks which plan rows are
 * done or current, sets the error and notice text and the progress, and then tells every dependent
 * command and property to re-evaluate. Plan rows are kept in display order, and the replay order
 * is their reverse. Close and RequestCancel refuse while git is running and keep paused sessions
 * alive. Otherwise they clear the stored session only after it has completed or aborted, and then
 * dismiss the overlay.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;

namespace MultiGitGui.App.ViewModels;

public sealed partial class RebaseWorkbenchViewModel
    : ObservableObject,
      IDialogViewModel,
      IAsyncDialogLifecycle
{
    /// <summary>
    /// Raised by DismissOverlay after Completed has been invoked, so the host closes the dialog
    /// once the result callback has run.
    /// </summary>
    public event EventHandler? RequestClose;

    public event EventHandler? RequestActivate;

    /// <summary>
    /// Result callback for the dialog host; the dismiss path shown here always passes null.
    /// </summary>
    public Action<object?>? Completed { get; set; }

    public IReadOnlyList<RebaseLabeledValue<RebaseEmptyPolicy>> EmptyPolicyChoices { get; }

    public IReadOnlyList<RebaseLabeledValue<SquashDatePolicy>> SquashDateChoices { get; }

    /// <summary>
    /// Rows hold display order, so reversing them gives the order in which commits are replayed:
    /// the last displayed row goes first.
    /// </summary>
    private IEnumerable<RebasePlanRowViewModel> InExecutionOrder() => Rows.Reverse();

    /// <summary>
    /// Same checks as the Close command, except that during initialization the overlay is dismissed
    /// directly, without the session-clearing step.
    /// </summary>
    public void RequestCancel()
    {
        // While git is running or force-pushing, the dialog stays open and shows an error instead
        // of closing.
        if (Phase is RebaseWorkbenchPhase.Running or RebaseWorkbenchPhase.ForcePushing)
        {
            Error = _localization.Get("RebaseWorkbenchCannotCloseWhileRunning");
            return;
        }

        if (IsInitializing)
        {
            CancelAsyncWork();
            DismissOverlay();
            return;
        }

        if (IsPausedStop)
        {
            KeepPausedAndClose();
            return;
        }

        // Fire-and-forget is acceptable here because DismissClosedSessionAsync catches failures
        // from clearing the session and reports them through Error.
        _ = DismissClosedSessionAsync();
    }

    public Task OnShownAsync(CancellationToken cancellationToken) =>
        EnsureInitializedAsync(cancellationToken);

    /// <summary>
    /// Cancels initialization. The token source may already be disposed once initialization has
    /// finished, so that exception is swallowed and the call does nothing.
    /// </summary>
    public void CancelAsyncWork()
    {
        try
        {
            _initCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void CompleteAsyncWork() => CancelAsyncWork();

    internal void CancelInitialize() => CancelAsyncWork();

    /// <summary>
    /// AllowNativeClose is set before RequestClose is raised, so the window close that the event
    /// triggers is not blocked.
    /// </summary>
    public void DismissOverlay()
    {
        CompleteAsyncWork();
        AllowNativeClose = true;
        Completed?.Invoke(null);
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only Completed or Aborted sessions delete their stored state; other phases just dismiss. If
    /// clearing fails, the message goes to Error and the dialog stays open so the user can see it.
    /// </summary>
    private async Task DismissClosedSessionAsync()
    {
        if (Phase is RebaseWorkbenchPhase.Completed or RebaseWorkbenchPhase.Aborted)
        {
            try
            {
                await _sessions.ClearAsync(RepositoryPath, CancellationToken.None);
            }
            catch (Exception exception)
            {
                Error = exception.Message;
                return;
            }
        }

        DismissOverlay();
    }

    public bool AllowNativeClose { get; set; }

    public bool IsCompleted => Phase == RebaseWorkbenchPhase.Completed;

    public bool IsEmptyStop => Phase == RebaseWorkbenchPhase.EmptyStop;

    public bool IsConflictStop => Phase == RebaseWorkbenchPhase.ConflictStop;

    public bool IsForeign => Phase == RebaseWorkbenchPhase.Foreign;

    public bool IsEditLikeStop => Phase is RebaseWorkbenchPhase.EditStop or RebaseWorkbenchPhase.SplitStop;

    public bool HasError => !string.IsNullOrWhiteSpace(Error);

    public string Title => IsForeign
        ? _localization.Format("RebaseWorkbenchForeignTitle", Repository.DisplayName)
        : _localization.Format("RebaseWorkbenchTitle", Repository.DisplayName);

    public bool IsPlanning => Phase == RebaseWorkbenchPhase.Planning;

    /// <summary>
    /// The plan can be edited only in Planning, and only while no command is working and
    /// initialization has finished.
    /// </summary>
    public bool CanEditPlan => Phase == RebaseWorkbenchPhase.Planning && !IsWorking && !IsInitializing;

    public bool IsBusy => IsWorking || IsInitializing || Phase is RebaseWorkbenchPhase.Running or RebaseWorkbenchPhase.ForcePushing;

    /// <summary>Two-way bridge onto the embedded commit page and its file list.</summary>
    public CommitFileChange? SelectedDetailFile
    {
        // Prefers the file of the selected detail row, which can be a conflict row with no commit
        // file, and falls back to the file list selection of the embedded commit page.
        get => SelectedDetailRow?.CommitFile ?? CommitDetails.SelectedFile;
        set
        {
            CommitDetails.SelectedFile = value;
            if (value is null)
            {
                SelectedDetailRow = null;
            }
            else
            {
                // Matches an existing detail row by path using the platform path comparison. If no
                // row matches, it builds a row from the commit file alone, so the two selections
                // stay in sync.
                SelectedDetailRow =
                    DetailFiles.FirstOrDefault(row =>
                        string.Equals(row.Path, value.Path, PathUtilities.PathComparison))
                    ?? RebaseCommitFileRow.FromCommit(value, null, string.Empty);
            }

            // CanCompareInDiffTool depends on SelectedDetailRow, so the command must be told to
            // re-query after every change.
            OnPropertyChanged();
            CompareInDiffToolCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// A conflicted row needs only a configured diff tool. A committed file also needs loaded
    /// commit details to supply the commit and its parent.
    /// </summary>
    private bool CanCompareInDiffTool =>
        _dependencies.DiffTool is not null &&
        SelectedDetailRow is { } row &&
        (row.IsConflicted || (row.CommitFile is not null && CommitDetails.Details is not null));

    [RelayCommand(CanExecute = nameof(CanCompareInDiffTool))]
    private async Task CompareInDiffToolAsync()
    {
        // Checked again because the selection or the tool can change between the CanExecute query
        // and the command running.
        if (_dependencies.DiffTool is not { } diffTool || SelectedDetailRow is not { } row)
        {
            return;
        }

        if (row.IsConflicted)
        {
            // Conflicts open in the merge tool at the conflict path when there is one. The refresh
            // callback lets the tool reload the shell afterwards, and a non-null result is an
            // error message.
            var path = row.ConflictChange?.Path ?? row.Path;
            Func<Task> refresh = () => RefreshShellAsync();
            var result = await diffTool.LaunchMergeAsync(RepositoryPath, path, refresh, CancellationToken.None);
            if (result is not null)
            {
                await ReportDiffToolErrorAsync(result);
            }

            return;
        }

        if (row.CommitFile is not { } change || CommitDetails.Details is not { } detail)
        {
            return;
        }

        var commit = detail.Commit;
        // Compares against the first parent only. A root commit has no parent, so null is passed
        // and the left side is labelled as empty.
        var parentId = commit.ParentIds.Length > 0 ? commit.ParentIds[0] : null;
        // The old path is passed as the left-side path so renamed files diff against their
        // previous name; otherwise both sides use the current path.
        var outcome = await diffTool.LaunchFileDiffAsync(
            RepositoryPath,
            parentId,
            commit.Id,
            change.OriginalPath ?? change.Path,
            change.Path,
            parentId is null
                ? _localization.Get("DiffToolSideEmpty")
                : _localization.Get("DiffToolSideParent"),
            commit.ShortId,
            null,
            CancellationToken.None);
        if (outcome is not null)
        {
            await ReportDiffToolErrorAsync(outcome);
        }
    }

    /// <summary>
    /// Shows the error in a message dialog when a dialog service exists; otherwise the message
    /// appears as the workbench error text.
    /// </summary>
    private async Task ReportDiffToolErrorAsync(string error)
    {
        IDialogService? dialogs = _dependencies.Dialogs;
        if (dialogs is not null)
        {
            await dialogs.ShowMessageAsync(
                _localization.Get("DiffToolCompareInDiffTool"),
                error,
                false);
            return;
        }

        Error = error;
    }

    public bool SupportsUpdateRefs => false;

    /// <summary>
    /// Follows the detected capabilities of the git executable, and ReapplyDisabledReason explains
    /// the case where it is off.
    /// </summary>
    public bool SupportsReapplyCherryPicks => _git.Executable.Capabilities.SupportsReapplyCherryPicks;

    public bool SupportsRootRewrite => false;

    public bool SupportsAutosquash => false;

    public bool SupportsRebaseMerges => false;

    public bool HasPosixShell => _git.Executable.HasPosixShell;

    public bool HasAffectedRefs => AffectedRefSummaries.Count > 0;

    /// <summary>
    /// Warns only when the repository has an upstream and its remote-tracking data is stale. A
    /// missing snapshot also yields null, so no warning is shown.
    /// </summary>
    public string? UpstreamFreshness
    {
        get
        {
            var snapshot = Repository.Snapshot;
            return snapshot is { HasUpstream: true, RemoteTrackingIsStale: true }
                ? _localization.Get("RebaseWorkbenchUpstreamStale")
                : null;
        }
    }

    public string UpdateRefsDisabledReason => _localization.Get("RebaseWorkbenchUpdateRefsDisabled");

    public string ReapplyDisabledReason => SupportsReapplyCherryPicks
        ? string.Empty
        : _localization.Get("RebaseWorkbenchReapplyVersion");

    public string SquashDateDisabledReason => string.Empty;

    /// <summary>
    /// Running, ForcePushing and ForcePushStop, along with any other unlisted phase, fall through
    /// to the "working" label.
    /// </summary>
    public string PrimaryActionLabel => Phase switch
    {
        RebaseWorkbenchPhase.Planning => _localization.Get("RebaseWorkbenchStart"),
        RebaseWorkbenchPhase.ErrorStop => _localization.Get("Retry"),
        RebaseWorkbenchPhase.EditStop or RebaseWorkbenchPhase.SplitStop
            or RebaseWorkbenchPhase.ConflictStop or RebaseWorkbenchPhase.Foreign =>
            _localization.Get("Continue"),
        RebaseWorkbenchPhase.EmptyStop => _localization.Get("RebaseWorkbenchKeepEmptyCommit"),
        RebaseWorkbenchPhase.Completed => _localization.Get("RebaseWorkbenchFinish"),
        RebaseWorkbenchPhase.Aborted => _localization.Get("Close"),
        _ => _localization.Get("RebaseWorkbenchWorking"),
    };

    public string CloseLabel => Phase == RebaseWorkbenchPhase.Completed
        ? _localization.Get("RebaseWorkbenchFinish")
        : _localization.Get("Close");

    /// <summary>Combo bridge over <see cref="EmptyPolicy"/>.</summary>
    public RebaseLabeledValue<RebaseEmptyPolicy>? SelectedEmptyPolicy
    {
        // Returns the choice whose value equals the current policy, or null when none matches.
        get => EmptyPolicyChoices.FirstOrDefault(choice => Equals(choice.Value, EmptyPolicy));
        set
        {
            // A null from a cleared combo box is ignored, and so is an unchanged value, so
            // EmptyPolicy is not set again for nothing.
            if (value is not null && !Equals(value.Value, EmptyPolicy))
            {
                EmptyPolicy = value.Value;
            }
        }
    }

    /// <summary>Combo bridge over <see cref="SquashDate"/>.</summary>
    public RebaseLabeledValue<SquashDatePolicy>? SelectedSquashDate
    {
        // Same bridge pattern as SelectedEmptyPolicy: it finds the matching choice and ignores
        // null or unchanged values.
        get => SquashDateChoices.FirstOrDefault(choice => Equals(choice.Value, SquashDate));
        set
        {
            if (value is not null && !Equals(value.Value, SquashDate))
            {
                SquashDate = value.Value;
            }
        }
    }

    /// <summary>
    /// The request is always stored, but outside Planning it only brings the dialog forward, so a
    /// session that is already running or paused keeps its branches. Empty request fields leave the
    /// current values in place.
    /// </summary>
    public void ApplyRequest(RebaseWorkbenchOpenRequest request)
    {
        Request = request;
        if (Phase != RebaseWorkbenchPhase.Planning)
        {
            RequestActivate?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (!string.IsNullOrEmpty(request.TargetBranch))
        {
            TargetBranch = request.TargetBranch;
        }

        if (!string.IsNullOrEmpty(request.Upstream))
        {
            Upstream = request.Upstream;
        }

        if (!string.IsNullOrEmpty(request.Onto))
        {
            Onto = request.Onto;
        }

        // Launch defaults: autosquash and --root must be opted into, never inherited.
        Root = false;
        Autosquash = false;
        RebaseMerges = false;
        UpdateRefs = false;
        RequestActivate?.Invoke(this, EventArgs.Empty);
    }

    public void Activate() => RequestActivate?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Re-queries the plan-editing commands and raises changes for the properties derived from
    /// phase and capabilities. Call it whenever Phase, IsWorking or IsInitializing changes.
    /// </summary>
    private void NotifyPlanCommands()
    {
        StartCommand.NotifyCanExecuteChanged();
        RefreshPlanCommand.NotifyCanExecuteChanged();
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
        MoveTopCommand.NotifyCanExecuteChanged();
        MoveBottomCommand.NotifyCanExecuteChanged();
        SwapBranchUpstreamCommand.NotifyCanExecuteChanged();
        AddCommitCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanEditPlan));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(PrimaryActionLabel));
        OnPropertyChanged(nameof(SupportsUpdateRefs));
        OnPropertyChanged(nameof(SupportsReapplyCherryPicks));
        OnPropertyChanged(nameof(UpdateRefsDisabledReason));
        OnPropertyChanged(nameof(ReapplyDisabledReason));
    }

    /// <summary>
    /// Unlike RequestCancel, closing during initialization goes through DismissClosedSessionAsync,
    /// so a Completed or Aborted phase also clears the stored session. Returning the task lets the
    /// command await the clearing.
    /// </summary>
    [RelayCommand]
    private Task Close()
    {
        if (Phase is RebaseWorkbenchPhase.Running or RebaseWorkbenchPhase.ForcePushing)
        {
            Error = _localization.Get("RebaseWorkbenchCannotCloseWhileRunning");
            return Task.CompletedTask;
        }

        if (IsInitializing)
        {
            CancelAsyncWork();
            return DismissClosedSessionAsync();
        }

        // Close never runs --abort when the session is paused.
        if (IsPausedStop)
        {
            KeepPausedAndClose();
            return Task.CompletedTask;
        }

        return DismissClosedSessionAsync();
    }

    /// <summary>
    /// ErrorStop is not a paused stop, so closing from it goes through DismissClosedSessionAsync
    /// and only dismisses, without clearing state.
    /// </summary>
    internal bool IsPausedStop =>
        Phase is RebaseWorkbenchPhase.EditStop or RebaseWorkbenchPhase.EmptyStop
            or RebaseWorkbenchPhase.ConflictStop or RebaseWorkbenchPhase.SplitStop
            or RebaseWorkbenchPhase.ForcePushStop
                                 // A foreign session is a genuine in-progress session
                                 // whose loaded aggregate is degraded; closing the page
                                 // must never answer it with --abort.
                                 or RebaseWorkbenchPhase.Foreign;

    private void ApplySnapshot(RebaseSessionSnapshot snapshot)
    {
        _snapshot = snapshot;
        if (snapshot.LastResult is { } last)
        {
            AppendTranscript(last);
        }

        // Captured before Phase is overwritten so the code below can tell when a foreign session
        // has just finished.
        var wasForeign = Phase == RebaseWorkbenchPhase.Foreign;
        // Aborting maps back to Planning, and Degraded maps to Foreign. Any phase not listed keeps
        // the current workbench phase.
        var mapped = snapshot.Phase switch
        {
            RebaseSessionPhase.None or RebaseSessionPhase.Captured
                or RebaseSessionPhase.Aborting => RebaseWorkbenchPhase.Planning,
            RebaseSessionPhase.Starting => RebaseWorkbenchPhase.Running,
            RebaseSessionPhase.EditStop => RebaseWorkbenchPhase.EditStop,
            RebaseSessionPhase.EmptyStop => RebaseWorkbenchPhase.EmptyStop,
            RebaseSessionPhase.ConflictStop => RebaseWorkbenchPhase.ConflictStop,
            RebaseSessionPhase.ErrorStop => RebaseWorkbenchPhase.ErrorStop,
            RebaseSessionPhase.Completed => RebaseWorkbenchPhase.Completed,
            RebaseSessionPhase.Aborted => RebaseWorkbenchPhase.Aborted,
            RebaseSessionPhase.Degraded => RebaseWorkbenchPhase.Foreign,
            _ => Phase,
        };

        // An armed split flow turns the next stop of a running rebase into the split page.
        if (_splitArmed && snapshot.Native.IsInProgress &&
            mapped is RebaseWorkbenchPhase.Running or RebaseWorkbenchPhase.EditStop
                or RebaseWorkbenchPhase.EmptyStop or RebaseWorkbenchPhase.ErrorStop)
        {
            mapped = RebaseWorkbenchPhase.SplitStop;
        }

        // Once no native rebase is in progress, the split flags are dropped so a stale arm cannot
        // turn a later session's stop into a split page.
        if (!snapshot.Native.IsInProgress)
        {
            _splitArmed = false;
            _splitIsRoot = false;
        }

        Phase = mapped;
        // The plan is locked in every phase except Planning.
        SetPlanLocked(mapped != RebaseWorkbenchPhase.Planning);
        // IsPausedStop is read after Phase is assigned, so the current replay row is selected only
        // when the session is paused at a stop.
        ApplyReplayFlagsFromSnapshot(snapshot, mapped, IsPausedStop);
        ApplyErrorHeadline(snapshot, mapped);

        RebuildDetailFiles();

        var rec = snapshot.Reconciliation;
        if (rec is not null && rec.HasMaterialDelta)
        {
            // Without a material delta, the previous reconciliation summary is left unchanged.
            ReconciliationSummary = FormatReconciliation(rec);
        }

        // These notices belong to a single stop, so every new snapshot clears them; later steps
        // can set a notice again.
        if (Notice == _localization.Get("RebaseWorkbenchEmptyAfterConflict") ||
            Notice == _localization.Get("RebaseWorkbenchHelperFailed"))
        {
            Notice = null;
        }

        if (mapped != RebaseWorkbenchPhase.Foreign &&
            Notice == _localization.Get("RebaseWorkbenchForeignRebase"))
        {
            Notice = null;
        }

        if (wasForeign && mapped is RebaseWorkbenchPhase.Completed or RebaseWorkbenchPhase.Aborted)
        {
            Notice = _localization.Get("RebaseWorkbenchForeignFinished");
        }

        // The break notice is shown only while the rebase is in progress and the last done step
        // was a break. Otherwise it is cleared, while any other notice is kept.
        if (snapshot.Native.LastDoneIsBreak && snapshot.Native.IsInProgress)
        {
            Notice = _localization.Get("RebaseWorkbenchBreakStop");
        }
        else if (Notice == _localization.Get("RebaseWorkbenchBreakStop"))
        {
            Notice = null;
        }

        if (snapshot.Native.IsInProgress)
        {
            int done;
            int total;
            if (snapshot.ReplayTotal > 0)
            {
                total = snapshot.ReplayTotal;
                done = Math.Clamp(snapshot.ReplayIndex, 0, total);
            }
            else
            {
                total = snapshot.Native.TodoCommitCount + snapshot.Native.DoneCommitCount;
                done = snapshot.Native.DoneCommitCount;
            }

            // With no known total, the bar becomes indeterminate. Math.Max keeps the displayed
            // total from falling below the done count.
            ProgressIndeterminate = total <= 0;
            ProgressValue = total > 0 ? (double)done / total : 0;
            StatusText = _localization.Format("RebaseWorkbenchProgress", done, Math.Max(total, done));
        }
        else
        {
            // No replay runs any more (aborted, or back to planning), so no progress text stays.
            ProgressIndeterminate = false;
            StatusText = null;
        }

        // Completion replaces the progress text with the completed status and builds the summary
        // from the final snapshot.
        if (Phase == RebaseWorkbenchPhase.Completed)
        {
            CompletedSummary = FormatCompletedSummary(snapshot);
            StatusText = _localization.Get("RebaseWorkbenchCompleted");
        }

        // Almost every command guard and flag below derives from Phase, so all of them are
        // refreshed after each snapshot.
        NotifyPlanCommands();
        ContinueCommand.NotifyCanExecuteChanged();
        SkipCommand.NotifyCanExecuteChanged();
        AbortCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        KeepEmptyCommand.NotifyCanExecuteChanged();
        OpenCommitPageCommand.NotifyCanExecuteChanged();
        SplitCommand.NotifyCanExecuteChanged();
        OpenConflictsCommand.NotifyCanExecuteChanged();
        OpenWorktreeDiffCommand.NotifyCanExecuteChanged();
        ViewHistoryCommand.NotifyCanExecuteChanged();
        RestartCommand.NotifyCanExecuteChanged();
        ForcePushCommand.NotifyCanExecuteChanged();
        KeepPausedAndCloseCommand.NotifyCanExecuteChanged();
        CloseCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsCompleted));
        OnPropertyChanged(nameof(IsEmptyStop));
        OnPropertyChanged(nameof(IsConflictStop));
        OnPropertyChanged(nameof(IsForeign));
        OnPropertyChanged(nameof(IsEditLikeStop));
        OnPropertyChanged(nameof(PrimaryActionLabel));
        OnPropertyChanged(nameof(CloseLabel));
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(CanSkip));
        OnPropertyChanged(nameof(CanKeepEmpty));
        OnPropertyChanged(nameof(CanOpenConflicts));
        OnPropertyChanged(nameof(CanOpenCommitPage));
        OnPropertyChanged(nameof(CanAbort));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(CanViewHistory));
        OnPropertyChanged(nameof(CanRestart));
        OnPropertyChanged(nameof(CanForcePush));
    }

    /// <summary>Applies a next-index progress report while work is running.</summary>
    private void ApplyReplayProgress(RebaseReplayProgress report)
    {
        if (!IsWorking)
        {
            return;
        }

        if (report.Total > 0)
        {
            var done = Math.Clamp(report.NextIndex, 0, report.Total);
            ProgressIndeterminate = false;
            ProgressValue = (double)done / report.Total;
            StatusText = _localization.Format("RebaseWorkbenchProgress", done, report.Total);
        }

        var order = OrderedPlanShas(_snapshot.TransformedTodo, InExecutionOrder());
        // NextIndex serves as both the current position and the done bound. For example, NextIndex
        // 2 marks positions 0 and 1 done and position 2 current.
        ApplyReplayFlags(order, report.NextIndex, report.NextIndex, selectCurrent: false);
    }

    private static IReadOnlyList<string> OrderedPlanShas(
        RebaseTodoDocument? transformed,
        IEnumerable<RebasePlanRowViewModel> rows)
    {
        return transformed is not null
            ? OrderedPlanShas(transformed)
            : [.. rows.Select(row => row.CommitId)];
    }

    /// <summary>Maps native cursor and exact done history back onto display rows.</summary>
    private void ApplyReplayFlagsFromSnapshot(
        RebaseSessionSnapshot snapshot,
        RebaseWorkbenchPhase mapped,
        bool selectCurrent)
    {
        var order = OrderedPlanShas(snapshot.TransformedTodo, InExecutionOrder());
        switch (mapped)
        {
            case RebaseWorkbenchPhase.Planning:
            case RebaseWorkbenchPhase.Aborted:
                ApplyReplayFlags(order, null, 0, selectCurrent: false);
                return;
            case RebaseWorkbenchPhase.Completed:
                ApplyReplayFlags(order, null, int.MaxValue, selectCurrent: false);
                return;
            case RebaseWorkbenchPhase.EditStop:
            case RebaseWorkbenchPhase.SplitStop:
                // Edit and split stops use ReplayIndex minus one. For example, ReplayIndex 3 makes
                // position 2 current and positions 0 and 1 done.
                ApplyReplayFlags(order, snapshot.ReplayIndex - 1, snapshot.ReplayIndex - 1, selectCurrent);
                return;
            case RebaseWorkbenchPhase.Foreign:
                ApplyForeignReplayFlags(snapshot, selectCurrent);
                return;
            default:
                // Other stops use ReplayIndex itself. For example, ReplayIndex 3 makes position 3
                // current and positions 0 to 2 done.
                ApplyReplayFlags(order, snapshot.ReplayIndex, snapshot.ReplayIndex, selectCurrent);
                return;
        }
    }

    /// <summary>Keeps unrelated foreign history states neutral while marking recognized plan rows.</summary>
    private void ApplyForeignReplayFlags(RebaseSessionSnapshot snapshot, bool selectCurrent)
    {
        // Shas are compared case-insensitively, so short or differently cased ids in the done text
        // still match row ids.
        var doneShas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var doneText = snapshot.Native.DoneText;
        if (!string.IsNullOrEmpty(doneText))
        {
            // Unparseable done text leaves the set empty, so no rows are marked done; only the
            // stopped row can still be marked.
            try
            {
                var document = RebaseTodoDocument.Parse(doneText);
                foreach (var line in document.Lines)
                {
                    var sha = line.CommitId;
                    if (!string.IsNullOrEmpty(sha))
                    {
                        doneShas.Add(sha);
                    }
                }
            }
            catch
            {
            }
        }

        var stopped = snapshot.Native.StoppedSha;
        RebasePlanRowViewModel? current = null;
        foreach (var row in Rows)
        {
            // The current row is matched by the native stopped sha rather than by position. The
            // first matching row becomes ReplayCurrentRow.
            var isCurrent = !string.IsNullOrEmpty(stopped) &&
                string.Equals(row.CommitId, stopped, StringComparison.OrdinalIgnoreCase);
            row.IsReplayCurrent = isCurrent;
            row.IsReplayDone = !isCurrent && doneShas.Contains(row.CommitId);
            if (isCurrent && current is null)
            {
                current = row;
            }
        }

        ReplayCurrentRow = current;
        if (selectCurrent && current is not null)
        {
            SelectedRow = current;
        }
    }

    private void ApplyReplayFlags(
        IReadOnlyList<string> orderedShas,
        int? currentPosition,
        int doneBelow,
        bool selectCurrent)
    {
        // Project-unique rows may share a SHA; first semantic mapping wins.
        var positions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first index when a sha repeats, which gives the "first mapping wins"
        // rule.
        for (var i = 0; i < orderedShas.Count; i++)
        {
            positions.TryAdd(orderedShas[i], i);
        }

        RebasePlanRowViewModel? current = null;
        foreach (var row in Rows)
        {
            if (!positions.TryGetValue(row.CommitId, out var position))
            {
                row.IsReplayCurrent = false;
                row.IsReplayDone = false;
                continue;
            }

            // A null currentPosition never equals a position, so no row is current. A doneBelow of
            // int.MaxValue marks every matched row done.
            var isCurrent = currentPosition == position;
            row.IsReplayCurrent = isCurrent;
            row.IsReplayDone = !isCurrent && position < doneBelow;
            if (isCurrent && current is null)
            {
                current = row;
            }
        }

        ReplayCurrentRow = current;
        if (selectCurrent && current is not null)
        {
            SelectedRow = current;
        }
    }

    /// <summary>
    /// Detail rows combine commit files with status data, so they are rebuilt whenever the commit
    /// page's file list changes.
    /// </summary>
    private void OnCommitDetailFilesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RebuildDetailFiles();
    }

    private void OnRepositoryStatusChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so it triggers the same
        // rebuild as a Snapshot change.
        if (e.PropertyName is null or "" or nameof(RepositoryStatusViewModel.Snapshot))
        {
            RebuildDetailFiles();
            OpenConflictsCommand.NotifyCanExecuteChanged();
            OpenWorktreeDiffCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Sets Error, the short headline, and ErrorDetail, the longer text, for the mapped phase. Each
    /// special phase returns early, and the general case handles the rest.
    /// </summary>
    private void ApplyErrorHeadline(RebaseSessionSnapshot snapshot, RebaseWorkbenchPhase mapped)
    {
        var detail = BuildErrorDetail(snapshot);
        var commit = CurrentCommitLabel();
        if (mapped == RebaseWorkbenchPhase.ConflictStop)
        {
            var stillConflicted = _localization.Get("RebaseWorkbenchConflictsRemain");
            ErrorDetail = JoinErrorParts(detail, stillConflicted);
            // If the only snapshot error is the conflicts-remain message itself, it becomes the
            // headline; otherwise the headline names the conflicted commit.
            Error = snapshot.Errors.Count == 1 && snapshot.Errors[0] == stillConflicted
                ? stillConflicted
                : _localization.Format("RebaseWorkbenchCommitConflicted", commit);
            return;
        }

        if (mapped == RebaseWorkbenchPhase.EmptyStop)
        {
            ErrorDetail = JoinErrorParts(_localization.Get("RebaseWorkbenchEmptyAfterConflict"), detail);
            Error = _localization.Format("RebaseWorkbenchCommitEmpty", commit);
            return;
        }

        if (mapped == RebaseWorkbenchPhase.Foreign)
        {
            // Not an error: observing another client's session is informational.
            var notice = _localization.Get("RebaseWorkbenchForeignRebase");
            Notice = notice;
            // Conflicts reported by the repository status take priority over the snapshot's own
            // errors as the foreign-session headline.
            if (Repository.Snapshot?.HasConflicts == true)
            {
                var conflictedMessage = _localization.Get("RebaseWorkbenchForeignConflicts");
                ErrorDetail = JoinErrorParts(detail, conflictedMessage);
                Error = conflictedMessage;
            }
            else if (snapshot.Errors.Count > 0)
            {
                ErrorDetail = JoinErrorParts(detail, notice);
                Error = FirstShortError(snapshot.Errors) ?? notice;
            }
            else
            {
                Error = null;
            }

            return;
        }

        if (mapped == RebaseWorkbenchPhase.ErrorStop)
        {
            // A helper failure gets a fixed headline. Otherwise the first short error is used,
            // falling back to a message naming the failed commit.
            var short1 = IsHelperFailure(snapshot.LastResult)
                ? _localization.Get("RebaseWorkbenchHelperFailed")
                : FirstShortError(snapshot.Errors) ?? _localization.Format("RebaseWorkbenchCommitFailed", commit);
            ErrorDetail = JoinErrorParts(detail, short1);
            Error = short1;
            return;
        }

        // In other phases, all errors are joined one per line, and the transcript is added to the
        // detail text.
        if (snapshot.Errors.Count > 0)
        {
            var raw = string.Join(Environment.NewLine, snapshot.Errors);
            ErrorDetail = JoinErrorParts(raw, Transcript);
            Error = FirstShortError(snapshot.Errors) ?? FirstLine(snapshot.Errors[0]);
        }
        else if (snapshot.LastResult is not { Canceled: true })
        {
            Error = null;
        }
    }
}
