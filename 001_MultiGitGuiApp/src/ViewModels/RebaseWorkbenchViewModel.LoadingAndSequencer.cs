/*
 * Drives the rebase workbench's planning phase and the run that follows. Branch lists and defaults
 * load first. Commit rows are then built from the upstream..tip range, or from the tip alone in
 * root mode. They are annotated with signature and publication state and the refs the rebase would
 * touch. StartAsync passes a chain of confirmation gates and a frozen-plan comparison before
 * handing the plan to the session service. Continue, skip, abort and cancel reuse the session
 * through RunSequencerAsync. The Can* properties decide which commands are enabled for each
 * workbench phase.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;
using System.Collections;
using System.Text;

namespace MultiGitGui.App.ViewModels;

public sealed partial class RebaseWorkbenchViewModel : ObservableObject, IDialogViewModel, IAsyncDialogLifecycle
{
    /// <summary>
    /// Fills LocalBranches with non-remote names only, while UpstreamCandidates gets every branch,
    /// remote or local. Cancellation propagates to the caller, and any other failure is shown
    /// through Error instead of being thrown.
    /// </summary>
    internal async Task LoadRefsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var branches = await _scheduler.RunAsync(RepositoryPath, GitWorkKind.LocalRead, token => _queries.GetBranchesAsync(RepositoryPath, token), cancellationToken);
            var snapshot = Repository.Snapshot;
            LocalBranches.Clear();
            UpstreamCandidates.Clear();
            foreach (var branch in branches)
            {
                if (!branch.IsRemote)
                    LocalBranches.Add(branch.Name);
                UpstreamCandidates.Add(branch.Name);
            }
            // Defaults fill only empty fields, so a target or upstream that is already set
            // survives a reload. The current branch falls back from the repository snapshot to the
            // branch flagged IsCurrent, then to an empty string.
            if (string.IsNullOrWhiteSpace(TargetBranch))
                TargetBranch = snapshot?.CurrentBranch ?? branches.FirstOrDefault(branch => branch.IsCurrent)?.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(Upstream) && !Root)
                Upstream = snapshot?.Upstream ?? Request.Upstream ?? string.Empty;
            // Autostash is forced on when the snapshot reports a dirty tree. A value of true
            // chosen earlier is kept even when the tree is clean.
            Autostash = snapshot?.IsDirty == true || Autostash;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            Error = exception.Message;
        }
    }

    internal async Task LoadCommitsAsync(CancellationToken cancellationToken = default)
    {
        // Root mode has no upstream, so it takes a separate path that lists every commit reachable
        // from the tip.
        if (Root)
        {
            await LoadRootCommitsAsync(cancellationToken);
            return;
        }

        var upstreamText = Upstream.Trim();
        // With a blank upstream the rows are cleared and a notice replaces them, so a stale plan
        // from an earlier upstream is not kept.
        if (upstreamText.Length == 0)
        {
            Notice = _localization.Get("RebaseWorkbenchNeedUpstream");
            Rows.Clear();
            return;
        }

        var upstreamValidation = GitValidation.ValidateRevision(upstreamText);
        if (!upstreamValidation.IsValid)
        {
            Error = upstreamValidation.Error;
            return;
        }

        var tip = PlanTipRevision();
        // The literal "HEAD" fallback skips validation; only a user-typed target branch is
        // checked.
        if (!string.Equals(tip, "HEAD", StringComparison.Ordinal))
        {
            var tipValidation = GitValidation.ValidateRevision(tip);
            if (!tipValidation.IsValid)
            {
                Error = tipValidation.Error;
                return;
            }
        }

        // For example, upstream "origin/main" and target "feature" give "origin/main..feature",
        // which selects commits on feature that are not reachable from origin/main.
        var revisionRange = upstreamText + ".." + tip;
        try
        {
            // At most 10000 commits are read into the plan.
            var commits = await _scheduler.RunAsync(RepositoryPath, GitWorkKind.LocalRead, token => _queries.GetRangeCommitsAsync(RepositoryPath, revisionRange, take: 10000, token), cancellationToken);
            ReplaceRows(commits);
            if (Rows.Count == 0)
                Notice = _localization.Get("InteractiveRebaseNoCommits");
            FinishPlanningLoad();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            Error = exception.Message;
        }
    }

    private async Task LoadRootCommitsAsync(CancellationToken cancellationToken = default)
    {
        var tip = PlanTipRevision();
        if (!string.Equals(tip, "HEAD", StringComparison.Ordinal))
        {
            var tipValidation = GitValidation.ValidateRevision(tip);
            if (!tipValidation.IsValid)
            {
                Error = tipValidation.Error;
                return;
            }
        }

        try
        {
            // The tip alone is passed as the range, so all history reachable from it becomes the
            // plan, again capped at 10000 commits.
            var commits = await _scheduler.RunAsync(RepositoryPath, GitWorkKind.LocalRead, token => _queries.GetRangeCommitsAsync(RepositoryPath, tip, take: 10000, token), cancellationToken);
            ReplaceRows(commits);
            if (Rows.Count == 0)
                Notice = _localization.Get("InteractiveRebaseNoCommits");
            FinishPlanningLoad();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            Error = exception.Message;
        }
    }

    private string PlanTipRevision()
    {
        var trimmed = TargetBranch.Trim();
        // A blank or whitespace-only target falls back to "HEAD", so "  " yields "HEAD" and " dev
        // " yields "dev".
        return trimmed.Length > 0 ? trimmed : "HEAD";
    }

    private void ReplaceRows(IEnumerable<CommitInfo> commits)
    {
        Rows.Clear();
        ReplayCurrentRow = null;
        // Rows are built in the reverse of the order the query returns them. Merge commits get the
        // merge-specific action list.
        foreach (var commit in commits.Reverse())
        {
            var row = new RebasePlanRowViewModel(commit, commit.IsMerge ? MergeActionChoices : ActionChoices);
            Rows.Add(row);
        }
        // The focus intent is applied before selection so that the focused row already carries its
        // requested action when it becomes selected.
        ApplyFocusIntent();
        // Selection prefers the requested focus commit, matched case-insensitively. Otherwise it
        // uses the first row, or null when no commits loaded.
        SelectedRow = Rows.FirstOrDefault(row => Request.FocusCommitId is { Length: > 0 } focusId
            && string.Equals(row.CommitId, focusId, StringComparison.OrdinalIgnoreCase)) ?? Rows.FirstOrDefault();
        StartCommand.NotifyCanExecuteChanged();
    }

    private void ApplyFocusIntent()
    {
        // The requested action must exist among the ordinary action choices, or nothing is applied
        // and no split hint is shown.
        if (Request.FocusCommitId is not { Length: > 0 } focusId
            || Request.FocusAction is not { } action
            || ActionChoices.FirstOrDefault(candidate => candidate.Action == action) is null)
            return;

        foreach (var row in Rows)
        {
            if (!string.Equals(row.CommitId, focusId, StringComparison.OrdinalIgnoreCase))
                continue;

            // Only the first row with the focus id is considered. If that row's own choices lack
            // the action, for example a merge row, it is left unchanged.
            var choice = row.ActionChoices.FirstOrDefault(candidate => candidate.Action == action);
            if (choice is null)
                break;
            row.SelectedAction = choice;
            break;
        }
        if (Request.ArmSplit)
            Notice = _localization.Get("CommitDetailsSplitWorkbenchHint");
    }

    internal async Task AnnotatePlanAsync(CancellationToken cancellationToken = default)
    {
        // The same range rules as loading are used, so the annotations cover the commits that were
        // listed.
        var range = Root ? PlanTipRevision() : Upstream.Trim() + ".." + PlanTipRevision();
        await AnnotatePublishedAndSignedAsync(range, cancellationToken);
        await LoadAffectedRefsAsync(cancellationToken);
    }

    private async Task AnnotatePublishedAndSignedAsync(string revisionRange, CancellationToken cancellationToken = default)
    {
        // Flags are reset before any work, so an empty plan or a swallowed failure leaves them
        // cleared rather than stale.
        HasPublishedCommits = false;
        SignedCommitCount = 0;
        if (Rows.Count == 0)
            return;

        try
        {
            // Each log line is a full hash and git's one-letter signature status, for example
            // "abc123… G".
            var arguments = new List<string> { "log", "--format=%H %G?" };
            if (!string.IsNullOrEmpty(revisionRange))
                arguments.Add(revisionRange);
            var planIds = Rows.Select(row => row.CommitId).ToArray();
            var annotations = await _scheduler.RunAsync(RepositoryPath, GitWorkKind.LocalRead, async token =>
            {
                var signatureResult = await _runner.RunAsync(new GitCommandRequest
                {
                    WorkingDirectory = RepositoryPath,
                    Arguments = arguments,
                    Log = false,
                    Label = "Read rebase range signatures"
                }, token);
                var signedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (signatureResult.Succeeded)
                    foreach (var line in signatureResult.Lines())
                    {
                        var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                        // Status "N" means no signature. Any other status, including bad or
                        // unknown signatures, counts the commit as signed.
                        if (parts.Length == 2 && parts[1] is not ("N" or "undefined"))
                            signedIds.Add(parts[0]);
                    }
                var publishedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Publication is tested against the snapshot's configured upstream, not the
                // Upstream text in the form.
                var upstream = Repository.Snapshot?.Upstream;
                if (!string.IsNullOrWhiteSpace(upstream))
                {
                    var upstreamRevision = await _queries.ResolveRevisionAsync(RepositoryPath, upstream, token);
                    if (upstreamRevision is not null)
                    {
                        // The plan's hashes are fed to rev-list on standard input, one per line.
                        // With --no-walk and --not upstream, it prints only those not reachable
                        // from the upstream.
                        var bytes = Encoding.UTF8.GetBytes(string.Join('\n', planIds) + "\n");
                        var publicationResult = await _runner.RunAsync(new GitCommandRequest
                        {
                            WorkingDirectory = RepositoryPath,
                            Arguments = ["rev-list", "--stdin", "--no-walk", "--not", upstreamRevision],
                            StandardInput = bytes,
                            IsBackgroundRead = true,
                            Log = false,
                            Label = "Test rebase commit publication"
                        }, token);
                        var unpublishedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        if (publicationResult.Succeeded)
                            foreach (var line in publicationResult.Lines())
                                unpublishedIds.Add(line.Trim());
                        // Ids that rev-list did not print are treated as published. With plan ids
                        // A, B, C and output A and C, only B is published. If rev-list fails,
                        // nothing is printed and every id counts as published.
                        foreach (var id in planIds)
                            if (!unpublishedIds.Contains(id))
                                publishedIds.Add(id);
                    }
                }
                return (signedIds, publishedIds);
            }, cancellationToken);
            var (signedSet, publishedSet) = annotations;
            foreach (var row in Rows)
            {
                row.IsSigned = signedSet.Contains(row.CommitId);
                row.IsPublished = publishedSet.Contains(row.CommitId);
            }
            SignedCommitCount = Rows.Count(row => row.IsSigned);
            HasPublishedCommits = publishedSet.Count > 0;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
        }
    }

    private async Task AddCommitCoreAsync(string commitId)
    {
        try
        {
            // No cancellation token is passed, so a lookup runs to completion; any failure,
            // cancellation included, ends up in Error.
            var details = await _scheduler.RunAsync(RepositoryPath, GitWorkKind.LocalRead, token => _queries.GetCommitDetailsAsync(RepositoryPath, commitId, token), CancellationToken.None);
            if (details is null)
            {
                Error = _localization.Get("RebaseWorkbenchAddMissing");
                return;
            }
            // Merge commits cannot be added by hand; only single-parent commits are accepted.
            if (details.Commit.IsMerge)
            {
                Error = _localization.Get("RebaseWorkbenchAddMerge");
                return;
            }
            var row = new RebasePlanRowViewModel(details.Commit, ActionChoices) { IsExternalAdd = true };
            // Hand-added commits are inserted at the top of the plan and flagged as external so
            // they stay distinguishable from range commits.
            Rows.Insert(0, row);
            SelectedRow = row;
            AddCommitId = string.Empty;
            StartCommand.NotifyCanExecuteChanged();
        }
        catch (Exception exception)
        {
            Error = exception.Message;
        }
    }

    internal async Task LoadAffectedRefsAsync(CancellationToken cancellationToken = default)
    {
        AffectedRefSummaries.Clear();
        // HasAffectedRefs is raised on every path because the collection is cleared first, even
        // when classification is skipped.
        if (Rows.Count == 0 || !UpdateRefs)
        {
            OnPropertyChanged(nameof(HasAffectedRefs));
            return;
        }
        try
        {
            var references = await _scheduler.RunAsync(RepositoryPath, GitWorkKind.LocalRead, async token =>
            {
                var branches = await _queries.GetBranchesAsync(RepositoryPath, token);
                var tags = await _queries.GetTagsAsync(RepositoryPath, token);
                var worktrees = await _queries.GetWorktreesAsync(RepositoryPath, token);
                // Classification uses the current rows' ids with branches, tags and worktrees read
                // in the same scheduled unit of work.
                return RebaseAffectedRefs.Classify(Rows.Select(row => row.CommitId).ToArray(), branches, tags, worktrees, RepositoryPath, UpdateRefs, SupportsUpdateRefs);
            }, cancellationToken);
            foreach (var item in references)
                AffectedRefSummaries.Add(FormatAffectedRef(item));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch { }
        OnPropertyChanged(nameof(HasAffectedRefs));
    }

    /// <summary>
    /// Arms are checked in order. A local branch whose disposition is neither will-update nor
    /// checked-out falls through to the generic warning text.
    /// </summary>
    private string FormatAffectedRef(RebaseAffectedRef item) => item switch
    {
        { Kind: RebaseAffectedRefKind.LocalBranch, Disposition: RebaseAffectedRefDisposition.WillUpdate }
            => _localization.Format("RebaseWorkbenchAffectedWillUpdate", item.Name),
        { Kind: RebaseAffectedRefKind.LocalBranch, Disposition: RebaseAffectedRefDisposition.SkippedCheckedOut }
            => _localization.Format("RebaseWorkbenchAffectedCheckedOut", item.Name),
        { Kind: RebaseAffectedRefKind.Tag } => _localization.Format("RebaseWorkbenchAffectedTag", item.Name),
        { Kind: RebaseAffectedRefKind.RemoteTracking } => _localization.Format("RebaseWorkbenchAffectedRemote", item.Name),
        { Kind: RebaseAffectedRefKind.OtherWorktree } => _localization.Format("RebaseWorkbenchAffectedWorktree", item.Name),
        _ => _localization.Format("RebaseWorkbenchAffectedWarning", item.Name)
    };

    /// <summary>
    /// Starting requires an editable plan, a non-blank upstream and target, and at least one row.
    /// It also requires root, rebase-merges, autosquash and update-refs to be off.
    /// </summary>
    public bool CanStart => CanEditPlan
        && !Root
        && !RebaseMerges
        && !Autosquash
        && !UpdateRefs
        && Upstream.Trim().Length > 0
        && TargetBranch.Trim().Length > 0
        && Rows.Count > 0;
    /// <summary>
    /// Continue is not offered at an empty stop; there the choices are skip, keep-empty or abort.
    /// </summary>
    public bool CanContinue => !IsWorking && Phase is RebaseWorkbenchPhase.EditStop or RebaseWorkbenchPhase.SplitStop or RebaseWorkbenchPhase.ConflictStop or RebaseWorkbenchPhase.ErrorStop or RebaseWorkbenchPhase.Foreign;
    public bool CanSkip => !IsWorking && Phase is RebaseWorkbenchPhase.EditStop or RebaseWorkbenchPhase.SplitStop or RebaseWorkbenchPhase.ConflictStop or RebaseWorkbenchPhase.EmptyStop or RebaseWorkbenchPhase.ErrorStop or RebaseWorkbenchPhase.Foreign;
    public bool CanKeepEmpty => !IsWorking && Phase == RebaseWorkbenchPhase.EmptyStop;
    public bool CanAbort => !IsWorking && Phase is RebaseWorkbenchPhase.Starting or RebaseWorkbenchPhase.Continuing or RebaseWorkbenchPhase.EditStop or RebaseWorkbenchPhase.SplitStop or RebaseWorkbenchPhase.ConflictStop or RebaseWorkbenchPhase.EmptyStop or RebaseWorkbenchPhase.ErrorStop or RebaseWorkbenchPhase.Foreign;
    /// <summary>
    /// Cancel is the one command usable while IsWorking is true, which lets it interrupt a running
    /// start or continue.
    /// </summary>
    public bool CanCancel => IsWorking || Phase is RebaseWorkbenchPhase.Starting or RebaseWorkbenchPhase.Continuing;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        Error = null;
        // The gates run in a fixed order: input validation, then published-rewrite confirmation,
        // then signed-rewrite confirmation, and only then the plan freeze.
        var validationError = await ValidateForStartAsync();
        if (validationError is not null)
        {
            Error = validationError;
            return;
        }
        if (HasPublishedCommits && !AcceptPublishedRewrite)
        {
            Error = _localization.Get("RebaseWorkbenchPublishedConfirm");
            return;
        }
        if (SignedCommitCount > 0 && !AcknowledgeSignedRewrite)
        {
            Error = _localization.Get("RebaseWorkbenchSignedConfirm");
            return;
        }
        var frozen = await FreezePlanAsync();
        if (frozen is null)
            return;
        // When the freshly frozen plan differs from the previous one and no delta was accepted,
        // the new plan is stored and the run stops. Pressing Start again with an unchanged plan
        // then matches and proceeds.
        if (_frozen is not null && !FrozenEquals(_frozen, frozen) && !AcceptPlanDelta)
        {
            Notice = _localization.Get("RebaseWorkbenchPlanDrifted");
            _frozen = frozen;
            AcceptPlanDelta = false;
            return;
        }
        _frozen = frozen;
        if (!TryCreateSpec(out var spec, out var specErrors))
        {
            Error = string.Join(Environment.NewLine, specErrors);
            return;
        }
        var plan = BuildIntent();
        Phase = RebaseWorkbenchPhase.Starting;
        IsWorking = true;
        SetPlanLocked(true);
        ProgressIndeterminate = true;
        StatusText = _localization.Get("RebaseWorkbenchStarting");
        _startedUtc = DateTimeOffset.UtcNow;
        var started = BeginRun();
        var progress = new Progress<RebaseReplayProgress>(ApplyReplayProgress);
        RebaseSessionSnapshot? snapshot;
        // The workbench phase is overridden only when the session reports replaying or a stop with
        // no errors and no failed last result. An in-progress native rebase maps to a stop phase,
        // otherwise the run counts as completed.
        try { snapshot = await _sessions.StartAsync(RepositoryPath, spec!, plan, acceptReconciliation: true, started.Token, progress); ApplySnapshot(snapshot); if (snapshot.Phase is RebaseSessionPhase.Replaying or RebaseSessionPhase.ConflictStop or RebaseSessionPhase.ErrorStop && snapshot.Errors.Count == 0 && snapshot.LastResult?.Succeeded != false) Phase = snapshot.Native.IsInProgress ? MapInProgress(snapshot) : RebaseWorkbenchPhase.Completed; }
        catch (OperationCanceledException) { await InspectAfterCancelAsync(); }
        catch (Exception exception) { Phase = RebaseWorkbenchPhase.ErrorStop; Error = exception.Message; }
        finally { IsWorking = false; ProgressIndeterminate = Phase is RebaseWorkbenchPhase.Starting or RebaseWorkbenchPhase.Continuing; NotifyPlanCommands(); await RefreshShellAsync(); }
    }

    [RelayCommand(CanExecute = nameof(CanContinue))]
    private Task ContinueAsync()
    {
        var progress = new Progress<RebaseReplayProgress>(ApplyReplayProgress);
        // Continue and skip report replay progress just as start does; abort does not take a
        // progress reporter.
        return RunSequencerAsync(token => _sessions.ContinueAsync(RepositoryPath, token, progress));
    }

    [RelayCommand(CanExecute = nameof(CanSkip))]
    private Task SkipAsync()
    {
        var progress = new Progress<RebaseReplayProgress>(ApplyReplayProgress);
        return RunSequencerAsync(token => _sessions.SkipAsync(RepositoryPath, token, progress));
    }

    [RelayCommand(CanExecute = nameof(CanAbort))]
    private Task AbortAsync() => RunSequencerAsync(token => _sessions.AbortAsync(RepositoryPath, token));

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private async Task CancelAsync()
    {
        // Cancelling signals the running operation's token. That operation's own cancellation
        // handler then does the inspection.
        _runCts?.Cancel();
        Notice = _localization.Get("RebaseWorkbenchCanceled");
        // When nothing is running, no handler will catch the cancellation, so the repository is
        // inspected here directly.
        if (!IsWorking)
            await InspectAfterCancelAsync();
    }

    internal Task InitializeAsync() => EnsureInitializedAsync(CancellationToken.None);

    private Task EnsureInitializedAsync(CancellationToken shownToken)
    {
        // The lock ensures exactly one initialization task is created. Later callers get the same
        // task, whatever token they pass.
        lock (_initGate)
        {
            if (_initTask is not null)
                return _initTask;
            // A cancellable caller token is linked so it can stop initialization. Otherwise a
            // standalone source is still created so _initCts is never null.
            _initCts = shownToken.CanBeCanceled
                ? CancellationTokenSource.CreateLinkedTokenSource(shownToken)
                : new CancellationTokenSource();
            _initTask = InitializeCoreAsync(_initCts.Token);
            return _initTask;
        }
    }
}
