using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels;

/// <summary>
/// Composite rebase workbench: frozen plan capture → todo instructions →
/// replay/stop/abort.
/// </summary>
public sealed partial class RebaseWorkbenchViewModel : ObservableObject, IDialogViewModel, IAsyncDialogLifecycle
{
    /// <summary>
    /// Every early-return branch ends loading itself; the finally block repeats those calls so that
    /// a fault or a cancellation also leaves the dialog out of its loading state.
    /// </summary>
    private async Task InitializeCoreAsync(CancellationToken cancellationToken)
    {
        IsInitializing = true;
        StatusText = _localization.Get("RebaseWorkbenchLoading");
        ProgressIndeterminate = true;
        NotifyPlanCommands();
        try
        {
            // Computed before the session inspection, so the capability notice is shown even if
            // inspection throws.
            CapabilityNotice = BuildCapabilityNotice();
            var snapshot = await _sessions.InspectAsync(RepositoryPath, cancellationToken);
            // Stops here if the dialog closed during inspection, before any refs or rows are
            // touched; the catch below swallows the cancellation.
            cancellationToken.ThrowIfCancellationRequested();
            if (snapshot.IsReplayInProgress)
            {
                await LoadRefsAsync(cancellationToken);
                ApplySessionRefs(snapshot);

                // Fast path: full todo already on disk — render from it without
                // running git commands.
                if (!HydrateRowsFromTodo(snapshot))
                {
                    // The result is ignored; if the rebuild also fails, Rows keep their current
                    // content and the snapshot is still applied.
                    await TryRebuildRowsFromGitAsync(snapshot, cancellationToken);
                }

                ApplySnapshot(snapshot);
                FinishPlanningLoad();
                NotifyPlanCommands();
                return;
            }

            // An error stop only reloads refs and keeps the rows as they are. A degraded session
            // takes its branch and onto from the native rebase state and then rebuilds rows the
            // same way as a replay.
            if (snapshot.Phase == RebaseSessionPhase.ErrorStop || snapshot.Phase == RebaseSessionPhase.Degraded)
            {
                await LoadRefsAsync(cancellationToken);
                if (snapshot.Phase == RebaseSessionPhase.Degraded)
                {
                    ApplyForeignRefs(snapshot);
                    if (!HydrateRowsFromTodo(snapshot))
                    {
                        await TryRebuildRowsFromGitAsync(snapshot, cancellationToken);
                    }
                }

                ApplySnapshot(snapshot);
                FinishPlanningLoad();
                NotifyPlanCommands();
                return;
            }

            // Defaults fill only blank fields, so values already present are kept.
            ApplyPlanningDefaults();
            var refsTask = LoadRefsAsync(cancellationToken);
            var commitsTask = LoadCommitsAsync(cancellationToken);
            // Refs and commits load concurrently; a failure in either reaches the general catch
            // below.
            await Task.WhenAll(refsTask, commitsTask);
            // A leftover session phase that is neither a replay, an error stop nor degraded is
            // still applied, after the commit list has loaded.
            if (snapshot.Phase is not RebaseSessionPhase.None)
            {
                ApplySnapshot(snapshot);
            }

            FinishPlanningLoad();
            NotifyPlanCommands();
            // Not awaited, so the dialog becomes usable before annotation finishes; this method
            // does not observe its failures.
            _ = AnnotatePlanAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Dialog closed.
        }
        catch (Exception error)
        {
            // Only the message is surfaced; the finally block still ends the loading state.
            Error = error.Message;
        }
        finally
        {
            // After an early return this call does nothing, because IsInitializing is already
            // false.
            FinishPlanningLoad();
            NotifyPlanCommands();
        }
    }

    /// <summary>
    /// Fills only blank fields: the request value first, then the repository snapshot, then empty.
    /// Upstream stays untouched when Root is set, since a root rebase has no upstream.
    /// </summary>
    private void ApplyPlanningDefaults()
    {
        if (string.IsNullOrWhiteSpace(TargetBranch))
        {
            TargetBranch = Request.TargetBranch ?? Repository.Snapshot?.CurrentBranch ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(Upstream) && !Root)
        {
            Upstream = Request.Upstream ?? Repository.Snapshot?.Upstream ?? string.Empty;
        }
    }

