using System.Globalization;
using System.Text;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Storage;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Public methods only schedule work; the matching private Core method does the work while holding
/// the repository's slot in the scheduler. The saved NextIndex and Pause fields are what let an
/// operation pick up where an earlier call stopped.
/// </summary>
public sealed class RebaseSessionService : IRebaseSessionService
{
    /// <summary>
    /// Issues the Git commands that change the repository: cherry-pick, commit, reset, ref updates,
    /// stash and the sequencer actions.
    /// </summary>
    private readonly IGitRebaseCommands _rebase;
    private readonly IGitProcessRunner _runner;
    /// <summary>
    /// Supplies worktree status and revision resolution, which are read again at each decision
    /// point rather than cached.
    /// </summary>
    private readonly IGitQueryService _queries;
    private readonly IRepositoryOperationScheduler _scheduler;

    public RebaseSessionService(
        IGitRebaseCommands rebase,
        IGitProcessRunner runner,
        IGitQueryService queries,
        IRepositoryOperationScheduler scheduler)
    {
        _rebase = rebase;
        _runner = runner;
        _queries = queries;
        _scheduler = scheduler;
    }

    /// <summary>
    /// Only this entry point is scheduled as a local read, because it loads state and status
    /// without changing the worktree. It may still save a corrected Empty pause through
    /// InspectCoreAsync.
    /// </summary>
    public Task<RebaseSessionSnapshot> InspectAsync(string repositoryPath, CancellationToken cancellationToken)
        => _scheduler.RunAsync(repositoryPath, GitWorkKind.LocalRead, token => InspectCoreAsync(repositoryPath, null, false, token), cancellationToken);

    public Task<RebaseSessionSnapshot> CaptureTodoAsync(
        string repositoryPath,
        RebaseStartSpec spec,
        RebaseTodoTransformIntent intent,
        CancellationToken cancellationToken)
        => _scheduler.RunAsync(
            repositoryPath,
            GitWorkKind.LocalWrite,
            token => CaptureCoreAsync(repositoryPath, spec, intent, token),
            cancellationToken);

    public Task<RebaseSessionSnapshot> StartAsync(
        string repositoryPath,
        RebaseStartSpec spec,
        RebaseTodoTransformIntent intent,
        bool acceptReconciliation,
        CancellationToken cancellationToken,
        IProgress<RebaseReplayProgress>? progress = null)
        => _scheduler.RunAsync(
            repositoryPath,
            GitWorkKind.LocalWrite,
            token => StartCoreAsync(repositoryPath, spec, intent, acceptReconciliation, token, progress),
            cancellationToken);

    public Task<RebaseSessionSnapshot> ContinueAsync(
        string repositoryPath,
        CancellationToken cancellationToken,
        IProgress<RebaseReplayProgress>? progress = null)
        => _scheduler.RunAsync(repositoryPath, GitWorkKind.LocalWrite, token => ContinueCoreAsync(repositoryPath, token, progress), cancellationToken);

    public Task<RebaseSessionSnapshot> SkipAsync(
        string repositoryPath,
        CancellationToken cancellationToken,
        IProgress<RebaseReplayProgress>? progress = null)
        => _scheduler.RunAsync(repositoryPath, GitWorkKind.LocalWrite, token => SkipCoreAsync(repositoryPath, token, progress), cancellationToken);

    public Task<RebaseSessionSnapshot> KeepEmptyAsync(
        string repositoryPath,
        CancellationToken cancellationToken,
        IProgress<RebaseReplayProgress>? progress = null)
        => _scheduler.RunAsync(repositoryPath, GitWorkKind.LocalWrite, token => KeepEmptyCoreAsync(repositoryPath, token, progress), cancellationToken);

    public Task<RebaseSessionSnapshot> AbortAsync(string repositoryPath, CancellationToken cancellationToken)
        => _scheduler.RunAsync(repositoryPath, GitWorkKind.LocalWrite, token => AbortCoreAsync(repositoryPath, token), cancellationToken);

    public Task<RebaseSessionSnapshot> ClearAsync(string repositoryPath, CancellationToken cancellationToken)
        => _scheduler.RunAsync(repositoryPath, GitWorkKind.LocalWrite, token => ClearCoreAsync(repositoryPath, token), cancellationToken);

    private async Task<RebaseSessionSnapshot> CaptureCoreAsync(
        string repositoryPath,
        RebaseStartSpec spec,
        RebaseTodoTransformIntent intent,
        CancellationToken cancellationToken)
    {
        var (paths, failure) = await ResolveAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        if (failure is not null)
            return failure;

        // These options can't be expressed as a linear cherry-pick replay, so they are rejected
        // before anything is written to the session directory.
        if (!spec.Interactive)
            return Fail(paths!, "Capturing a rebase todo requires an interactive rebase.");
        if (spec.Root)
            return Fail(paths!, "Root rewriting is not supported by the cherry-pick replay engine.");
        if (spec.RebaseMerges == GitSwitch.Enable)
            return Fail(paths!, "Preserve-merges is not supported by the cherry-pick replay engine.");
        if (spec.Autosquash == GitSwitch.Enable)
            return Fail(paths!, "Autosquash is not supported by the cherry-pick replay engine.");
        if (spec.UpdateRefs == GitSwitch.Enable)
            return Fail(paths!, "Updating other local branches is not supported by the cherry-pick replay engine.");
        // Refuses while Git's own sequencer or a saved replay is active. The returned snapshot is
        // a normal inspection with its Errors replaced by this one message.
        if (IsGitSequencerActive(paths!.GitDir) || LoadValidState(paths)?.ReplayActive == true)
            return (await InspectCoreAsync(repositoryPath, null, false, cancellationToken).ConfigureAwait(false))
                with { Errors = ["A rebase is already in progress."] };

        var (captureError, captureFailure) = await MaterializeCapturedTodoAsync(
            repositoryPath,
            intent,
            paths,
            cancellationToken).ConfigureAwait(false);
        if (captureError is not null)
            return Fail(paths, captureError);

        return PersistTransform(paths, spec, intent, null);
    }

    /// <summary>
    /// Has the same preconditions as capture, then resolves the revisions, saves the full replay
    /// state, records ORIG_HEAD, optionally autostashes, checks out onto and replays.
    /// </summary>
    private async Task<RebaseSessionSnapshot> StartCoreAsync(
        string repositoryPath,
        RebaseStartSpec spec,
        RebaseTodoTransformIntent intent,
        bool acceptReconciliation,
        CancellationToken cancellationToken,
        IProgress<RebaseReplayProgress>? progress = null)
    {
        var (paths, failure) = await ResolveAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        if (failure is not null)
            return failure;

        if (!spec.Interactive)
            return Fail(paths!, "Starting a rebase session requires an interactive rebase.");
        if (spec.Root)
            return Fail(paths!, "Root rewriting is not supported by the cherry-pick replay engine.");
        if (spec.RebaseMerges == GitSwitch.Enable)
            return Fail(paths!, "Preserve-merges is not supported by the cherry-pick replay engine.");
        if (spec.Autosquash == GitSwitch.Enable)
            return Fail(paths!, "Autosquash is not supported by the cherry-pick replay engine.");
        if (spec.UpdateRefs == GitSwitch.Enable)
            return Fail(paths!, "Updating other local branches is not supported by the cherry-pick replay engine.");
        if (IsGitSequencerActive(paths!.GitDir) || LoadValidState(paths)?.ReplayActive == true)
            return (await InspectCoreAsync(repositoryPath, null, false, cancellationToken).ConfigureAwait(false))
                with { Errors = ["A rebase is already in progress."] };

        var (captureError, captureFailure) = await MaterializeCapturedTodoAsync(
            repositoryPath,
            intent,
            paths,
            cancellationToken).ConfigureAwait(false);
        if (captureError is not null)
            return Fail(paths, captureError);

        var persisted = PersistTransform(paths, spec, intent, null);
        if (persisted.Errors.Count > 0)
            return persisted;
        // Stops here, before the worktree is touched, when the plan differs materially from the
        // capture and the caller hasn't accepted it.
        if (persisted.Phase == RebaseSessionPhase.NeedsReconfirm && !acceptReconciliation)
            return persisted;

        var status = await _queries.GetStatusAsync(repositoryPath, isBackgroundRefresh: false, cancellationToken)
            .ConfigureAwait(false);
        // An empty or null Onto falls back to Upstream; for example, Onto "" with Upstream "main"
        // replays onto whatever "main" resolves to.
        var onto = spec.Onto is { Length: > 0 } value ? value : spec.Upstream;
        if (string.IsNullOrWhiteSpace(onto))
            return Fail(paths, "An upstream or onto revision is required.");
        var ontoHash = await _queries.ResolveRevisionAsync(repositoryPath, onto, cancellationToken).ConfigureAwait(false);
        if (ontoHash is null)
            return Fail(paths, $"Could not resolve onto revision '{onto}'.");

        // With no explicit target branch, the branch checked out now is the one that will be
        // rewritten. A detached HEAD with no TargetBranch fails the check below.
        var targetBranch = spec.TargetBranch is { Length: > 0 } target ? target : status.CurrentBranch;
        if (string.IsNullOrWhiteSpace(targetBranch))
            return Fail(paths, "A target branch is required.");
        var targetHead = await _queries.ResolveRevisionAsync(repositoryPath, targetBranch, cancellationToken)
            .ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(targetHead))
            return Fail(paths, $"Could not resolve target branch '{targetBranch}'.");
        if (string.IsNullOrWhiteSpace(status.HeadCommitId))
            return Fail(paths, "Could not resolve HEAD for the rebase session.");
        // The dirty check counts only staged and unstaged entries, and autostash bypasses it
        // entirely.
        if (spec.Autostash != GitSwitch.Enable && (status.StagedCount > 0 || status.UnstagedCount > 0))
            return Fail(paths, "The worktree has uncommitted changes. Commit or stash them, or enable autostash.");

