/*
 * Decides whether a freshly computed live plan may proceed. It compares the live plan with an
 * earlier baseline and asks the user through a dialog when something changed or a warning exists.
 * It returns the live plan, or null when the user declines.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public static class LivePlanConfirmation
{
    public static async Task<OperationPlan<TItem>?> ConfirmOrNullAsync<TItem>(
        OperationPlan<TItem>? baseline,
        OperationPlan<TItem> live,
        Func<string, string> pathToName,
        string? staticWarning,
        ILocalizationService localization,
        IDialogService dialogs,
        CancellationToken cancellationToken)
    {
        // With no baseline there is nothing to compare, so an empty diff of kind None is used, and
        // only the static warning can then trigger the dialog.
        var diff = baseline is null
            ? new PlanDiffResult(PlanDiffKind.None, Array.Empty<MaterialChange>(), Array.Empty<string>())
            : OperationPlanDiff.Compare(baseline, live, pathToName);

        if (diff.IsMaterial || diff.NewBlockingIssues.Count > 0 || staticWarning is not null)
        {
            // A false dialog result means the user declined, so the caller gets null and no plan.
            if (!await dialogs.ShowAsync<bool>(
                    new PlanDiffDialogViewModel(diff, localization, staticWarning)))
                return null;
        }

        return live;
    }
}