    /// <summary>
    /// Guarded by IsInitializing, so repeated calls are harmless. Progress and status are reset
    /// only in Loading or Planning; stop and running phases keep what ApplySnapshot set. The status
    /// text is cleared only if it still shows the loading message, so any other message set
    /// meanwhile survives.
    /// </summary>
    private void FinishPlanningLoad()
    {
        if (!IsInitializing)
        {
            return;
        }

        IsInitializing = false;
        if (Phase is RebaseWorkbenchPhase.Loading or RebaseWorkbenchPhase.Planning)
        {
            ProgressIndeterminate = false;
            if (StatusText == _localization.Get("RebaseWorkbenchLoading"))
            {
                StatusText = null;
            }
        }
    }

    /// <summary>
    /// Copies only non-blank session values; each blank one leaves the current field unchanged.
    /// </summary>
    private void ApplySessionRefs(RebaseSessionSnapshot snapshot)
    {
        if (!string.IsNullOrWhiteSpace(snapshot.TargetBranch))
        {
            TargetBranch = snapshot.TargetBranch!;
        }

        if (!string.IsNullOrWhiteSpace(snapshot.Upstream))
        {
            Upstream = snapshot.Upstream;
        }

        if (!string.IsNullOrWhiteSpace(snapshot.Onto))
        {
            Onto = snapshot.Onto;
        }
    }

    /// <summary>
    /// A head name such as "refs/heads/feature" becomes "feature" (11 is the length of the prefix);
    /// any other value, such as a bare commit id, is kept as is.
    /// </summary>
    private void ApplyForeignRefs(RebaseSessionSnapshot snapshot)
    {
        var headName = snapshot.Native.HeadName;
        if (!string.IsNullOrEmpty(headName))
        {
            TargetBranch = headName!.StartsWith("refs/heads/", StringComparison.Ordinal)
                ? headName[11..]
                : headName;
        }

        if (!string.IsNullOrEmpty(snapshot.Native.Onto))
        {
            Onto = snapshot.Native.Onto;
        }
    }

    /// <summary>
    /// Render the replay plan straight from the already-read todo text
    /// without running git. Returns <see langword="false"/> when there is
    /// nothing to render so the caller can fall back.
    /// </summary>
    private bool HydrateRowsFromTodo(RebaseSessionSnapshot snapshot)
    {
        var document = snapshot.Phase == RebaseSessionPhase.Degraded
            ? ParseForeignTodo(snapshot.Native)
            : snapshot.TransformedTodo;
        if (document is null
            && !string.IsNullOrEmpty(snapshot.Native.TodoText))
        {
            try
            {
                document = RebaseTodoDocument.Parse(snapshot.Native.TodoText!);
            }
            catch
            {
                document = null;
            }
        }

        var lines = document?.Lines
            .Where(line => RebaseTodoDocument.IsCommitAction(line.Action) && !string.IsNullOrEmpty(line.CommitId))
            .ToList();
        // A null document or no matching lines returns false with Rows left untouched.
        if (lines is not { Count: > 0 })
        {
            return false;
        }

        Rows.Clear();
        ReplayCurrentRow = null;
        // Textual replay order: the first remaining step applies first, so
        // insert in reverse.
        foreach (var line in lines.AsEnumerable().Reverse())
        {
            var row = new RebasePlanRowViewModel(MinimalPlanCommit(line.CommitId!, line.Subject), ActionChoices);
            var wanted = line.Action!.Value;
            // An action missing from the choices falls back to the first choice.
            row.SelectedAction = row.ActionChoices.FirstOrDefault(choice => choice.Action == wanted)
                ?? row.ActionChoices[0];
            Rows.Add(row);
        }
        return true;
    }