        // Reloads the state PersistTransform just saved, keeping its MessageFiles, reconciliation
        // fields and spec options. The FromSpec fallback applies only if that state can't be read
        // back.
        var state = LoadValidState(paths) ?? RebaseSessionState.FromSpec(spec, persisted.Native.HeadName);
        // Start always counts as accepting reconciliation, because a NeedsReconfirm result has
        // already been returned above unless the caller accepted it.
        state.ReconciliationAccepted = true;
        state.Completed = false;
        state.Aborted = false;
        state.ReplayActive = true;
        state.Pause = RebaseReplayPause.None;
        state.NextIndex = 0;
        state.OntoHash = ontoHash;
        state.TargetBranch = targetBranch;
        // OriginalBranch and OriginalHead record the branch being rewritten, while the
        // OriginalCheckout pair records what was checked out. AbortCoreAsync compares the two
        // pairs to choose how to restore.
        state.OriginalBranch = targetBranch;
        state.OriginalHead = targetHead;
        state.OriginalCheckoutBranch = status.CurrentBranch;
        state.OriginalCheckoutHead = status.HeadCommitId;
        state.StartedUtc = DateTimeOffset.UtcNow;
        state.FinishedUtc = null;
        state.CompletedHead = null;
        state.SquashMessage = null;
        state.SquashFirstSha = null;
        state.MessageFileIndex = 0;
        state.DidAutostash = false;
        // Saved before any ref or worktree change, so an abort after a failure below still has the
        // original branch and heads to restore.
        RebaseSessionStore.Save(paths, state);

        // ORIG_HEAD points at the pre-rebase HEAD. If this update fails, the call returns with
        // ReplayActive already saved as true.
        var originHead = await _rebase.UpdateRefAsync(
            repositoryPath,
            "ORIG_HEAD",
            status.HeadCommitId!,
            cancellationToken).ConfigureAwait(false);
        if (!originHead.Succeeded)
            return await InspectCoreAsync(repositoryPath, originHead, true, cancellationToken).ConfigureAwait(false);

        // Uses IsDirty rather than the staged and unstaged counts checked above, and the stash
        // request includes untracked files.
        if (spec.Autostash == GitSwitch.Enable && status.IsDirty)
        {
            var stash = await _rebase.StashSaveAsync(
                repositoryPath,
                new StashRequest { Message = "MultiGitGui rebase autostash", IncludeUntracked = true },
                cancellationToken).ConfigureAwait(false);
            if (!stash.Succeeded)
                return await InspectCoreAsync(repositoryPath, stash, true, cancellationToken).ConfigureAwait(false);
            // Saved straight away, so Finish or Abort applies the stash back even if the replay
            // stops before completing.
            state.DidAutostash = true;
            RebaseSessionStore.Save(paths, state);
        }

        // Forces the worktree onto the resolved onto commit; the branch ref itself is only moved
        // in FinishAsync or restored in AbortCoreAsync.
        var checkout = await _rebase.ForceCheckoutRevisionAsync(
            repositoryPath,
            ontoHash,
            cancellationToken).ConfigureAwait(false);
        if (!checkout.Succeeded)
            return await InspectCoreAsync(repositoryPath, checkout, true, cancellationToken).ConfigureAwait(false);

