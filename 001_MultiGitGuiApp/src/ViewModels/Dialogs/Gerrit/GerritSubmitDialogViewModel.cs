/*
 * Confirmation dialog for a batch Gerrit submit. The plan is computed once from the snapshots in
 * the constructor; confirming closes with that same plan and cancelling closes with null.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core.Gerrit.Batch;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.ViewModels;

namespace MultiGitGui.App.ViewModels.Dialogs.Gerrit;

public sealed partial class GerritSubmitDialogViewModel : DialogViewModelBase<GerritBatchPlan>
{
    public GerritSubmitDialogViewModel(IReadOnlyList<GerritChangeSnapshot> snapshots)
    {
        Preview = GerritBatchPlanner.PlanSubmit(snapshots);
        TargetCountText = Loc.Format("GerritTargetCount", snapshots.Count);
    }

    public GerritBatchPlan Preview { get; }

    public string TargetCountText { get; }

    /// <summary>
    /// Because Preview never changes after construction, this value stays fixed for the dialog's
    /// lifetime.
    /// </summary>
    public bool CanConfirm => Preview.HasAnyEffectiveAction;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm() => Close(Preview);

    [RelayCommand]
    private void CancelDialog() => Close(null);
}