    /// <summary>
    /// Concatenate the on-disk done + todo segments and parse them.
    /// </summary>
    private static RebaseTodoDocument? ParseForeignTodo(NativeRebaseState native)
    {
        var combined = string.Join(
            '\n',
            new[] { native.DoneText, native.TodoText }.Where(part => !string.IsNullOrWhiteSpace(part)));
        if (combined.Length == 0)
        {
            return null;
        }

        try
        {
            return RebaseTodoDocument.Parse(combined);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Placeholder commit: no author, Unix-epoch date, and a summary that falls back to the sha
    /// when there is no subject.
    /// </summary>
    private static CommitInfo MinimalPlanCommit(string sha, string? subject) =>
        new()
        {
            Id = sha,
            Summary = string.IsNullOrWhiteSpace(subject) ? sha : subject!,
            AuthorName = string.Empty,
            AuthorWhen = DateTimeOffset.UnixEpoch
        };

    private async Task<bool> TryRebuildRowsFromGitAsync(RebaseSessionSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Onto prefers the resolved hash, then the session's onto name, then the native state.
        // Head uses the native head name for degraded sessions and the original head otherwise.
        var onto = snapshot.OntoHash ?? snapshot.Onto ?? snapshot.Native.Onto;
        var head = snapshot.Phase == RebaseSessionPhase.Degraded
            ? snapshot.Native.HeadName
            : snapshot.OriginalHead;
        if (string.IsNullOrWhiteSpace(onto) || string.IsNullOrWhiteSpace(head))
        {
            return false;
        }

        // "onto..head" lists the commits reachable from head but not from onto, which are the ones
        // being replayed; at most 10000 are fetched.
        var range = $"{onto}..{head}";
        try
        {
            var commits = await _scheduler.RunAsync(
                RepositoryPath,
                GitWorkKind.LocalRead,
                token => _queries.GetRangeCommitsAsync(RepositoryPath, range, 10000, token),
                cancellationToken);
            // An empty range returns false and leaves Rows as they were.
            if (commits.Count == 0)
            {
                return false;
            }

            // Range log lists oldest first; the rows list newest first.
            Rows.Clear();
            ReplayCurrentRow = null;
            foreach (var commit in commits.AsEnumerable().Reverse())
            {
                var choices = commit.IsMerge ? MergeActionChoices : ActionChoices;
                Rows.Add(new RebasePlanRowViewModel(commit, choices));
            }

            Notice = _localization.Get("RebaseWorkbenchRestoredLossy");
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates, so the initializer treats it as the dialog closing; any
            // other failure only sets Error and reports false.
            throw;
        }
        catch (Exception error)
        {
            Error = error.Message;
            return false;
        }
    }

    /// <summary>
    /// Replaces and disposes the previous source, so _runCts always belongs to the latest run.
    /// </summary>
    private CancellationTokenSource BeginRun()
    {
        _runCts?.Dispose();
        _runCts = new CancellationTokenSource();
        return _runCts;
    }

    /// <summary>
    /// Uses CancellationToken.None because the run token is already cancelled. The phase is mapped
    /// from the native state only if applying the snapshot left it in Loading while a rebase is
    /// still on disk.
    /// </summary>
    private async Task InspectAfterCancelAsync()
    {
        try
        {
            var snapshot = await _sessions.InspectAsync(RepositoryPath, CancellationToken.None);
            ApplySnapshot(snapshot);
            if (snapshot.Native.IsInProgress && Phase == RebaseWorkbenchPhase.Loading)
            {
                Phase = MapInProgress(snapshot);
            }
        }
        catch (Exception error)
        {
            Phase = RebaseWorkbenchPhase.ErrorStop;
            Error = error.Message;
        }
    }

    /// <summary>
    /// A failure sets ErrorStop; a cancellation instead re-inspects the repository to learn where
    /// the sequencer stopped. In every case the working flag is cleared, commands are refreshed and
    /// the shell is refreshed for this repository.
    /// </summary>
    private async Task RunSequencerAsync(Func<CancellationToken, Task<RebaseSessionSnapshot>> work)
    {
        IsWorking = true;
        Error = null;
        var source = BeginRun();
        try
        {
            var snapshot = await work(source.Token);
            ApplySnapshot(snapshot);
        }
        catch (OperationCanceledException)
        {
            await InspectAfterCancelAsync();
        }
        catch (Exception error)
        {
            Error = error.Message;
            Phase = RebaseWorkbenchPhase.ErrorStop;
        }
        finally
        {
            IsWorking = false;
            NotifyPlanCommands();
            await RefreshShellAsync();
        }
    }

    /// <summary>
    /// Refreshes only this repository, and only when a targeted refresher is available.
    /// </summary>
    private Task RefreshShellAsync() =>
        _dependencies.Targeted is { } targeted
            ? targeted.RunAsync([RepositoryPath])
            : Task.CompletedTask;

    /// <summary>
    /// Returns the localized message for the first blocking problem, or null when a start may
    /// proceed. The option checks run before any git call.
    /// </summary>
    private async Task<string?> ValidateForStartAsync()
    {
        // Reject options the workbench cannot author.
        if (Root)
        {
            return _localization.Get("RebaseWorkbenchRootDisabled");
        }

        if (RebaseMerges)
        {
            return _localization.Get("RebaseWorkbenchMergesDisabled");
        }

        if (Autosquash)
        {
            return _localization.Get("RebaseWorkbenchAutosquashDisabled");
        }

        if (UpdateRefs)
        {
            return _localization.Get("RebaseWorkbenchUpdateRefsDisabled");
        }

        if (ReapplyCherryPicks && !SupportsReapplyCherryPicks)
        {
            return ReapplyDisabledReason;
        }

        // Not cancellable; a faulted status read is reported as the validation message.
        var status = await _scheduler.RunAsync(
            RepositoryPath,
            GitWorkKind.LocalRead,
            token => _queries.GetStatusAsync(RepositoryPath, false, token),
            CancellationToken.None);
        if (status.IsFaulted)
        {
            return status.Error;
        }

        var target = TargetBranch.Trim();
        var isCurrent = string.Equals(target, status.CurrentBranch, StringComparison.Ordinal);
        // Rebasing a branch other than the current one checks that branch out, so a dirty working
        // tree is refused first.
        if (!isCurrent && status.IsDirty)
        {
            return _localization.Get("RebaseWorkbenchTargetNeedsClean");
        }

        if (!isCurrent)
        {
            var trees = await _scheduler.RunAsync(
                RepositoryPath,
                GitWorkKind.LocalRead,
                token => _queries.GetWorktreesAsync(RepositoryPath, token),
                CancellationToken.None);
            // Git refuses to check out a branch that is checked out in another worktree, so that
            // worktree's path is reported.
            if (trees.FirstOrDefault(tree =>
                    !PathUtilities.AreSame(tree.Path, RepositoryPath)
                    && string.Equals(tree.Branch, target, StringComparison.Ordinal)) is { } occupied)
            {
                return _localization.Format("RebaseWorkbenchTargetCheckedOut", occupied.Path);
            }
        }

        // On the current branch, a dirty tree is acceptable only with autostash.
        if (status.IsDirty && !Autostash)
        {
            return _localization.Get("InteractiveRebaseDirtyNeedsAutostash");
        }

        var earliest = InExecutionOrder().FirstOrDefault()?.Action;
        // The first step in execution order cannot squash or fix up, because it has no earlier
        // commit to fold into.
        if (earliest is RebaseTodoAction.Squash or RebaseTodoAction.Fixup)
        {
            return _localization.Get("RebaseWorkbenchSquashFirst");
        }

        return null;
    }

    /// <summary>
    /// Resolves everything inside one scheduled read so the snapshot is taken together. It returns
    /// null and sets Error on any failure.
    /// </summary>
    private async Task<RebaseFrozenPlan?> FreezePlanAsync()
    {
        try
        {
            return await _scheduler.RunAsync(
                RepositoryPath,
                GitWorkKind.LocalRead,
                async token =>
                {
                    var status = await _queries.GetStatusAsync(RepositoryPath, false, token);
                    string? upstreamId = null;
                    if (!Root && Upstream?.Trim() is { Length: > 0 } upstreamText)
                    {
                        upstreamId = await _queries.ResolveRevisionAsync(RepositoryPath, upstreamText, token);
                    }

                    string? ontoId = null;
                    if (Onto?.Trim() is { Length: > 0 } ontoText)
                    {
                        ontoId = await _queries.ResolveRevisionAsync(RepositoryPath, ontoText, token);
                    }

                    var capabilities = _git.Executable.Capabilities;
                    var target = TargetBranch.Trim();
                    var headId = status.HeadCommitId ?? string.Empty;
                    // The head defaults to the status head commit and is replaced by the target
                    // branch's id whenever that resolves.
                    if (target.Length > 0)
                    {
                        headId = await _queries.ResolveRevisionAsync(RepositoryPath, target, token) ?? headId;
                    }

                    var frozen = new RebaseFrozenPlan
                    {
                        HeadId = headId,
                        CurrentBranch = status.CurrentBranch,
                        TargetBranch = target,
                        UpstreamId = upstreamId,
                        OntoId = ontoId,
                        WorktreeDirty = status.IsDirty,
                        HasPublishedCommits = HasPublishedCommits,
                        SignedCommitCount = SignedCommitCount,
                        CommitIds = InExecutionOrder().Select(row => row.CommitId).ToArray(),
                        SupportsUpdateRefs = capabilities.SupportsUpdateRefs,
                        SupportsReapplyCherryPicks = capabilities.SupportsReapplyCherryPicks
                    };
                    return frozen;
                },
                CancellationToken.None);
        }
        catch (Exception error)
        {
            Error = error.Message;
            return null;
        }
    }

    /// <summary>
    /// Commit ids must match in order but are compared case-insensitively, so "ABC" equals "abc";
    /// the other text fields use ordinal equality. The two capability flags are not compared.
    /// </summary>
    private static bool FrozenEquals(RebaseFrozenPlan left, RebaseFrozenPlan right) =>
        left.HeadId == right.HeadId
        && left.CurrentBranch == right.CurrentBranch
        && left.TargetBranch == right.TargetBranch
        && left.UpstreamId == right.UpstreamId
        && left.OntoId == right.OntoId
        && left.WorktreeDirty == right.WorktreeDirty
        && left.HasPublishedCommits == right.HasPublishedCommits
        && left.SignedCommitCount == right.SignedCommitCount
        && left.CommitIds.SequenceEqual(right.CommitIds, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Succeeds only when TryCreate succeeds and yields a spec; otherwise spec is set to null and
    /// the errors from TryCreate are passed out. The intent is always interactive, and a blank onto
    /// is sent as null. GpgSign off maps to Default rather than Disable.
    /// </summary>
    private bool TryCreateSpec(out RebaseStartSpec spec, out IReadOnlyList<string> errors)
    {
        if (RebaseStartSpec.TryCreate(
                new RebaseStartIntent
                {
                    TargetBranch = TargetBranch.Trim(),
                    Upstream = Root ? null : Upstream?.Trim(),
                    Onto = string.IsNullOrWhiteSpace(Onto) ? null : Onto!.Trim(),
                    Root = Root,
                    Interactive = true,
                    Autostash = Autostash ? GitSwitch.Enable : GitSwitch.Disable,
                    Autosquash = Autosquash ? GitSwitch.Enable : GitSwitch.Disable,
                    RebaseMerges = RebaseMerges ? GitSwitch.Enable : GitSwitch.Disable,
                    ForceReplay = ForceReplay,
                    KeepEmpty = KeepEmpty,
                    EmptyPolicy = EmptyPolicy,
                    ReapplyCherryPicks = ReapplyCherryPicks ? GitSwitch.Enable : GitSwitch.Disable,
                    UpdateRefs = UpdateRefs ? GitSwitch.Enable : GitSwitch.Disable,
                    GpgSign = GpgSign ? GitSwitch.Enable : GitSwitch.Default,
                    SquashDate = SquashDate
                },
                _git.Executable.Capabilities,
                out spec!,
                out errors) && spec is not null)
        {
            return true;
        }

        spec = null!;
        return false;
    }

    /// <summary>
    /// Existing commits and external adds are each taken in execution order. Author dates are keyed
    /// case-insensitively by commit id; a duplicate id would make ToDictionary throw.
    /// </summary>
    private RebaseTodoTransformIntent BuildIntent() =>
        new()
        {
            Commits = InExecutionOrder()
                .Where(row => !row.IsExternalAdd)
                .Select(row => row.ToIntent())
                .ToArray(),
            Adds = InExecutionOrder()
                .Where(row => row.IsExternalAdd)
                .Select(row => new RebaseExternalPick(row.CommitId, row.Summary, row.IsMerge))
                .ToArray(),
            ApplyUserOrder = true,
            AuthorDates = Rows.ToDictionary(row => row.CommitId, row => row.When, StringComparer.OrdinalIgnoreCase)
        };

    /// <summary>
    /// An edit stop in the native state wins over the session phase; any phase without a mapping
    /// counts as Running.
    /// </summary>
    private static RebaseWorkbenchPhase MapInProgress(RebaseSessionSnapshot snapshot)
    {
        if (snapshot.Native.IsEditStop)
        {
            return RebaseWorkbenchPhase.EditStop;
        }

        return snapshot.Phase switch
        {
            RebaseSessionPhase.EmptyStop => RebaseWorkbenchPhase.EmptyStop,
            RebaseSessionPhase.ConflictStop => RebaseWorkbenchPhase.ConflictStop,
            RebaseSessionPhase.ErrorStop => RebaseWorkbenchPhase.ErrorStop,
            RebaseSessionPhase.Degraded => RebaseWorkbenchPhase.Foreign,
            _ => RebaseWorkbenchPhase.Running
        };
    }

    /// <summary>
    /// The engine notice always comes first; the reapply reason is appended only when the git build
    /// lacks that capability.
    /// </summary>
    private string BuildCapabilityNotice()
    {
        var parts = new List<string> { _localization.Get("RebaseWorkbenchEngineNotice") };
        if (!SupportsReapplyCherryPicks)
        {
            parts.Add(ReapplyDisabledReason);
        }

        return string.Join(" ", parts);
    }
}