        return await ReplayFromAsync(
            repositoryPath,
            paths,
            state,
            checkout,
            cancellationToken,
            progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Resumes a paused replay. It handles three cases: a conflicted no-commit row whose conflicts
    /// the user has resolved, a stop where CHERRY_PICK_HEAD exists, and any other pause, which
    /// simply retries from NextIndex.
    /// </summary>
    private async Task<RebaseSessionSnapshot> ContinueCoreAsync(string repositoryPath, CancellationToken cancellationToken, IProgress<RebaseReplayProgress>? progress = null)
    {
        var (paths, failure) = await ResolveAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        if (failure is not null)
            return failure;

        // When Git's own rebase directory is present, the native rebase owns the repository and
        // Continue becomes git rebase --continue.
        if (HasNativeRebaseDir(paths!.GitDir))
            return await DriveForeignRebaseAsync(
                repositoryPath,
                paths,
                SequencerAction.Continue,
                cancellationToken).ConfigureAwait(false);

        var state = LoadValidState(paths);
        if (state is null || !state.ReplayActive)
            return Fail(paths, "Cannot continue because no rebase is in progress.");

        // A conflict pause without CHERRY_PICK_HEAD is treated as a stop on a staged no-commit
        // row, which must be advanced and possibly closed by hand.
        if (state.Pause == RebaseReplayPause.Conflict && !File.Exists(Path.Combine(paths.GitDir, "CHERRY_PICK_HEAD")))
        {
            var capturedAfterConflict = RebaseSessionStore.TryReadTodo(paths.TransformedTodo);
            var stagedLines = capturedAfterConflict is null ? new List<RebaseTodoLine>() : CommitLines(capturedAfterConflict);
            if (capturedAfterConflict is not null && IsStagedRow(stagedLines, state.NextIndex))
            {
                var status = await _queries.GetStatusAsync(repositoryPath, isBackgroundRefresh: false, cancellationToken)
                    .ConfigureAwait(false);
                // If conflicts remain, nothing advances; the state is saved unchanged and the
                // snapshot still reports a conflict stop.
                if (status.HasConflicts)
                {
                    RebaseSessionStore.Save(paths, state);
                    return await InspectCoreAsync(repositoryPath, null, false, cancellationToken).ConfigureAwait(false);
                }

                // The resolved changes stay staged; advancing past the row adds them to the
                // pending squash group.
                state.NextIndex++;
                state.Pause = RebaseReplayPause.None;
                RebaseSessionStore.Save(paths, state);
                // Closes the group when the resolved row was its last one. For example, with pick
                // A, squash B, pick C and a conflict on B at index 1, NextIndex becomes 2, row 2
                // is a pick, so the group is committed using B's sha.
                if (state.NextIndex >= stagedLines.Count
                    || stagedLines[state.NextIndex].Action is not
                        (RebaseTodoAction.Squash or RebaseTodoAction.Fixup))
                {
                    var groupError = await CloseSquashGroupAsync(
                        repositoryPath,
                        paths,
                        state,
                        stagedLines[state.NextIndex - 1].CommitId ?? string.Empty,
                        cancellationToken).ConfigureAwait(false);
                    if (groupError is not null)
                        return groupError;
                }

                // Passes no lastResult, so the replay snapshot reports only what happens from here
                // on.
                return await ReplayFromAsync(
                    repositoryPath,
                    paths,
                    state,
                    null,
                    cancellationToken,
                    progress).ConfigureAwait(false);
            }
        }

        GitCommandResult? lastResult = null;
        var isCherryPickStop = File.Exists(Path.Combine(paths.GitDir, "CHERRY_PICK_HEAD"));
        if (isCherryPickStop)
        {
            // Lets cherry-pick --continue create the commit for the resolved row.
            lastResult = await _rebase.RunSequencerAsync(
                repositoryPath,
                SequencerOperation.CherryPick,
                SequencerAction.Continue,
                cancellationToken).ConfigureAwait(false);
            if (!lastResult.Succeeded)
            {
                // A failed continue is sorted into a conflict or empty pause; any other failure
                // leaves Pause as it was.
                var statusAfterFailure = await _queries.GetStatusAsync(
                    repositoryPath,
                    isBackgroundRefresh: false,
                    cancellationToken).ConfigureAwait(false);
                if (statusAfterFailure.HasConflicts)
                    state.Pause = RebaseReplayPause.Conflict;
                else if (IsEmptyCherryPick(lastResult))
                    state.Pause = RebaseReplayPause.Empty;
                RebaseSessionStore.Save(paths, state);
                return await InspectCoreAsync(repositoryPath, lastResult, true, cancellationToken).ConfigureAwait(false);
            }

            // A reword row stopped by a conflict still takes its planned message once resolved.
            var stoppedTodo = RebaseSessionStore.TryReadTodo(paths.TransformedTodo);
            // The row is still at NextIndex because the replay loop doesn't advance on a conflict.
            // Taking the planned message here consumes it, so later reword rows still receive
            // their own messages.
            if (stoppedTodo is not null && CommitLines(stoppedTodo).ElementAtOrDefault(state.NextIndex) is { Action: RebaseTodoAction.Reword }
                && TakePlannedMessage(state) is { } rewordMessage)
                lastResult = await _rebase.AmendMessageOnlyAsync(repositoryPath, rewordMessage, cancellationToken).ConfigureAwait(false);

            // The stopped row is now committed, so the replay resumes at the following row.
            state.NextIndex++;
            state.Pause = RebaseReplayPause.None;
            RebaseSessionStore.Save(paths, state);
        }
        else
        {
            // With no cherry-pick in progress, the replay retries the row at NextIndex. After an
            // edit stop, NextIndex already points past the edited row.
            state.Pause = RebaseReplayPause.None;
            RebaseSessionStore.Save(paths, state);
        }

        return await ReplayFromAsync(repositoryPath, paths, state, lastResult, cancellationToken, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Skips the stopped row and resumes. Any partly built squash message and first sha are
    /// dropped, so later squash or fixup rows start a new group.
    /// </summary>
    private async Task<RebaseSessionSnapshot> SkipCoreAsync(string repositoryPath, CancellationToken cancellationToken, IProgress<RebaseReplayProgress>? progress = null)
    {
        var (paths, failure) = await ResolveAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        if (failure is not null)
            return failure;

        if (HasNativeRebaseDir(paths!.GitDir))
            return await DriveForeignRebaseAsync(
                repositoryPath,
                paths,
                SequencerAction.Skip,
                cancellationToken).ConfigureAwait(false);

        var state = LoadValidState(paths);
        if (state is null || !state.ReplayActive)
            return Fail(paths, "Cannot skip because no rebase is in progress.");

        GitCommandResult? lastResult = null;
        var isCherryPickStop = File.Exists(Path.Combine(paths.GitDir, "CHERRY_PICK_HEAD"));
        // cherry-pick --skip discards the stopped pick, and NextIndex moves past it.
        if (isCherryPickStop)
        {
            lastResult = await _rebase.RunSequencerAsync(
                repositoryPath,
                SequencerOperation.CherryPick,
                SequencerAction.Skip,
                cancellationToken).ConfigureAwait(false);
            if (!lastResult.Succeeded)
                return await InspectCoreAsync(repositoryPath, lastResult, true, cancellationToken).ConfigureAwait(false);
            state.NextIndex++;
        }
        else
        {
            // A conflicted no-commit row leaves no CHERRY_PICK_HEAD, so its staged conflict is
            // discarded with a hard reset to HEAD instead.
            if (state.Pause == RebaseReplayPause.Conflict)
            {
                lastResult = await _rebase.ResetAsync(repositoryPath, ResetMode.Hard, "HEAD", cancellationToken)
                    .ConfigureAwait(false);
                if (!lastResult.Succeeded)
                    return await InspectCoreAsync(repositoryPath, lastResult, true, cancellationToken).ConfigureAwait(false);
            }
            // The edit row was already counted when the replay paused, so skipping from an edit
            // stop resumes at the row after it without a second increment.
            if (state.Pause != RebaseReplayPause.Edit)
                state.NextIndex++;
        }

        state.Pause = RebaseReplayPause.None;
        state.SquashMessage = null;
        state.SquashFirstSha = null;
        RebaseSessionStore.Save(paths, state);
        return await ReplayFromAsync(repositoryPath, paths, state, lastResult, cancellationToken, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the stopped empty pick as an empty commit and resumes. Unlike Continue and Skip, it
    /// doesn't hand off to a native rebase.
    /// </summary>
    private async Task<RebaseSessionSnapshot> KeepEmptyCoreAsync(string repositoryPath, CancellationToken cancellationToken, IProgress<RebaseReplayProgress>? progress = null)
    {
        var (paths, failure) = await ResolveAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        if (failure is not null)
            return failure;

        var state = LoadValidState(paths!);
        if (state is null || !state.ReplayActive)
            return Fail(paths!, "Cannot keep an empty commit because no rebase is in progress.");

        // On failure the pause is set back to Empty, so the user can retry keep-empty or choose
        // skip.
        var result = await _rebase.CommitAllowEmptyReuseMessageAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            state.Pause = RebaseReplayPause.Empty;
            RebaseSessionStore.Save(paths!, state);
            return await InspectCoreAsync(repositoryPath, result, true, cancellationToken).ConfigureAwait(false);
        }

        state.NextIndex++;
        state.Pause = RebaseReplayPause.None;
        RebaseSessionStore.Save(paths!, state);
        return await ReplayFromAsync(repositoryPath, paths!, state, result, cancellationToken, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Undoes a session: aborts any cherry-pick, restores the recorded branch and checkout heads,
    /// reapplies the autostash, and saves the state as aborted.
    /// </summary>
    private async Task<RebaseSessionSnapshot> AbortCoreAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        var (paths, failure) = await ResolveAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        if (failure is not null)
            return failure;

        if (HasNativeRebaseDir(paths!.GitDir))
            return await DriveForeignRebaseAsync(
                repositoryPath,
                paths,
                SequencerAction.Abort,
                cancellationToken).ConfigureAwait(false);

        // Missing or unreadable state becomes an empty record, so the abort still clears a
        // leftover cherry-pick but restores no refs.
        var state = LoadValidState(paths) ?? new RebaseSessionState();
        GitCommandResult? last = null;
        if (System.IO.File.Exists(Path.Combine(paths.GitDir, "CHERRY_PICK_HEAD")))
        {
            last = await _rebase.RunSequencerAsync(repositoryPath, SequencerOperation.CherryPick, SequencerAction.Abort, cancellationToken).ConfigureAwait(false);
        }

        // These four values come from StartCoreAsync; a state saved only by capture leaves them
        // unset.
        var targetRef = state.OriginalBranch;
        var targetHead = state.OriginalHead;
        var checkoutRef = state.OriginalCheckoutBranch;
        var checkoutHead = state.OriginalCheckoutHead;

        // When the rewritten branch is also the checked-out branch, forcing it back and
        // hard-resetting the worktree restores both in one path.
        if (!string.IsNullOrEmpty(targetRef)
            && !string.IsNullOrEmpty(checkoutRef)
            && string.Equals(targetRef, checkoutRef, StringComparison.Ordinal)
            && targetRef!.Length > 0
            && targetHead is { Length: > 0 })
        {
            last = await _rebase.ForceMoveBranchAsync(repositoryPath, targetRef, targetHead, cancellationToken)
                .ConfigureAwait(false);
            if (last.Succeeded)
                last = await _rebase.ResetAsync(repositoryPath, ResetMode.Hard, targetHead, cancellationToken)
                    .ConfigureAwait(false);
        }
        else
        {
            // When the branches differ, the rewritten branch is restored by a plain ref update,
            // without checking it out.
            if (targetRef is { Length: > 0 } && targetHead is { Length: > 0 })
            {
                last = await _rebase.UpdateRefAsync(
                    repositoryPath,
                    $"refs/heads/{targetRef}",
                    targetHead,
                    cancellationToken).ConfigureAwait(false);
            }

            GitCommandResult? checkoutResult = null;
            // A checked-out branch is forced back to its original head, then the worktree is reset
            // to match.
            if (checkoutRef is { Length: > 0 } && checkoutHead is { Length: > 0 })
            {
                checkoutResult = await _rebase.ForceMoveBranchAsync(repositoryPath, checkoutRef, checkoutHead, cancellationToken)
                    .ConfigureAwait(false);
                if (checkoutResult.Succeeded)
                    checkoutResult = await _rebase.ResetAsync(repositoryPath, ResetMode.Hard, checkoutHead, cancellationToken)
                        .ConfigureAwait(false);
            }
            else if (checkoutHead is { Length: > 0 })
            {
                checkoutResult = await _rebase.ForceCheckoutRevisionAsync(repositoryPath, checkoutHead, cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (targetRef is { Length: > 0 } && targetHead is { Length: > 0 })
            {
                checkoutResult = await _rebase.ForceMoveBranchAsync(repositoryPath, targetRef, targetHead, cancellationToken)
                    .ConfigureAwait(false);
                if (checkoutResult.Succeeded)
                    checkoutResult = await _rebase.ResetAsync(repositoryPath, ResetMode.Hard, targetHead, cancellationToken)
                        .ConfigureAwait(false);
            }

            // Keeps the first failure. For example, if the ref update failed, that result is kept
            // and the checkout result is dropped.
            if (checkoutResult is not null && (last is null || last.Succeeded))
                last = checkoutResult;
        }

        if (state.DidAutostash)
        {
            // Applies stash entry 0; the flag is cleared only on success, so a failed apply leaves
            // DidAutostash set in the saved state.
            var autostash = await _rebase.StashApplyAsync(repositoryPath, 0, true, false, cancellationToken)
                .ConfigureAwait(false);
            if (last is null || last.Succeeded)
                last = autostash;
            if (autostash.Succeeded)
                state.DidAutostash = false;
        }
        state.Aborted = true;
        state.Completed = false;
        state.ReplayActive = false;
        state.Pause = RebaseReplayPause.None;
        state.SquashMessage = null;
        state.SquashFirstSha = null;
        state.FinishedUtc = DateTimeOffset.UtcNow;
        RebaseSessionStore.Save(paths, state);
        // Reports failure only when the last kept result failed; an abort with nothing to undo
        // reports none.
        return await InspectCoreAsync(repositoryPath, last, last is not null && !last.Succeeded, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs git rebase with the given action for a rebase that Git itself owns.
    /// </summary>
    private async Task<RebaseSessionSnapshot> DriveForeignRebaseAsync(
        string repositoryPath,
        RebaseSessionPaths paths,
        SequencerAction action,
        CancellationToken cancellationToken)
    {
        var result = await _rebase.RunSequencerAsync(
            repositoryPath,
            SequencerOperation.Rebase,
            action,
            cancellationToken).ConfigureAwait(false);

        // The session is closed only when the command succeeds and the native rebase directory is
        // gone. A rebase that stops again leaves the saved state as it was.
        if (result.Succeeded && !HasNativeRebaseDir(paths.GitDir))
        {
            var state = LoadValidState(paths) ?? new RebaseSessionState();
            state.ReplayActive = false;
            state.Pause = RebaseReplayPause.None;
            state.SquashMessage = null;
            state.SquashFirstSha = null;
            // Continue and skip that finish the native rebase count as completed; abort counts as
            // aborted.
            state.Completed = action != SequencerAction.Abort;
            state.Aborted = action == SequencerAction.Abort;
            state.FinishedUtc = DateTimeOffset.UtcNow;
            RebaseSessionStore.Save(paths, state);
        }

        return await InspectCoreAsync(repositoryPath, result, !result.Succeeded, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the session directory once nothing is running, so the next inspection reports no
    /// session.
    /// </summary>
    private async Task<RebaseSessionSnapshot> ClearCoreAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        var (paths, failure) = await ResolveAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        if (failure is not null)
            return failure;

        var state = LoadValidState(paths!);
        // Clearing while a replay or sequencer is active would lose the state needed to continue
        // or abort.
        if (state?.ReplayActive == true
            || IsGitSequencerActive(paths!.GitDir))
            return Fail(paths!, "Cannot clear an in-progress rebase session.");

        try
        {
            // Only IOException is turned into a failure snapshot; other exceptions from the delete
            // propagate to the caller.
            if (Directory.Exists(paths!.SessionDirectory))
                Directory.Delete(paths.SessionDirectory, recursive: true);
        }
        catch (IOException exception)
        {
            return Fail(paths!, exception.Message);
        }

        // The returned snapshot carries only the git directory, because the session files no
        // longer exist.
        return RebaseSessionSnapshot.None with { GitDir = paths!.GitDir };
    }

    /// <summary>
    /// Replays commit rows from state.NextIndex to the end, saving the state after each step. It
    /// returns at the first stop and calls FinishAsync once every row has been used.
    /// </summary>
    private async Task<RebaseSessionSnapshot> ReplayFromAsync(
        string repositoryPath,
        RebaseSessionPaths paths,
        RebaseSessionState state,
        GitCommandResult? lastResult,
        CancellationToken cancellationToken,
        IProgress<RebaseReplayProgress>? progress = null)
    {
        var captured = RebaseSessionStore.TryReadTodo(paths.TransformedTodo);
        if (captured is null)
            return Fail(paths, "The transformed rebase todo is missing.", lastResult);

        // NextIndex counts only commit-bearing rows, so comment and other non-commit lines never
        // affect positions.
        var lines = CommitLines(captured);
        while (state.NextIndex < lines.Count)
        {
            // Cancellation is checked between rows and propagates as an exception. Rows finished
            // earlier are already saved, so a later Continue resumes from NextIndex.
            cancellationToken.ThrowIfCancellationRequested();
            var line = lines[state.NextIndex];
            progress?.Report(new RebaseReplayProgress(state.NextIndex, lines.Count, line.CommitId));
            // Drop rows and rows without a commit id advance without any Git call; the second
            // report gives the position of the next row.
            if (line.Action == RebaseTodoAction.Drop)
            {
                state.NextIndex++;
                RebaseSessionStore.Save(paths, state);
                progress?.Report(new RebaseReplayProgress(
                    state.NextIndex,
                    lines.Count,
                    state.NextIndex < lines.Count ? lines[state.NextIndex].CommitId : null));
                continue;
            }

            if (line.CommitId is not { Length: > 0 } sha)
            {
                state.NextIndex++;
                RebaseSessionStore.Save(paths, state);
                progress?.Report(new RebaseReplayProgress(
                    state.NextIndex,
                    lines.Count,
                    state.NextIndex < lines.Count ? lines[state.NextIndex].CommitId : null));
                continue;
            }

            // A staged row is any squash or fixup row, or a non-edit row followed by one. For pick
            // A, fixup B, pick C, rows A and B are staged and C is not.
            var noCommit = IsStagedRow(lines, state.NextIndex);
            if (noCommit || line.Action is RebaseTodoAction.Squash or RebaseTodoAction.Fixup)
            {
                // The group keeps the sha of its first row, which CloseSquashGroupAsync may use as
                // the author-date source.
                state.SquashFirstSha ??= sha;
                // Fixup rows add their changes but no message text.
                if (line.Action != RebaseTodoAction.Fixup)
                {
                    // Planned messages are taken in order, one per message-bearing (reword or squash)
                    // row; the pick heading a group keeps its own message, read from Git.
                    var planned = line.Action is RebaseTodoAction.Reword or RebaseTodoAction.Squash ? TakePlannedMessage(state) : null;
                    var message = planned ?? await MessageForAsync(repositoryPath, sha, line, cancellationToken)
                        .ConfigureAwait(false);
                    // Messages are joined with a blank line; for example, "Add parser" followed by
                    // a squash row "Handle errors" gives "Add parser\n\nHandle errors".
                    state.SquashMessage = string.IsNullOrEmpty(state.SquashMessage)
                        ? message
                        : state.SquashMessage + "\n\n" + message;
                }
            }
            else
            {
                // A plain row ends any group message, so a later group starts with an empty one.
                state.SquashMessage = null;
            }

            // Staged rows are applied without committing; other rows may fast-forward. AllowEmpty
            // follows the session's KeepEmpty option.
            var pick = await _rebase.CherryPickAsync(
                repositoryPath,
                new CherryPickRequest
                {
                    Revisions = [sha],
                    NoCommit = noCommit,
                    FastForward = !noCommit,
                    AllowEmpty = state.KeepEmpty,
                    GpgSign = state.GpgSign,
                },
                cancellationToken).ConfigureAwait(false);

            if (!pick.Succeeded)
            {
                var status = await _queries.GetStatusAsync(repositoryPath, isBackgroundRefresh: false, cancellationToken)
                    .ConfigureAwait(false);
                // Conflicts are checked first, and NextIndex stays on the conflicted row so
                // Continue or Skip find it there.
                if (status.HasConflicts)
                {
                    state.Pause = RebaseReplayPause.Conflict;
                    RebaseSessionStore.Save(paths, state);
                    return await InspectCoreAsync(repositoryPath, pick, true, cancellationToken).ConfigureAwait(false);
                }

                // The empty-pick check goes by the text of Git's output, because the process
                // result has no separate code for it.
                if (IsEmptyCherryPick(pick))
                {
                    // The Drop policy skips the empty pick and advances. A failed skip stops with
                    // an error pause on the same row.
                    if (state.EmptyPolicy == RebaseEmptyPolicy.Drop)
                    {
                        var seqPath = Path.Combine(paths.GitDir, "CHERRY_PICK_HEAD");
                        if (File.Exists(seqPath))
                        {
                            var skip = await _rebase.RunSequencerAsync(
                                repositoryPath,
                                SequencerOperation.CherryPick,
                                SequencerAction.Skip,
                                cancellationToken).ConfigureAwait(false);
                            if (!skip.Succeeded)
                            {
                                state.Pause = RebaseReplayPause.Error;
                                RebaseSessionStore.Save(paths, state);
                                return await InspectCoreAsync(repositoryPath, skip, true, cancellationToken).ConfigureAwait(false);
                            }
                        }
                        state.NextIndex++;
                        RebaseSessionStore.Save(paths, state);
                        continue;
                    }

                    // The Keep policy commits the empty pick with its own message; if that fails,
                    // the replay stops at an empty pause.
                    if (state.EmptyPolicy == RebaseEmptyPolicy.Keep)
                    {
                        var empty = await _rebase.CommitAllowEmptyReuseMessageAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
                        if (!empty.Succeeded)
                        {
                            state.Pause = RebaseReplayPause.Empty;
                            RebaseSessionStore.Save(paths, state);
                            return await InspectCoreAsync(repositoryPath, empty, true, cancellationToken).ConfigureAwait(false);
                        }
                        lastResult = empty;
                        state.NextIndex++;
                        RebaseSessionStore.Save(paths, state);
                        continue;
                    }

                    // Any other empty policy stops and lets the user choose between KeepEmpty and
                    // Skip.
                    state.Pause = RebaseReplayPause.Empty;
                    RebaseSessionStore.Save(paths, state);
                    return await InspectCoreAsync(repositoryPath, pick, true, cancellationToken).ConfigureAwait(false);
                }

                // A failure that is neither a conflict nor an empty pick stops with an error
                // pause. A later Continue retries the same row.
                state.Pause = RebaseReplayPause.Error;
                RebaseSessionStore.Save(paths, state);
                return await InspectCoreAsync(repositoryPath, pick, true, cancellationToken).ConfigureAwait(false);
            }

            lastResult = pick;
            // Only committed reword rows are amended here; a staged reword row has already added
            // its planned message to the group.
            if (line.Action == RebaseTodoAction.Reword && !noCommit)
            {
                var message = TakePlannedMessage(state) ?? await MessageForAsync(repositoryPath, sha, line, cancellationToken)
                    .ConfigureAwait(false);
                var reworded = await _rebase.AmendMessageOnlyAsync(repositoryPath, message, cancellationToken).ConfigureAwait(false);
                if (!reworded.Succeeded)
                {
                    state.Pause = RebaseReplayPause.Error;
                    RebaseSessionStore.Save(paths, state);
                    return await InspectCoreAsync(repositoryPath, reworded, true, cancellationToken).ConfigureAwait(false);
                }
                lastResult = reworded;
            }

            // An edit row is counted before pausing, so Continue resumes after it.
            // SynthesizeNative uses NextIndex - 1 to find the row that stopped.
            if (line.Action == RebaseTodoAction.Edit)
            {
                state.NextIndex++;
                state.Pause = RebaseReplayPause.Edit;
                RebaseSessionStore.Save(paths, state);
                return await InspectCoreAsync(repositoryPath, lastResult, false, cancellationToken).ConfigureAwait(false);
            }

            // Without squash rows there is no group to close. For pick A, squash B, pick C at B
            // (index 1), the next row is a pick, so B closes the group.
            var nextIsStaged = state.NextIndex + 1 < lines.Count
                && lines[state.NextIndex + 1].Action is RebaseTodoAction.Squash or RebaseTodoAction.Fixup;
            var closeStaged = noCommit && !nextIsStaged;
            if (closeStaged)
            {
                var groupError = await CloseSquashGroupAsync(repositoryPath, paths, state, sha, cancellationToken)
                    .ConfigureAwait(false);
                if (groupError is not null)
                    return groupError;
            }

            // This increment only happens after a successful pick, reword and group close, so a
            // failed step leaves NextIndex on its row.
            state.NextIndex++;
            RebaseSessionStore.Save(paths, state);
        }

        return await FinishAsync(repositoryPath, paths, state, lastResult, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Commits the staged changes of a squash group. It returns null on success and a stopped
    /// snapshot on failure, which the caller returns as is.
    /// </summary>
    private async Task<RebaseSessionSnapshot?> CloseSquashGroupAsync(
        string repositoryPath,
        RebaseSessionPaths paths,
        RebaseSessionState state,
        string lastSha,
        CancellationToken cancellationToken)
    {
        var message = state.SquashMessage;
        // A group with no collected text, such as an all-fixup run after a staged pick, takes the
        // full message of lastSha.
        if (string.IsNullOrWhiteSpace(message))
            message = await MessageForAsync(repositoryPath, lastSha, null, cancellationToken).ConfigureAwait(false);

        string? authorDate = null;
        // With the default date policy the first commit of the group is the date source. Any other
        // policy uses the last commit. Refresh passes no date, so the commit takes the current one.
        var dateSource = state.SquashDate != default(SquashDatePolicy)
            ? lastSha
            : state.SquashFirstSha ?? lastSha;
        if (state.SquashDate is not SquashDatePolicy.Refresh)
            authorDate = await ReadCommitAuthorWhenAsync(repositoryPath, dateSource, cancellationToken).ConfigureAwait(false);

        // GpgSign maps to two flags; a setting that is neither Enable nor Disable passes neither,
        // leaving Git's configuration to decide.
        var commit = await _rebase.CommitAsync(
            repositoryPath,
            new CommitRequest
            {
                Message = message,
                AllowEmpty = state.KeepEmpty,
                GpgSign = state.GpgSign == GitSwitch.Enable,
                NoGpgSign = state.GpgSign == GitSwitch.Disable,
                AuthorDate = authorDate,
            },
            cancellationToken).ConfigureAwait(false);
        // Cleared before the result is checked, so the saved state no longer holds the group's
        // text or first sha after this call.
        state.SquashMessage = null;
        state.SquashFirstSha = null;
        if (!commit.Succeeded)
        {
            state.Pause = RebaseReplayPause.Error;
            RebaseSessionStore.Save(paths, state);
            return await InspectCoreAsync(repositoryPath, commit, true, cancellationToken).ConfigureAwait(false);
        }

        RebaseSessionStore.Save(paths, state);
        return null;
    }

    /// <summary>
    /// Moves the target branch to the replayed HEAD, reapplies the autostash, and saves the session
    /// as completed, with the final head and a row count.
    /// </summary>
    private async Task<RebaseSessionSnapshot> FinishAsync(string repositoryPath, RebaseSessionPaths paths, RebaseSessionState state, GitCommandResult? lastResult, CancellationToken cancellationToken)
    {
        var status = await _queries.GetStatusAsync(repositoryPath, isBackgroundRefresh: false, cancellationToken).ConfigureAwait(false);
        // TargetBranch was set at start; OriginalBranch is only consulted when it is null.
        var targetRef = state.TargetBranch ?? state.OriginalBranch;
        // The branch is moved only when both a branch name and a HEAD commit are known; otherwise
        // the session still completes.
        if (targetRef is { Length: > 0 } && status.HeadCommitId is { Length: > 0 } headAfter)
        {
            var moved = await _rebase.ForceMoveBranchAsync(repositoryPath, targetRef, headAfter, cancellationToken).ConfigureAwait(false);
            if (!moved.Succeeded)
            {
                state.Pause = RebaseReplayPause.Error;
                RebaseSessionStore.Save(paths, state);
                return await InspectCoreAsync(repositoryPath, moved, true, cancellationToken).ConfigureAwait(false);
            }
            lastResult = moved;
        }

        if (state.DidAutostash)
        {
            var autostash = await _rebase.StashApplyAsync(repositoryPath, 0, true, false, cancellationToken)
                .ConfigureAwait(false);
            // A failed stash apply becomes the reported result, but the flag is cleared either way
            // and the session is still marked completed.
            lastResult = !autostash.Succeeded
                ? autostash
                : lastResult ?? autostash;
            state.DidAutostash = false;
        }

        state.ReplayActive = false;
        state.Pause = RebaseReplayPause.None;
        state.Completed = true;
        state.Aborted = false;
        state.FinishedUtc = DateTimeOffset.UtcNow;

        // Status is read again after the branch move and stash apply, so CompletedHead reflects
        // the final HEAD.
        var afterStatus = await _queries.GetStatusAsync(repositoryPath, isBackgroundRefresh: false, cancellationToken).ConfigureAwait(false);
        state.CompletedHead = afterStatus.HeadCommitId;

        var transformed = RebaseSessionStore.TryReadTodo(paths.TransformedTodo);
        if (transformed is not null)
            state.RewrittenCount = CommitLines(transformed).Count(l => l.Action != RebaseTodoAction.Drop);
        RebaseSessionStore.Save(paths, state);
        return await InspectCoreAsync(repositoryPath, lastResult, lastResult is { Succeeded: false }, cancellationToken).ConfigureAwait(false);
    }

    private async Task<(string? ErrorMessage, GitCommandResult? Failed)> MaterializeCapturedTodoAsync(
        string repositoryPath,
        RebaseTodoTransformIntent intent,
        RebaseSessionPaths paths,
        CancellationToken cancellationToken)
    {
        // The session directory may not exist yet on a first capture.
        Directory.CreateDirectory(paths.SessionDirectory);
        var text = new StringBuilder();
        foreach (var planned in intent.Commits)
        {
            var commitId = await ResolvePlanCommitIdAsync(repositoryPath, planned.CommitId, cancellationToken)
                .ConfigureAwait(false);
            // Commit ids that can't be resolved are left out without an error; only a completely
            // empty result fails.
            if (commitId is null)
                continue;
            // Each line has the form "pick <full id> <subject>", and the subject falls back to the
            // id as written in the plan.
            var subject = FirstTodoSubject(planned.Subject) ?? planned.CommitId;
            text.Append("pick ").Append(commitId).Append(' ').Append(subject).Append('\n');
        }

        foreach (var add in intent.Adds.Where(item => !item.IsMerge))
        {
            var commitId = await ResolvePlanCommitIdAsync(repositoryPath, add.CommitId, cancellationToken).ConfigureAwait(false);
            if (commitId is null)
                continue;
            var subject = FirstTodoSubject(add.Subject) ?? add.CommitId;
            text.Append("pick ").Append(commitId).Append(' ').Append(subject).Append('\n');
        }

        if (text.Length == 0)
            return ("The rebase plan is empty.", null);

        // The text is parsed back into a document so the store writes it in its own format.
        var document = RebaseTodoDocument.Parse(text.ToString());
        RebaseSessionStore.WriteTodo(paths.CapturedTodo, document);
        return (null, null);
    }

    /// <summary>
    /// Hands out planned messages in order. For example, with two MessageFiles and MessageFileIndex
    /// 2, it returns null and the caller reads the commit's own message.
    /// </summary>
    private static string? TakePlannedMessage(RebaseSessionState state)
    {
        if (state.MessageFileIndex >= state.MessageFiles.Count)
            return null;

        var message = state.MessageFiles[state.MessageFileIndex];
        state.MessageFileIndex++;
        return message;
    }

    private async Task<string> MessageForAsync(string repositoryPath, string sha, RebaseTodoLine? line, CancellationToken cancellationToken)
    {
        // %B gives the raw full commit message. The read is marked as background and isn't logged.
        var result = await _runner.RunAsync(new GitCommandRequest
        {
            WorkingDirectory = repositoryPath,
            Arguments = ["log", "-1", "--format=%B", sha],
            IsBackgroundRead = true,
            Log = false,
            Label = "Read commit message",
        }, cancellationToken).ConfigureAwait(false);
        if (result.Succeeded)
        {
            // Only trailing newlines and spaces are removed; a message that trims to nothing falls
            // through to the fallbacks.
            var trimmed = result.StandardOutput.TrimEnd('\n', '\r', ' ');
            if (trimmed.Length > 0)
                return trimmed;
        }

        return line?.Subject is { Length: > 0 } subject ? subject : sha;
    }

    private async Task<string?> ReadCommitAuthorWhenAsync(string repositoryPath, string sha, CancellationToken cancellationToken)
    {
        // %aI prints the author date in strict ISO 8601 form, including its offset.
        var result = await _runner.RunAsync(new GitCommandRequest
        {
            WorkingDirectory = repositoryPath,
            Arguments = ["log", "-1", "--format=%aI", sha],
            IsBackgroundRead = true,
            Log = false,
            Label = "Read commit author date",
        }, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
            return null;
        var text = result.StandardOutput.Trim();
        // The parsed date is converted to UTC and written with a trailing Z, so any offset is
        // folded into the time. Output that can't be parsed gives null, and the commit then takes
        // the current time.
        if (DateTimeOffset.TryParse(text, out var when))
            return when.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        return null;
    }

    /// <summary>
    /// A full 40-digit hex id is used as is without running Git; anything else, including short ids
    /// and branch names, is resolved through the query service.
    /// </summary>
    private async Task<string?> ResolvePlanCommitIdAsync(string repositoryPath, string commitId, CancellationToken cancellationToken)
    {
        if (IsFullObjectId(commitId))
            return commitId;
        return await _queries.ResolveRevisionAsync(repositoryPath, commitId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uri.IsHexDigit accepts both letter cases. Ids of any other length, such as 64-digit ones,
    /// take the resolution path.
    /// </summary>
    private static bool IsFullObjectId(string value)
        => value.Length == 40 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Returns the first line of the trimmed subject. For example, "  Fix typo\nmore" gives "Fix
    /// typo", and whitespace-only input gives null.
    /// </summary>
    private static string? FirstTodoSubject(string? subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
            return null;
        var trimmed = subject.AsSpan().Trim();
        var separator = trimmed.IndexOfAny('\r', '\n');
        return separator >= 0 ? trimmed[..separator].ToString() : trimmed.ToString();
    }

    private async Task<RebaseSessionSnapshot> InspectCoreAsync(string repositoryPath, GitCommandResult? lastResult, bool lastFailed, CancellationToken cancellationToken)
    {
        var (paths, failure) = await ResolveAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        // Keeps the caller's result when path resolution fails, so the Git failure isn't lost.
        if (failure is not null)
            return failure with { LastResult = lastResult ?? failure.LastResult };

        var disk = NativeRebaseState.Read(paths!.GitDir);
        var load = RebaseSessionStore.Load(paths);
        // Only a successfully loaded schema-2 record counts as the session state. Any other schema
        // is reported through schemaMismatch.
        var state = load.Outcome == JsonLoadOutcome.Success && load.Value.SchemaVersion == 2 ? load.Value : null;
        var schemaMismatch = load.Outcome is JsonLoadOutcome.MigrationRequired or JsonLoadOutcome.UnsupportedVersion
            || (load.Outcome == JsonLoadOutcome.Success && state is null);
        var captured = RebaseSessionStore.TryReadTodo(paths.CapturedTodo);
        var transformed = RebaseSessionStore.TryReadTodo(paths.TransformedTodo);
        var reconciliation = state is null
            ? null
            : new RebaseTodoReconciliation
            {
                DroppedByGit = state.DroppedByGit,
                OrderChanged = state.OrderChanged,
            };

        var errors = new List<string>();
        // Cancellation gets its own message because the worktree is left in its paused state.
        if (lastResult is { Canceled: true })
        {
            errors.Add("The Git process was canceled. The rebase is still paused on disk.");
        }
        else if (lastResult is { Succeeded: false })
        {
            var summary = lastResult.FailureSummary;
            errors.Add(summary);
        }

        var foreignNative = HasNativeRebaseDir(paths.GitDir);
        var native = SynthesizeNative(paths, state, disk, transformed);
        RebaseSessionPhase phase;
        // The phase checks run in order: a foreign native rebase, then an active replay, then
        // Git's own in-progress state, then the saved outcome of a finished or captured session.
        if (foreignNative)
        {
            phase = RebaseSessionPhase.Degraded;
        }
        else if (state is { ReplayActive: true })
        {
            if (schemaMismatch || state is null)
            {
                phase = RebaseSessionPhase.Degraded;
            }
            else
            {
                // A live status read takes precedence over the saved pause, so resolving or
                // reintroducing conflicts shows up without any further call.
                var status = await _queries.GetStatusAsync(repositoryPath, isBackgroundRefresh: false, cancellationToken).ConfigureAwait(false);
                if (status.HasConflicts)
                    phase = RebaseSessionPhase.ConflictStop;
                else
                {
                    // A clean worktree with CHERRY_PICK_HEAD present means the pick turned out
                    // empty. The pause is saved so Continue and KeepEmpty see the same state.
                    if (state.Pause != RebaseReplayPause.Edit
                        && IsEmptyCherryPickOnDisk(paths, status))
                    {
                        if (state.Pause != RebaseReplayPause.Empty)
                        {
                            state.Pause = RebaseReplayPause.Empty;
                            RebaseSessionStore.Save(paths, state);
                        }
                        phase = RebaseSessionPhase.EmptyStop;
                    }
                    else
                    {
                        // With no pause recorded, lastFailed decides between Failed and Replaying.
                        phase = state.Pause switch
                        {
                            RebaseReplayPause.Edit => RebaseSessionPhase.EditStop,
                            RebaseReplayPause.Conflict => RebaseSessionPhase.ConflictStop,
                            RebaseReplayPause.Empty => RebaseSessionPhase.EmptyStop,
                            RebaseReplayPause.Error => RebaseSessionPhase.ErrorStop,
                            _ => lastFailed ? RebaseSessionPhase.Failed : RebaseSessionPhase.Replaying,
                        };
                    }
                }
            }
        }
        else if (disk.IsInProgress)
        {
            // This branch is reached only when no native rebase directory exists, so Git's
            // in-progress state here comes from a cherry-pick without an active session.
            phase = foreignNative ? RebaseSessionPhase.Degraded : RebaseSessionPhase.Failed;
            if (!foreignNative && errors.Count == 0)
                errors.Add("A cherry-pick started outside the workbench is in progress (CHERRY_PICK_HEAD). Resolve or abort it with Git before starting a workbench session.");
        }
        else if (state is null)
        {
            phase = RebaseSessionPhase.None;
        }
        else if (state.Completed)
        {
            phase = RebaseSessionPhase.Completed;
        }
        else if (state.Aborted)
        {
            phase = RebaseSessionPhase.Aborted;
        }
        else if (state.HasMaterialDelta && !state.ReconciliationAccepted)
        {
            phase = RebaseSessionPhase.NeedsReconfirm;
        }
        else
        {
            phase = RebaseSessionPhase.Captured;
        }

        // Gives the position used for progress display. An aborted or never-started session
        // reports 0 of 0.
        var (replayIndex, replayTotal) = ReplayPosition(state, transformed);

        return new RebaseSessionSnapshot
        {
            Phase = phase,
            Native = native,
            CapturedTodo = captured,
            TransformedTodo = transformed,
            Reconciliation = reconciliation,
            GitDir = paths.GitDir,
            SessionDirectory = paths.SessionDirectory,
            LastResult = lastResult,
            Errors = errors,
            OriginalHead = state?.OriginalHead,
            OriginalBranch = state?.OriginalBranch,
            TargetBranch = state?.TargetBranch,
            Upstream = state?.Upstream,
            Onto = state?.Onto,
            OntoHash = state?.OntoHash,
            CompletedHead = state?.CompletedHead,
            StartedUtc = state?.StartedUtc,
            FinishedUtc = state?.FinishedUtc,
            RewrittenCount = state?.RewrittenCount ?? native.DoneCommitCount,
            ReplayIndex = replayIndex,
            ReplayTotal = replayTotal,
            ReplayActive = state is { ReplayActive: true },
        };
    }

    /// <summary>
    /// When this service is replaying, returns a native-shaped view built from the session so
    /// callers can read it like Git's own rebase. Otherwise it returns the on-disk state unchanged.
    /// </summary>
    private static NativeRebaseState SynthesizeNative(RebaseSessionPaths paths, RebaseSessionState? state, NativeRebaseState disk, RebaseTodoDocument? transformed)
    {
        if (state is not { ReplayActive: true } || HasNativeRebaseDir(paths.GitDir))
            return disk;

        var lines = transformed is null ? [] : CommitLines(transformed);
        // At an edit stop, NextIndex has already moved past the edited row. For example, with
        // NextIndex 3 the stopped row is index 2.
        var stoppedIndex = state.Pause == RebaseReplayPause.Edit ? state.NextIndex - 1 : state.NextIndex;
        var stopped = stoppedIndex >= 0 && stoppedIndex < lines.Count ? lines[stoppedIndex] : null;
        return new NativeRebaseState
        {
            IsInProgress = true,
            HeadName = state.TargetBranch,
            Onto = state.OntoHash,
            StoppedSha = disk.StoppedSha ?? stopped?.CommitId,
            TodoText = transformed?.Serialize(),
            TodoCommitCount = lines.Count,
            DoneCommitCount = Math.Clamp(state.NextIndex, 0, lines.Count),
            IsEditStop = state.Pause == RebaseReplayPause.Edit,
        };
    }

    /// <summary>
    /// Asks Git for the git directory and the session path inside it in one call, since the session
    /// lives under the git directory of the worktree.
    /// </summary>
    private async Task<(RebaseSessionPaths? Paths, RebaseSessionSnapshot? Failure)> ResolveAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        var gitDir = await _runner.RunAsync(new GitCommandRequest
        {
            WorkingDirectory = repositoryPath,
            Arguments = ["rev-parse", "--path-format=absolute", "--git-dir", "--git-path", "multigitgui/rebase-session"],
            Log = false,
            Label = "Resolve rebase session path",
        }, cancellationToken).ConfigureAwait(false);
        if (!gitDir.Succeeded)
        {
            // The second form omits --path-format; MakeAbsolute below turns any relative output
            // into absolute paths against repositoryPath.
            gitDir = await _runner.RunAsync(new GitCommandRequest
            {
                WorkingDirectory = repositoryPath,
                Arguments = ["rev-parse", "--git-dir", "--git-path", "multigitgui/rebase-session"],
                Log = false,
                Label = "Resolve rebase session path",
            }, cancellationToken).ConfigureAwait(false);
        }
        if (!gitDir.Succeeded)
            return (null, new RebaseSessionSnapshot { Phase = RebaseSessionPhase.None, LastResult = gitDir, Errors = [gitDir.FailureSummary] });

        var lines = gitDir.Lines();
        // Both output lines are required: the first is the git directory and the second is the
        // session directory.
        if (lines.Length < 2)
            return (null, new RebaseSessionSnapshot { Phase = RebaseSessionPhase.None, Errors = ["Could not resolve the Git directory for the rebase session."] });

        var absoluteGitDir = RebaseSessionLocator.MakeAbsolute(lines[0], repositoryPath);
        var sessionDirectory = RebaseSessionLocator.MakeAbsolute(lines[1], repositoryPath);
        // TryCreate decides whether the session path is acceptable; on rejection only the git
        // directory is reported.
        if (!RebaseSessionLocator.TryCreate(absoluteGitDir, sessionDirectory, out var paths, out var error))
            return (null, new RebaseSessionSnapshot { Phase = RebaseSessionPhase.None, GitDir = absoluteGitDir, Errors = [error ?? "The rebase session path is invalid."] });

        return (paths, null);
    }

    private static RebaseSessionSnapshot PersistTransform(RebaseSessionPaths paths, RebaseStartSpec spec, RebaseTodoTransformIntent intent, GitCommandResult? lastResult)
    {
        var captured = RebaseSessionStore.TryReadTodo(paths.CapturedTodo);
        if (captured is null)
            return Fail(paths, "The captured rebase todo is missing.", lastResult);

        var transform = RebaseTodoTransformer.TryApply(captured, intent);
        if (!transform.Succeeded || transform.Document is null)
        {
            var state = RebaseSessionState.FromSpec(spec);
            RebaseSessionStore.Save(paths, state);
            return new RebaseSessionSnapshot
            {
                Phase = RebaseSessionPhase.Captured,
                CapturedTodo = captured,
                GitDir = paths.GitDir,
                SessionDirectory = paths.SessionDirectory,
                LastResult = lastResult,
                Errors = transform.Errors,
                TargetBranch = spec.TargetBranch,
                Upstream = spec.Upstream,
                Onto = spec.Onto,
            };
        }
        RebaseSessionStore.WriteTodo(paths.TransformedTodo, transform.Document);

        var replayState = RebaseSessionState.FromSpec(spec);
        replayState.HasMaterialDelta = transform.Reconciliation.HasMaterialDelta;
        // A plan without a material delta counts as accepted, so start can go ahead without
        // confirmation.
        replayState.ReconciliationAccepted = !transform.Reconciliation.HasMaterialDelta;
        replayState.DroppedByGit = [.. transform.Reconciliation.DroppedByGit];
        replayState.OrderChanged = transform.Reconciliation.OrderChanged;
        // MessageFiles holds the planned messages in the same order as the reword and squash rows
        // that TakePlannedMessage serves.
        replayState.MessageFiles = [.. transform.MessageFiles];
        RebaseSessionStore.Save(paths, replayState);

        return new RebaseSessionSnapshot
        {
            Phase = replayState.HasMaterialDelta && !replayState.ReconciliationAccepted ? RebaseSessionPhase.NeedsReconfirm : RebaseSessionPhase.Captured,
            CapturedTodo = captured,
            TransformedTodo = transform.Document,
            Reconciliation = transform.Reconciliation,
            GitDir = paths.GitDir,
            SessionDirectory = paths.SessionDirectory,
            LastResult = lastResult,
            Errors = [],
            TargetBranch = spec.TargetBranch,
            Upstream = spec.Upstream,
            Onto = spec.Onto,
        };
    }

    /// <summary>
    /// Any load outcome other than success, or any schema version other than 2, is treated as no
    /// session.
    /// </summary>
    private static RebaseSessionState? LoadValidState(RebaseSessionPaths paths)
    {
        var load = RebaseSessionStore.Load(paths);
        if (load.Outcome != JsonLoadOutcome.Success || load.Value.SchemaVersion != 2)
            return null;
        return load.Value;
    }

    /// <summary>
    /// Also returns true while this service's own replay is stopped on a cherry-pick, so capture
    /// and start refuse in that case too.
    /// </summary>
    private static bool IsGitSequencerActive(string gitDir)
        => HasNativeRebaseDir(gitDir)
            || File.Exists(Path.Combine(gitDir, "CHERRY_PICK_HEAD"));

    /// <summary>
    /// rebase-merge and rebase-apply are the directories Git keeps while its merge-based and
    /// apply-based rebases are in progress.
    /// </summary>
    private static bool HasNativeRebaseDir(string gitDir)
        => Directory.Exists(Path.Combine(gitDir, "rebase-merge"))
            || Directory.Exists(Path.Combine(gitDir, "rebase-apply"));

    /// <summary>
    /// A pick that stopped with nothing staged, nothing unstaged and no conflicts, while
    /// CHERRY_PICK_HEAD exists, is treated as empty.
    /// </summary>
    private static bool IsEmptyCherryPickOnDisk(
        RebaseSessionPaths paths,
        RepoStatusSnapshot status)
        => !status.HasConflicts
            && status.StagedCount == 0
            && status.UnstagedCount == 0
            && File.Exists(Path.Combine(paths.GitDir, "CHERRY_PICK_HEAD"));

    /// <summary>
    /// Combines stderr, stdout and the summary, then matches case-insensitively: first on exact
    /// phrases, then on "empty" together with "cherry-pick" or "conflict resolution".
    /// </summary>
    private static bool IsEmptyCherryPick(GitCommandResult result)
    {
        var text = result.StandardError + "\n" + result.StandardOutput + "\n" + result.FailureSummary;
        if (text.Contains("nothing to commit", StringComparison.OrdinalIgnoreCase)
            || text.Contains("previous cherry-pick is now empty", StringComparison.OrdinalIgnoreCase)
            || text.Contains("cherry-pick is now empty", StringComparison.OrdinalIgnoreCase))
            return true;
        return text.Contains("empty", StringComparison.OrdinalIgnoreCase)
            && (text.Contains("cherry-pick", StringComparison.OrdinalIgnoreCase)
                || text.Contains("conflict resolution", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// This filtered list is the index space used by NextIndex, IsStagedRow and ReplayPosition.
    /// </summary>
    private static List<RebaseTodoLine> CommitLines(RebaseTodoDocument document)
        => [.. document.Lines.Where(line => RebaseTodoDocument.IsCommitAction(line.Action))];

    /// <summary>
    /// Out-of-range indexes are not staged. An edit row never starts a group, so it is always
    /// committed and can pause on its own.
    /// </summary>
    private static bool IsStagedRow(IReadOnlyList<RebaseTodoLine> lines, int index)
    {
        if (index < 0 || index >= lines.Count)
            return false;
        if (lines[index].Action is RebaseTodoAction.Squash or RebaseTodoAction.Fixup)
            return true;
        return lines[index].Action != RebaseTodoAction.Edit
            && index + 1 < lines.Count
            && lines[index + 1].Action is RebaseTodoAction.Squash or RebaseTodoAction.Fixup;
    }

    /// <summary>
    /// An active replay reports its clamped position and a completed one reports total of total;
    /// every other case reports 0 of 0.
    /// </summary>
    private static (int Index, int Total) ReplayPosition(RebaseSessionState? state, RebaseTodoDocument? transformed)
    {
        var total = transformed is null ? 0 : CommitLines(transformed).Count;
        if (state is { ReplayActive: true })
            return (Math.Clamp(state.NextIndex, 0, total), total);
        if (state is { Completed: true })
            return (total, total);
        return (0, 0);
    }

    /// <summary>
    /// Builds an error snapshot from whatever is on disk. The phase is Failed while a replay or
    /// native rebase is in progress, and None otherwise, so a rejected request never looks like a
    /// running session.
    /// </summary>
    private static RebaseSessionSnapshot Fail(RebaseSessionPaths paths, string error, GitCommandResult? lastResult = null)
    {
        var state = LoadValidState(paths);
        var transformed = RebaseSessionStore.TryReadTodo(paths.TransformedTodo);
        var native = SynthesizeNative(paths, state, NativeRebaseState.Read(paths.GitDir), transformed);
        var (replayIndex, replayTotal) = ReplayPosition(state, transformed);
        return new RebaseSessionSnapshot
        {
            Phase = state is { ReplayActive: true } || native.IsInProgress ? RebaseSessionPhase.Failed : RebaseSessionPhase.None,
            Native = native,
            CapturedTodo = RebaseSessionStore.TryReadTodo(paths.CapturedTodo),
            TransformedTodo = transformed,
            GitDir = paths.GitDir,
            SessionDirectory = paths.SessionDirectory,
            LastResult = lastResult,
            Errors = [error],
            OriginalHead = state?.OriginalHead,
            OriginalBranch = state?.OriginalBranch,
            TargetBranch = state?.TargetBranch,
            Upstream = state?.Upstream,
            Onto = state?.Onto,
            OntoHash = state?.OntoHash,
            CompletedHead = state?.CompletedHead,
            StartedUtc = state?.StartedUtc,
            FinishedUtc = state?.FinishedUtc,
            RewrittenCount = state?.RewrittenCount ?? native.DoneCommitCount,
            ReplayIndex = replayIndex,
            ReplayTotal = replayTotal,
            ReplayActive = state is { ReplayActive: true },
        };
    }
}
