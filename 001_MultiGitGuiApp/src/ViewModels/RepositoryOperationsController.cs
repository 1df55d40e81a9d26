/*
 * Runs the workspace-wide Git commands (fetch, pull, push, checkout, merge, rebase, reset, stash,
 * clean, and resolving interrupted sequencer states) for whatever repository scope the host
 * supplies through Attach. Each command reads the current scope, applies a gate (usually the
 * local-write check), shows a dialog, optionally asks for destructive confirmation, then hands the
 * work to OperationCoordinator.RunAsync with a progress total. Repositories that the rebase
 * workbench is watching or can restore are sent to the workbench instead of the batch path. The
 * host must call NotifyScopeCommands after the scope changes so the generated commands re-evaluate
 * their CanExecute gates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using static MultiGitGui.Core.PathUtilities;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels;

/// <summary>
/// Owns the workspace-operation commands and the interrupted-repository banner.
/// They need progress reporting and refreshes, so <see cref="MainWindowViewModel"/>
/// supplies the scope and a name lookup.
/// </summary>
[SuppressMessage(
    "Major Code Smell",
    "S3776:Cognitive Complexity is too high",
    Justification = "The fifteen workspace-operation commands and their gates keep each command adjacent to the scope rule it depends on, which is easier to review than scattering them across helpers."
)]
public sealed partial class RepositoryOperationsController(
    IDialogService dialogs,
    ISettingsStore settings,
    RepositoryOperationsService operations,
    IGitQueryService queries,
    IRepositoryOperationScheduler scheduler,
    OperationCoordinator coordinator,
    DialogViewModelFactory dialogFactory,
    RebaseFlowService rebaseFlow,
    ChangesViewModel changes,
    IWorkspaceStore workspaceStore,
    IRepositoryMetadataSnapshotCache metadata,
    IRepositoryStateService state,
    ILocalizationService localization,
    ITargetedRefresh targeted,
    RebaseWorkbenchHost rebaseWorkbench
) : ObservableObject
{
    /// <summary>
    /// Until Attach replaces them, the scope is RepositoryScope.Empty and display names fall back
    /// to the path itself.
    /// </summary>
    private Func<RepositoryScope> _scope = static () => RepositoryScope.Empty;
    private Func<string, string> _findDisplayName = static path => path;

    /// <summary>Supplies the resolved target scope and path → name lookup.</summary>
    public void Attach(Func<RepositoryScope> scope, Func<string, string> findDisplayName)
    {
        // Both delegates are stored, not invoked, so every later read of Scope or a name lookup
        // sees the host's current state.
        _scope = scope;
        _findDisplayName = findDisplayName;
    }

    /// <summary>
    /// Each read calls the supplied delegate again, which is why commands copy Scope.Targets into a
    /// local once and use that same list for the dialog and the run.
    /// </summary>
    private RepositoryScope Scope => _scope();

    /// <summary>The repositories the banner reports, worst position first.</summary>
    public IReadOnlyList<RepositoryStatusViewModel> InterruptedRepositories
    {
        get
        {
            // Keeps the repositories in the order Scope.Repositories yields them and builds a
            // fresh list on every access, so callers that need a stable set take a copy.
            var result = new List<RepositoryStatusViewModel>();
            result.AddRange(Scope.Repositories.Where(static r => r.IsInterrupted));
            return result;
        }
    }

    /// <summary>
    /// CanExecute gate for the banner's Continue, Abort and Skip commands.
    /// </summary>
    public bool HasInterrupted => InterruptedRepositories.Count > 0;

    /// <summary>Whether the dialog operations have something that applies to.</summary>
    public bool HasScope => !Scope.IsEmpty;

    /// <summary>Whether at least one repository is scoped.</summary>
    public bool HasTargets => Scope.Targets.Count > 0;

    /// <summary>Whether the scope is exactly one repository.</summary>
    public bool IsSingleRepository => Scope.IsSingleRepository;

    public string InterruptBanner
    {
        get
        {
            // The first interrupted repository names the banner; for example, with three
            // interrupted repositories the text is "Name: <localized title>" followed by " (+2)",
            // and with none it is empty.
            var first = InterruptedRepositories.Count > 0 ? InterruptedRepositories[0] : null;
            return first is null
                ? string.Empty
                : $"{first.DisplayName}: {localization.Format("InterruptTitle", first.InterruptLabel)}"
                    + (InterruptedRepositories.Count > 1 ? $" (+{InterruptedRepositories.Count - 1})" : string.Empty);
        }
    }

    public void NotifyScopeCommands()
    {
        // The [RelayCommand] generator names each command after its method minus the Async suffix,
        // and their CanExecute values are only re-read when notified here.
        FetchCommand.NotifyCanExecuteChanged();
        PullCommand.NotifyCanExecuteChanged();
        PushCommand.NotifyCanExecuteChanged();
        CheckoutCommand.NotifyCanExecuteChanged();
        MergeCommand.NotifyCanExecuteChanged();
        RebaseCommand.NotifyCanExecuteChanged();
        InteractiveRebaseCommand.NotifyCanExecuteChanged();
        ResetCommand.NotifyCanExecuteChanged();
        StashCommand.NotifyCanExecuteChanged();
        PopStashCommand.NotifyCanExecuteChanged();
        CleanCommand.NotifyCanExecuteChanged();
        OneClickCleanCommand.NotifyCanExecuteChanged();
        ContinueInterruptedCommand.NotifyCanExecuteChanged();
        AbortInterruptedCommand.NotifyCanExecuteChanged();
        SkipInterruptedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Fetch is not gated by EnsureLocalWritesAllowedAsync, so it can run while a repository is mid
    /// rebase or merge.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasTargets))]
    private async Task FetchAsync()
    {
        var targets = Scope.Targets;
        if (targets.Count == 0)
            return;

        var dialog = new FetchDialogViewModel(metadata, queries, targets, DefaultRemote(), localization, dialogs);
        var request = await dialogs.ShowAsync(dialog);
        if (request is null)
            return;

        // The progress total is the number of targets; the lambda closes over the same targets
        // list shown in the dialog.
        await coordinator.RunAsync(localization.Get("Fetch"), targets.Count,
            (progress, token) => operations.FetchAsync(targets, request, progress, token));
    }

    [RelayCommand(CanExecute = nameof(HasTargets))]
    private async Task PullAsync()
    {
        var targets = Scope.Targets;
        // The short-circuit means the blocked-repository message only appears when there is at
        // least one target.
        if (targets.Count == 0 || !await EnsureLocalWritesAllowedAsync())
            return;

        var dialog = new PullDialogViewModel(metadata, queries, targets, DefaultRemote(), localization, dialogs);
        var request = await dialogs.ShowAsync(dialog);
        if (request is null)
            return;

        await coordinator.RunAsync(localization.Get("Pull"), targets.Count,
            (progress, token) => operations.PullAsync(targets, request, progress, token));
    }

    [RelayCommand(CanExecute = nameof(HasTargets))]
    private async Task PushAsync()
    {
        var scoped = Scope.Targets;
        if (scoped.Count == 0) return;

        // Push has no local-write gate; the dialog receives the project's review ref template and
        // its last push mode so it can preselect them.
        var dialog = new PushDialogViewModel(
            operations, settings, metadata, state, queries, scheduler, dialogs,
            scoped, DefaultRemote(), Scope.Project?.Project.ReviewRefTemplate, localization,
            Scope.Project?.Project.LastPushMode);
        var result = await dialogs.ShowAsync(dialog);
        if (result is null) return;

        // Remember the mode per project (not once globally): the next push dialog
        // opens on whatever this project last used. Persisted via the workspace store.
        var mode = result.Request.Mode == PushMode.Review ? "review" : "direct";
        // Only a scope that belongs to a project stores the mode; if the project id is no longer
        // in the workspace, nothing is saved.
        var projectNode = Scope.Project;
        if (projectNode is not null)
            workspaceStore.Update(w =>
            {
                var project = w.FindProject(projectNode.Project.Id);
                if (project is not null)
                    project.LastPushMode = mode;
            });

        // The progress total comes from the prepared operation's items rather than the scoped
        // target count.
        await coordinator.RunAsync(localization.Get("Push"), result.Operation.Items.Count,
            (progress, token) => operations.PushAsync(result.Operation, progress, token));
    }

    /// <summary>
    /// Opens the push dialog for one repository with force-with-lease preselected.
    /// Single-repository by construction: a lease is about one repository's remote branch,
    /// not the selection as a whole.
    /// </summary>
    public async Task PushForceWithLeaseAsync(RepositoryStatusViewModel repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        // The scope's project still supplies the review template and last mode even though only
        // this repository is targeted, and the chosen mode is not persisted here.
        BatchTarget[] targets = [repository.ToTarget()];
        var dialog = new PushDialogViewModel(
            operations, settings, metadata, state, queries, scheduler, dialogs,
            targets, DefaultRemote(), Scope.Project?.Project.ReviewRefTemplate, localization,
            Scope.Project?.Project.LastPushMode);
        dialog.ForceWithLease = true;

        var result = await dialogs.ShowAsync(dialog);
        if (result is null)
            return;

        await coordinator.RunAsync(localization.Get("Push"), result.Operation.Items.Count,
            (progress, token) => operations.PushAsync(result.Operation, progress, token));
    }

    [RelayCommand(CanExecute = nameof(HasTargets))]
    private async Task CheckoutAsync()
    {
        var targets = Scope.Targets;
        if (targets.Count == 0 || !await EnsureLocalWritesAllowedAsync())
            return;

        // Null-conditional access passes no current branch when the scope is not a single
        // repository or that repository has no snapshot.
        var currentBranch = Scope.SingleRepository?.Snapshot?.CurrentBranch;
        var dialog = new CheckoutDialogViewModel(
            operations, queries, scheduler, metadata, targets, currentBranch, localization, dialogs, targeted);
        var result = await dialogs.ShowAsync(dialog);
        if (result is null)
            return;

        // Confirmation only appears for a forced checkout and only when the user setting asks for
        // destructive confirmations; otherwise the force runs directly.
        if (result.Force && settings.Current.Ui.ConfirmDestructiveOperations)
        {
            var confirmed = await dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = localization.Get("CheckoutForce"),
                Message = result.Branch,
                Warning = localization.Get("CheckoutForceWarning"),
                AffectedRepositories = [.. targets.Select(t => t.RepositoryName)],
                ConfirmLabel = localization.Get("CheckoutRun"),
                IsDestructive = true,
            });
            if (!confirmed)
                return;
        }

        await coordinator.RunAsync(localization.Get("Checkout"), targets.Count,
            (progress, token) => operations.CheckoutAsync(result.Prepared, result.Branch, result.Decisions, result.Force, progress, token));
    }

    [RelayCommand(CanExecute = nameof(HasTargets))]
    private async Task MergeAsync()
    {
        var targets = Scope.Targets;
        if (targets.Count == 0 || !await EnsureLocalWritesAllowedAsync())
            return;

        var dialog = new MergeDialogViewModel(operations, queries, scheduler, targets, initialRevision: null, localization, dialogs);
        var result = await dialogs.ShowAsync(dialog);
        if (result is null)
            return;

        // Plans with a blocking issue are left out of the count; for example, four plans with one
        // blocked give a total of three, and if every plan is blocked the merge is never started.
        var applicable = result.Prepared.Plans
            .Where(static p => p.BlockingIssue is null)
            .Select(static p => new BatchTarget
            {
                RepositoryPath = p.Identity.RepositoryPath,
                RepositoryName = p.Item.RepositoryName,
            })
            .ToList();
        if (applicable.Count == 0)
            return;

        // The full prepared result is still passed on, so skipping blocked plans is left to
        // MergeAsync.
        await coordinator.RunAsync(localization.Get("Merge"), applicable.Count,
            (progress, token) => operations.MergeAsync(result.Prepared, result.Request, progress, token));
    }

    [RelayCommand(CanExecute = nameof(HasTargets))]
    private async Task RebaseAsync()
    {
        var targets = Scope.Targets;
        if (targets.Count == 0 || !await EnsureLocalWritesAllowedAsync())
            return;

        var dialog = new RebaseDialogViewModel(queries, scheduler, state, targets, initialUpstream: null, localization, dialogs);
        var result = await dialogs.ShowAsync(dialog);
        if (result is null)
            return;

        // The progress total is twice the number of selected targets, so three selected
        // repositories report six steps.
        await coordinator.RunAsync(
            localization.Get("Rebase"),
            result.SelectedTargets.Count * 2,
            (progress, token) => rebaseFlow.RunPreparedAsync(
                result, _findDisplayName, progress, token,
                prepared => operations.RebaseAsync(prepared, result.Request, progress, token)));
    }

    [RelayCommand(CanExecute = nameof(IsSingleRepository))]
    private Task InteractiveRebaseAsync()
    {
        // The todo list is one repository's commits, so this stays single-scoped.
        if (Scope.SingleRepository is not { } repository)
            return dialogs.ShowMessageAsync(localization.Get("InteractiveRebase"), localization.Get("InteractiveRebaseSingleRepoOnly"), false);
        rebaseWorkbench.Show(repository, RebaseWorkbenchOpenRequest.Interactive());
        return Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(HasTargets))]
    private async Task ResetAsync()
    {
        var targets = Scope.Targets;
        if (targets.Count == 0 || !await EnsureLocalWritesAllowedAsync())
            return;

        // The dialog sees only repository names and returns a mode and revision that apply to
        // every target.
        var dialog = new ResetDialogViewModel(targets.Select(static t => t.RepositoryName).ToList(), localization);
        var choice = await dialogs.ShowAsync(dialog);
        if (choice is null)
            return;

        // Only a hard reset is confirmed; the message reads like "Hard → <revision>".
        if (choice.Mode == ResetMode.Hard && settings.Current.Ui.ConfirmDestructiveOperations)
        {
            var confirmed = await dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = localization.Get("Reset"),
                Message = $"{choice.Mode} → {choice.Revision}",
                Warning = localization.Get("ResetHardWarning"),
                AffectedRepositories = targets.Select(t => t.RepositoryName).ToList(),
                ConfirmLabel = localization.Get("ResetRun"),
                IsDestructive = true,
            });
            if (!confirmed)
                return;
        }

        await coordinator.RunAsync(localization.Get("Reset"), targets.Count,
            (progress, token) => operations.ResetAsync(targets, choice.Mode, choice.Revision, progress, token));
    }

    /// <summary>Resets one repository, opening the reset dialog on the given revision.</summary>
    public async Task ResetRepositoryToRevisionAsync(RepositoryStatusViewModel repository, string revision, string title, string message)
    {
        // Checks only this repository's block reason, not the whole scope as
        // EnsureLocalWritesAllowedAsync does.
        var blocked = rebaseWorkbench.GetLocalWriteBlockReason(
            repository.RepositoryPath,
            repository.Interrupt);
        if (blocked is not null)
        {
            await dialogs.ShowMessageAsync(localization.Get("Rebase"), blocked);
            return;
        }

        // The dialog opens preset to the given revision, while the caller's title and message are
        // used only in the hard-reset confirmation.
        var dialog = new ResetDialogViewModel([repository.DisplayName], localization, revision);
        var choice = await dialogs.ShowAsync(dialog);
        if (choice is null)
            return;

        if (choice.Mode == ResetMode.Hard && settings.Current.Ui.ConfirmDestructiveOperations)
        {
            var confirmed = await dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = title,
                Message = message,
                Warning = localization.Get("ResetHardWarning"),
                AffectedRepositories = [repository.DisplayName],
                ConfirmLabel = localization.Get("ResetRun"),
                IsDestructive = true,
            });
            if (!confirmed)
                return;
        }

        await coordinator.RunAsync(localization.Get("Reset"), 1,
            (progress, token) => operations.ResetAsync([repository.ToTarget()], choice.Mode, choice.Revision, progress, token));
    }

    [RelayCommand(CanExecute = nameof(HasTargets))]
    private async Task StashAsync()
    {
        var targets = Scope.Targets;
        if (targets.Count == 0 || !await EnsureLocalWritesAllowedAsync())
            return;

        // Selection lives in the Changes tab and is optional.
        var inclusion = changes.GetCommitInclusionByRepository();
        var includedCount = inclusion.Sum(static kvp => kvp.Value.Count);

        var dialog = new StashDialogViewModel(localization, includedCount);
        var request = await dialogs.ShowAsync(dialog);
        if (request is null)
            return;

        await coordinator.RunAsync(localization.Get("Stash"), targets.Count,
            (progress, token) => operations.StashAsync(targets, request, inclusion, progress, token));
    }

    [RelayCommand(CanExecute = nameof(HasTargets))]
    private async Task PopStashAsync()
    {
        var targets = Scope.Targets;
        if (targets.Count == 0 || !await EnsureLocalWritesAllowedAsync())
            return;

        var dialog = dialogFactory.StashPicker(queries, targets, localization);
        var pick = await dialogs.ShowAsync(dialog);
        // A cancelled picker or one with no selections stops here, so nothing runs for an empty
        // pick.
        if (pick is null || pick.Selections.Count == 0)
            return;

        // Only repositories with at least one picked stash are run, matched with PathComparer so
        // path spelling differences follow the platform's comparison rules.
        var selectedTargets = targets
            .Where(t => pick.Selections.Any(s => PathComparer.Equals(s.RepositoryPath, t.RepositoryPath)))
            .ToList();

        await coordinator.RunAsync(
            localization.Get(pick.Pop ? "PopStash" : "ApplyStash"),
            selectedTargets.Count,
            (progress, token) => operations.StashApplyManyAsync(
                selectedTargets, pick.Selections, pop: pick.Pop, restoreIndex: pick.RestoreIndex, progress: progress, cancellationToken: token));
    }

    [RelayCommand(CanExecute = nameof(HasTargets))]
    private async Task CleanAsync()
    {
        var targets = Scope.Targets;
        // Clean skips the local-write gate and always asks for confirmation, regardless of the
        // destructive-operations setting.
        if (targets.Count == 0)
            return;

        var dialog = dialogFactory.Clean(queries, targets, localization);
        var result = await dialogs.ShowAsync(dialog);
        if (result is null)
            return;

        var selected = result.PathsByRepository;
        // The confirmation lists at most the first 50 selected paths across all repositories,
        // while the affected list names every repository that has a selection.
        var confirmed = await dialogs.ConfirmAsync(new ConfirmRequest
        {
            Title = localization.Get("Clean"),
            Message = string.Join(Environment.NewLine,
                selected.SelectMany(static kvp => kvp.Value).Take(50)),
            Warning = localization.Get("CleanWarning"),
            AffectedRepositories = [.. selected.Keys.Select(_findDisplayName)],
            ConfirmLabel = localization.Get("CleanRun"),
            IsDestructive = true,
        });
        if (!confirmed)
            return;

        // Only repositories the user selected paths for are scoped; the rest are left untouched.
        var scoped = targets.Where(t => selected.ContainsKey(t.RepositoryPath)).ToList();
        await coordinator.RunAsync(localization.Get("Clean"), scoped.Count,
            async (progress, token) =>
            {
                // Repositories are cleaned one after another, each with its own path list copied
                // into the request by the with expression.
                var summaries = new List<BatchSummary>();
                // One call per repository, each given only that repository's paths. The
                // coordinator receives one summary holding the items of every call.
                foreach (var target in scoped)
                    summaries.Add(await operations.CleanAsync([target], result.Request with { Paths = selected[target.RepositoryPath] }, progress, token));
                // Durations are summed, so the reported time is the total of the sequential calls,
                // and the batch counts as cancelled if any single call was.
                return new BatchSummary
                {
                    OperationName = localization.Get("Clean"),
                    Items = [.. summaries.SelectMany(static s => s.Items)],
                    Duration = summaries.Aggregate(TimeSpan.Zero, static (sum, s) => sum + s.Duration),
                    WasCanceled = summaries.Any(static s => s.WasCanceled),
                };
            });
    }

    [RelayCommand(CanExecute = nameof(HasTargets))]
    private async Task OneClickCleanAsync()
    {
        var targets = Scope.Targets;
        if (targets.Count == 0)
            return;

        // No confirmation step follows, so the dialog choice itself starts the hard reset to
        // upstream, optionally removing untracked files.
        var dialog = new OneClickCleanDialogViewModel([.. targets.Select(static t => t.RepositoryName)], localization);
        var choice = await dialogs.ShowAsync(dialog);
        if (choice is null)
            return;

        await coordinator.RunAsync(localization.Get("OneClickClean"), targets.Count,
            (progress, token) => operations.HardResetToUpstreamAsync(targets, choice.RemoveUntracked, progress, token));
    }

    /// <summary>
    /// All three banner commands share one path and differ only in the sequencer action.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasInterrupted))]
    private Task ContinueInterruptedAsync()
        => ResolveInterruptedAsync(SequencerAction.Continue);

    [RelayCommand(CanExecute = nameof(HasInterrupted))]
    private Task AbortInterruptedAsync()
        => ResolveInterruptedAsync(SequencerAction.Abort);

    [RelayCommand(CanExecute = nameof(HasInterrupted))]
    private Task SkipInterruptedAsync()
        => ResolveInterruptedAsync(SequencerAction.Skip);

    private async Task ResolveInterruptedAsync(SequencerAction action)
    {
        var targets = new List<BatchTarget>();
        // Works on a copied list so the loop is unaffected by scope changes during the awaits.
        foreach (var repository in InterruptedRepositories.ToList())
        {
            // Repositories the workbench is already watching, or for which it has a saved session,
            // open there instead of joining the batch.
            if (rebaseWorkbench.IsBabysitting(repository.RepositoryPath))
            {
                rebaseWorkbench.Show(repository, RebaseWorkbenchOpenRequest.Linear());
                continue;
            }

            var hasSession = await rebaseWorkbench.HasRestorableSessionAsync(repository.RepositoryPath);
            if (hasSession)
            {
                rebaseWorkbench.Show(repository, RebaseWorkbenchOpenRequest.Linear());
                continue;
            }

            targets.Add(repository.ToTarget());
        }

        // If every interrupted repository went to the workbench, nothing more runs.
        if (targets.Count == 0)
            return;

        // Only Abort is confirmed, and the message repeats the banner text.
        if (action == SequencerAction.Abort && settings.Current.Ui.ConfirmDestructiveOperations)
        {
            var confirmed = await dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = localization.Get("Abort"),
                Message = InterruptBanner,
                Warning = localization.Get("CleanWarning"),
                AffectedRepositories = [.. targets.Select(t => t.RepositoryName)],
                ConfirmLabel = localization.Get("Abort"),
                IsDestructive = true,
            });
            if (!confirmed)
                return;
        }

        await coordinator.RunAsync(
            localization.Get(action switch
            {
                SequencerAction.Abort => "Abort",
                SequencerAction.Skip => "Skip",
                _ => "Continue",
            }),
            targets.Count,
            (progress, token) => operations.ResolveInterruptedAsync(targets, action, progress, token));
    }

    /// <summary>
    /// Resolves one interrupted repository — the per-row Continue/Abort/Skip path. Unlike the
    /// banner's batch buttons this scopes the operation to a single repository.
    /// </summary>
    public async Task ResolveSingleInterruptedAsync(RepositoryStatusViewModel repository, SequencerAction action)
    {
        ArgumentNullException.ThrowIfNull(repository);

        if (rebaseWorkbench.IsBabysitting(repository.RepositoryPath))
        {
            rebaseWorkbench.Show(repository, RebaseWorkbenchOpenRequest.Linear());
            return;
        }

        // A failing session lookup counts as no session, so the sequencer action still runs
        // directly.
        bool hasSession;
        try
        {
            hasSession = await rebaseWorkbench.HasRestorableSessionAsync(repository.RepositoryPath);
        }
        catch
        {
            hasSession = false;
        }

        if (hasSession)
        {
            rebaseWorkbench.Show(repository, RebaseWorkbenchOpenRequest.Linear());
            return;
        }

        var target = repository.ToTarget();
        var label = localization.Get(action switch
        {
            SequencerAction.Abort => "Abort",
            SequencerAction.Skip => "Skip",
            _ => "Continue",
        });
        // The progress total is always one because only this repository is targeted.
        await coordinator.RunAsync(
            label,
            1,
            (progress, token) => operations.ResolveInterruptedAsync([target], action, progress, token));
    }

    /// <summary>Blocks while any scoped repository is mid rebase/merge/cherry-pick.</summary>
    private async Task<bool> EnsureLocalWritesAllowedAsync()
    {
        // Walks Scope.Repositories rather than Targets; the first repository with a block reason
        // shows its message and stops, so later blocked repositories are not reported.
        foreach (var repository in Scope.Repositories)
        {
            var blocked = rebaseWorkbench.GetLocalWriteBlockReason(
                repository.RepositoryPath,
                repository.Interrupt);
            if (blocked is null)
                continue;
            await dialogs.ShowMessageAsync(localization.Get("Rebase"), blocked);
            return false;
        }

        return true;
    }

    /// <summary>The configured default remote, else the first known remote of the project's first repository, else <c>origin</c>.</summary>
    private string DefaultRemote()
    {
        // A configured remote is used only if it is non-empty; for example, "" falls through to
        // the metadata lookup.
        var configured = Scope.Project?.Project.DefaultRemote;
        if (configured is { Length: > 0 })
            return configured;

        var first = Scope.Repositories.Count > 0 ? Scope.Repositories[0] : null;
        if (first is not null)
        {
            // The cache may have nothing yet for this repository, in which case the result falls
            // back to "origin".
            var remotes = metadata.TryGet<IReadOnlyList<RemoteInfo>>(first.RepositoryPath, RepositoryMetadataField.Remotes);
            if (remotes?.Value is { Count: > 0 })
                return remotes.Value[0].Name;
        }

        return "origin";
    }
}
