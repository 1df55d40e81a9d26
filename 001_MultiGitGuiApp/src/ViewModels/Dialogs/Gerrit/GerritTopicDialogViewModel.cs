/*
 * Dialog for setting or clearing the Gerrit topic on a batch of changes. The topic starts from the
 * first snapshot's topic. Every change to IsClear or Topic rebuilds the preview plan and
 * re-evaluates whether Confirm can run. IsSet is the inverse view of IsClear. Confirming plans the
 * topic again from the current inputs and closes with that plan, while cancelling closes with
 * null.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core.Gerrit.Batch;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.ViewModels;

namespace MultiGitGui.App.ViewModels.Dialogs.Gerrit;

public sealed partial class GerritTopicDialogViewModel : DialogViewModelBase<GerritBatchPlan>
{
    private readonly IReadOnlyList<GerritChangeSnapshot> _snapshots;

    [ObservableProperty]
    private bool _isClear;

    [ObservableProperty]
    private GerritBatchPlan _preview;

    [ObservableProperty]
    private string _topic = string.Empty;

    public GerritTopicDialogViewModel(IReadOnlyList<GerritChangeSnapshot> snapshots)
    {
        _snapshots = snapshots;
        IsClear = false;
        // With no snapshots the topic starts empty, and the preview built next holds no changes.
        Topic = snapshots.FirstOrDefault()?.Topic ?? string.Empty;
        RebuildPreview();
    }

    public string TargetCountText => Loc.Format("GerritTargetCount", _snapshots.Count);

    public bool IsSet
    {
        get => !IsClear;
        set
        {
            // Returns early when the value already matches, so nothing is raised. Otherwise,
            // assigning IsClear runs OnIsClearChanged, which rebuilds the preview and refreshes
            // Confirm.
            if (IsClear == !value) return;
            IsClear = !value;
            OnPropertyChanged(nameof(IsSet));
        }
    }

    private void RebuildPreview()
    {
        var draft = new GerritTopicDraft
        {
            IsClear = IsClear,
            Topic = IsClear ? null : Topic?.Trim()
        };
        // In set mode, a topic that is blank after trimming (for example "  ") does not go to the
        // planner; a local plan instead marks every change skipped with the topic-required reason.
        if (!IsClear && string.IsNullOrWhiteSpace(draft.Topic))
        {
            Preview = new GerritBatchPlan
            {
                Kind = GerritBatchKind.Topic,
                Changes = _snapshots.Select(s => new GerritPlannedChange
                {
                    Number = s.Number,
                    Project = s.Project,
                    Subject = s.Subject,
                    CurrentRevision = s.CurrentRevision,
                    Status = s.Status,
                    Topic = s.Topic,
                    IsSkipped = true,
                    SkipReason = Loc.Get("GerritTopicRequired")
                }).ToList()
            };
            return;
        }
        if (!IsClear && draft.Topic is not null)
        {
            draft = new GerritTopicDraft { IsClear = false, Topic = draft.Topic };
        }
        // Reached when clearing, or when setting a topic that is non-blank after trimming.
        Preview = GerritBatchPlanner.PlanTopic(_snapshots, draft);
    }

    public bool CanConfirm
    {
        get
        {
            if (IsClear) return true;
            return !string.IsNullOrWhiteSpace(Topic?.Trim());
        }
    }

    partial void OnIsClearChanged(bool value)
    {
        OnPropertyChanged(nameof(IsSet));
        RebuildPreview();
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    partial void OnTopicChanged(string value)
    {
        RebuildPreview();
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        // The plan is built again here rather than reusing Preview, with the same trimming as
        // RebuildPreview; CanConfirm ensures a non-blank topic whenever the mode is set.
        var draft = new GerritTopicDraft
        {
            IsClear = IsClear,
            Topic = IsClear ? null : Topic.Trim()
        };
        var plan = GerritBatchPlanner.PlanTopic(_snapshots, draft);
        Close(plan);
    }

    [RelayCommand]
    private void CancelDialog() => Close(null);
}
