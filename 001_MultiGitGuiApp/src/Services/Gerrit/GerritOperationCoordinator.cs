/*
 * Runs a Gerrit batch plan as an external operation of OperationCoordinator and turns the
 * resulting summary into a completion toast. RunAsync hands the coordinator a callback,
 * RunWithProgressAsync. That callback runs the batch runner through RunExternalWithProgressAsync,
 * wrapping progress reports in ProgressAdapter. Once the batch finishes, CompleteGerritToast
 * records the summary in LastGerritOperationRecordStore and chooses an error, warning or success
 * toast. Each toast offers an action that opens the summary dialog.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Gerrit;
using MultiGitGui.Core.Gerrit.Batch;
using MultiGitGui.Core.Models;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.Services.Gerrit;

public sealed class GerritOperationCoordinator
{
    private readonly OperationCoordinator _coordinator;
    private readonly IGerritBatchRunner _runner;
    private readonly LastGerritOperationRecordStore _lastGerrit;
    private readonly ILocalizationService _localization;
    private readonly IDialogService _dialogs;
    private readonly DialogViewModelFactory _dialogFactory;

    public GerritOperationCoordinator(
        OperationCoordinator coordinator,
        IGerritBatchRunner runner,
        LastGerritOperationRecordStore lastGerrit,
        ILocalizationService localization,
        IDialogService dialogs,
        DialogViewModelFactory dialogFactory)
    {
        _coordinator = coordinator;
        _runner = runner;
        _lastGerrit = lastGerrit;
        _localization = localization;
        _dialogs = dialogs;
        _dialogFactory = dialogFactory;
    }

    public async Task<GerritBatchSummary?> RunAsync(string operationName, GerritBatchPlan plan)
    {
        // An empty plan returns null without starting any operation or toast. Callers must handle
        // null as "nothing ran".
        if (plan.Changes.Count == 0)
            return null;

        return await _coordinator.RunExternalAsync(
            operationName,
            plan.Changes.Count,
            false,
            (toast, token) => RunWithProgressAsync(toast, operationName, plan, token),
            true);
    }

    private async Task<GerritBatchSummary> RunWithProgressAsync(
        IToastHandle toast,
        string operationName,
        GerritBatchPlan plan,
        CancellationToken token)
    {
        // The plan's change count is passed as the expected total for progress. The adapter
        // reports one update per runner update.
        GerritBatchSummary summary = await _coordinator.RunExternalWithProgressAsync(
            toast,
            plan.Changes.Count,
            (progress, ct) => _runner.RunAsync(plan, new ProgressAdapter(progress), ct),
            token);

        CompleteGerritToast(toast, operationName, summary);
        return summary;
    }

    private void CompleteGerritToast(IToastHandle toast, string operationName, GerritBatchSummary summary)
    {
        // The summary is stored before any toast choice, so canceled and failed runs also become
        // the latest record.
        _lastGerrit.Store(summary);
        GerritBatchSummary captured = summary;
        // Problems outrank cancellation. With 2 failed and 1 uncertain, an error toast reporting 3
        // is shown even if the run was also canceled. Next come canceled, then skipped, then
        // success.
        if (summary.UncertainCount > 0 || summary.FailedCount > 0)
        {
            toast.CompleteError(
                _localization.Format("ToastBatchProblems", operationName, summary.FailedCount + summary.UncertainCount),
                () => _ = _dialogs.ShowAsync<object>(_dialogFactory.GerritSummary(captured)));
        }
        else if (summary.WasCanceled)
        {
            toast.CompleteWarning(
                _localization.Format("ToastBatchCanceled", operationName),
                () => _ = _dialogs.ShowAsync<object>(_dialogFactory.GerritSummary(captured)),
                true);
        }
        else if (summary.SkippedCount > 0)
        {
            toast.CompleteWarning(
                _localization.Format("ToastBatchSkipped", operationName, summary.SkippedCount),
                () => _ = _dialogs.ShowAsync<object>(_dialogFactory.GerritSummary(captured)),
                false);
        }
        else
        {
            toast.CompleteSuccess(
                _localization.Format("ToastBatchSuccess", operationName, summary.SucceededCount),
                () => _ = _dialogs.ShowAsync<object>(_dialogFactory.GerritSummary(captured)));
        }
    }

    /// <summary>
    /// Maps Gerrit outcomes onto the coordinator's flags. Uncertain counts as failed. Any other
    /// terminal kind than the three sets none of the flags.
    /// </summary>
    private sealed class ProgressAdapter : IProgress<GerritProgressUpdate>
    {
        private readonly IProgress<OperationCoordinator.ExternalProgressUpdate> _inner;

        public ProgressAdapter(IProgress<OperationCoordinator.ExternalProgressUpdate> inner)
        {
            _inner = inner;
        }

        public void Report(GerritProgressUpdate value)
        {
            _inner.Report(new OperationCoordinator.ExternalProgressUpdate
            {
                DisplayName = value.DisplayName,
                ProgressKey = value.ProgressKey,
                ProgressOnly = false,
                IsTerminal = value.IsTerminal,
                IsSuccess = value.TerminalKind == GerritChangeOutcomeKind.Succeeded,
                IsFailed = value.TerminalKind is GerritChangeOutcomeKind.Failed or GerritChangeOutcomeKind.Uncertain,
                IsSkipped = value.TerminalKind == GerritChangeOutcomeKind.Skipped
            });
        }
    }
}
