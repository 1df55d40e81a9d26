using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.Services;

/// <summary>
/// Runs a batch rebase the rebase dialog prepared: re-inspects the chosen repositories, lets the
/// user confirm when anything changed since the preview, holds back repositories a rebase
/// workbench is minding, then hands the validated plan to the caller's rebase.
/// </summary>
public sealed class RebaseFlowService
{
    private readonly RepositoryOperationsService _operations;
    private readonly IRebaseSessionGuard _guard;
    private readonly IDialogService _dialogs;
    private readonly ILocalizationService _localization;

    public RebaseFlowService(
        RepositoryOperationsService operations,
        IRebaseSessionGuard guard,
        IDialogService dialogs,
        ILocalizationService localization)
    {
        _operations = operations;
        _guard = guard;
        _dialogs = dialogs;
        _localization = localization;
    }

    /// <summary>
    /// Reports two steps per selected repository: one for the live inspection, one from
    /// <paramref name="rebase"/>. Declining the changed plan cancels the run.
    /// </summary>
    /// <param name="pathToName">Names repositories in the plan-change dialog; null shows paths.</param>
    public async Task<BatchSummary> RunPreparedAsync(
        PreparedRebaseResult result,
        Func<string, string>? pathToName,
        IProgress<BatchItemUpdate> progress,
        CancellationToken cancellationToken,
        Func<PreparedOperation<RevisionInspection>, Task<BatchSummary>> rebase)
    {
        var inspections = await _operations.InspectRevisionAsync(
            result.SelectedTargets, result.Request.Upstream, cancellationToken, progress);
        var live = new OperationPlan<RevisionInspection>
        {
            Plans = inspections.Select(inspection => new RepositoryPlan<RevisionInspection>
            {
                Item = inspection,
                Identity = new MaterialIdentity
                {
                    RepositoryPath = inspection.RepositoryPath,
                    SourceCommit = inspection.ResolvedId,
                    CurrentBranch = inspection.CurrentBranch,
                },
                BlockingIssue = inspection.Error
                    ?? _guard.GetLocalWriteBlockReason(inspection.RepositoryPath, inspection.Interrupt),
            }).ToList(),
        };

        // Only the repositories still selected are compared, so a row skipped in the dialog does
        // not count as a change.
        var selected = result.SelectedTargets.Select(t => t.RepositoryPath).ToHashSet(PathUtilities.PathComparer);
        var baseline = new OperationPlan<RevisionInspection>
        {
            Plans = result.PreviewPlan.Plans.Where(p => selected.Contains(p.Identity.RepositoryPath)).ToList(),
        };
        var confirmed = await LivePlanConfirmation.ConfirmOrNullAsync(
            baseline, live, pathToName ?? (path => path), null, _localization, _dialogs, cancellationToken);
        if (confirmed is null)
        {
            throw new OperationCanceledException();
        }

        return await rebase(new PreparedOperation<RevisionInspection>
        {
            Plans = confirmed.Plans,
            InputVersion = result.InputVersion,
        });
    }
}
