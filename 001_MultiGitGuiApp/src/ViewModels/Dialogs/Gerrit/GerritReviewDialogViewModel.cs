/*
 * Lets the user pick label votes and a message for a batch review across several Gerrit change
 * snapshots, and returns the resulting plan. The constructor creates one selection per label in
 * the union across snapshots and gives each one RebuildPreview as its callback. Any selection or
 * message change then replans through GerritBatchPlanner.PlanReview. Confirm is enabled only when
 * that plan has an effective action; confirming closes with the plan, and cancelling closes with
 * null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using MultiGitGui.Core.Gerrit.Batch;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs.Gerrit;

public sealed partial class GerritReviewDialogViewModel : DialogViewModelBase<GerritBatchPlan>
{
    private readonly IReadOnlyList<GerritChangeSnapshot> _snapshots;

    [ObservableProperty]
    private GerritBatchPlan? _preview;

    [ObservableProperty]
    private string _message = string.Empty;

    public GerritReviewDialogViewModel(IReadOnlyList<GerritChangeSnapshot> snapshots)
    {
        _snapshots = snapshots;

        var union = GerritBatchPlanner.ComputeUnion(snapshots);
        LabelSelections = new ObservableCollection<LabelSelectionViewModel>(
            union.Select(kv => new LabelSelectionViewModel(kv.Key, kv.Value, RebuildPreview)));

        // This runs after LabelSelections is assigned, because RebuildPreview iterates it, so a
        // preview exists before any input.
        RebuildPreview();
    }

    public ObservableCollection<LabelSelectionViewModel> LabelSelections { get; }

    public bool HasNoLabelChoices => LabelSelections.Count == 0;

    public string TargetCountText => Loc.Format("GerritTargetCount", _snapshots.Count);

    partial void OnMessageChanged(string value)
    {
        RebuildPreview();
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    private void RebuildPreview()
    {
        var requestedLabels = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var sel in LabelSelections)
        {
            // Labels left without a value are omitted, so the draft requests no vote for them; the
            // indexer lets a repeated label keep its last value.
            if (sel.SelectedValue is { } selected)
            {
                requestedLabels[sel.Label] = selected;
            }
        }

        var draft = new GerritReviewDraft
        {
            Message = Message,
            RequestedLabels = requestedLabels
        };

        var plan = GerritBatchPlanner.PlanReview(_snapshots, draft);
        Preview = plan;
        OnPropertyChanged(nameof(HasNoLabelChoices));
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    public bool CanConfirm => Preview != null && Preview.HasAnyEffectiveAction;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        // Replanning here makes the returned plan match the current message and selections.
        RebuildPreview();
        Close(Preview);
    }

    [RelayCommand]
    private void CancelDialog() => Close(null);
}
