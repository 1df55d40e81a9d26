/*
 * Holds the observable state of the rebase workbench dialog: the current phase, the busy flags,
 * the error and status text, and the rebase options the user edits. The toolkit's source generator
 * supplies each partial property body. A change raises PropertyChanged for that property and for
 * each dependent property listed on it, and re-queries the listed commands' CanExecute so that
 * bound controls enable or disable.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Git;

namespace MultiGitGui.App.ViewModels;

public sealed partial class RebaseWorkbenchViewModel : ObservableObject, IDialogViewModel, IAsyncDialogLifecycle
{
    /// <summary>
    /// A Phase change re-raises every phase-derived flag and re-queries almost every command. Any
    /// new flag or command that depends on the phase must be added to these lists, or the view
    /// keeps showing stale state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(PrimaryActionLabel), nameof(CloseLabel), nameof(IsCompleted),
        nameof(CanEditPlan), nameof(IsPlanning), nameof(IsBusy), nameof(IsEmptyStop), nameof(IsConflictStop),
        nameof(IsForeign), nameof(IsEditLikeStop), nameof(CanContinue), nameof(CanSkip), nameof(CanKeepEmpty),
        nameof(CanOpenConflicts), nameof(CanOpenCommitPage), nameof(CanAbort), nameof(CanCancel),
        nameof(CanViewHistory), nameof(CanRestart), nameof(CanForcePush))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(ContinueCommand), nameof(SkipCommand),
        nameof(AbortCommand), nameof(CancelCommand), nameof(KeepEmptyCommand), nameof(OpenCommitPageCommand),
        nameof(SplitCommand), nameof(OpenConflictsCommand), nameof(OpenWorktreeDiffCommand),
        nameof(ViewHistoryCommand), nameof(RestartCommand), nameof(ForcePushCommand),
        nameof(KeepPausedAndCloseCommand), nameof(CloseCommand), nameof(RefreshPlanCommand))]
    public partial RebaseWorkbenchPhase Phase { get; set; }

    [ObservableProperty]
    public partial string StatusText { get; set; }

    /// <summary>
    /// Setting Error refreshes HasError and CopyErrorCommand, while ErrorDetail refreshes only the
    /// copy command.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    [NotifyCanExecuteChangedFor(nameof(CopyErrorCommand))]
    public partial string? Error { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopyErrorCommand))]
    public partial string? ErrorDetail { get; set; }

    [ObservableProperty]
    public partial string? Notice { get; set; }

    /// <summary>
    /// IsWorking re-queries only the action commands, so view-history, restart, force-push and
    /// close are not re-evaluated when work starts or stops.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy), nameof(CanEditPlan), nameof(CanContinue), nameof(CanSkip),
        nameof(CanKeepEmpty), nameof(CanOpenConflicts), nameof(CanOpenCommitPage), nameof(CanAbort),
        nameof(CanCancel))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(ContinueCommand), nameof(SkipCommand),
        nameof(AbortCommand), nameof(CancelCommand), nameof(KeepEmptyCommand), nameof(OpenCommitPageCommand),
        nameof(SplitCommand), nameof(OpenConflictsCommand), nameof(OpenWorktreeDiffCommand))]
    public partial bool IsWorking { get; set; }

    /// <summary>
    /// Unlike IsWorking, IsInitializing re-queries the plan-reordering commands, RefreshPlanCommand
    /// and CloseCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy), nameof(CanEditPlan))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(RefreshPlanCommand), nameof(MoveUpCommand),
        nameof(MoveDownCommand), nameof(MoveTopCommand), nameof(MoveBottomCommand), nameof(CloseCommand))]
    public partial bool IsInitializing { get; set; }

    /// <summary>
    /// Of the options, only TargetBranch, Upstream, Root and UpdateRefs re-query StartCommand.
    /// Changing Onto or the other flags leaves its enabled state unchanged.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    public partial string TargetBranch { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    public partial string Upstream { get; set; }

    [ObservableProperty]
    public partial string Onto { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    public partial bool Root { get; set; }

    [ObservableProperty]
    public partial bool Autostash { get; set; }

    [ObservableProperty]
    public partial bool Autosquash { get; set; }

    [ObservableProperty]
    public partial bool RebaseMerges { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    public partial bool UpdateRefs { get; set; }

    [ObservableProperty]
    public partial bool ReapplyCherryPicks { get; set; }

    [ObservableProperty]
    public partial bool ForceReplay { get; set; }

    [ObservableProperty]
    public partial bool KeepEmpty { get; set; }

    /// <summary>
    /// EmptyPolicy also raises a change for SelectedEmptyPolicy, so controls bound to either
    /// property stay in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedEmptyPolicy))]
    public partial RebaseEmptyPolicy EmptyPolicy { get; set; }
}
