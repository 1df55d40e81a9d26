using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Git;

namespace MultiGitGui.App.ViewModels;

public sealed partial class RebaseWorkbenchViewModel : ObservableObject, IDialogViewModel, IAsyncDialogLifecycle
{
    /// <summary>
    /// Commands are built lazily on first access. Their can-execute checks read current state when
    /// queried, so state changes must call NotifyCanExecuteChanged.
    /// </summary>
    private IAsyncRelayCommand? _compareInDiffToolCommand;
    private IAsyncRelayCommand? _closeCommand;
    private IAsyncRelayCommand? _copyErrorCommand;
    private IAsyncRelayCommand? _keepEmptyCommand;
    private IRelayCommand? _openCommitPageCommand;
    private IAsyncRelayCommand? _splitCommand;
    private IAsyncRelayCommand? _openConflictsCommand;
    private IRelayCommand? _openWorktreeDiffCommand;
    private IAsyncRelayCommand? _viewHistoryCommand;
    private IAsyncRelayCommand? _restartCommand;
    private IAsyncRelayCommand? _forcePushCommand;
    private IRelayCommand? _keepPausedAndCloseCommand;
    private IAsyncRelayCommand? _refreshPlanCommand;
    private IRelayCommand? _swapBranchUpstreamCommand;
    private IRelayCommand? _moveUpCommand;
    private IRelayCommand? _moveDownCommand;
    private IRelayCommand? _moveTopCommand;
    private IRelayCommand? _moveBottomCommand;
    private IRelayCommand? _applyPickCommand;
    private IRelayCommand? _applyRewordCommand;

    [ObservableProperty]
    public partial bool GpgSign { get; set; }

    /// <summary>
    /// Changing the policy changes the disabled reason and whether Start is allowed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SquashDateDisabledReason))]
    [NotifyPropertyChangedFor(nameof(SelectedSquashDate))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    public partial SquashDatePolicy SquashDate { get; set; } = SquashDatePolicy.Unchanged;

    /// <summary>
    /// This and the next two acknowledgements gate StartCommand, so each change re-queries it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    public partial bool AcceptPublishedRewrite { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    public partial bool AcknowledgeSignedRewrite { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    public partial bool AcceptPlanDelta { get; set; }

    /// <summary>
    /// The move commands and Pick depend on which row is selected.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MoveUpCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveDownCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveTopCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveBottomCommand))]
    [NotifyCanExecuteChangedFor(nameof(ApplyPickCommand))]
    public partial RebasePlanRowViewModel? SelectedRow { get; set; }

    [ObservableProperty]
    public partial RebasePlanRowViewModel? ReplayCurrentRow { get; set; }

    [ObservableProperty]
    public partial string AddCommitId { get; set; } = "";

    [ObservableProperty]
    public partial bool HasPublishedCommits { get; set; }

    [ObservableProperty]
    public partial int SignedCommitCount { get; set; }

    [ObservableProperty]
    public partial string CapabilityNotice { get; set; } = "";

    [ObservableProperty]
    public partial string ReconciliationSummary { get; set; } = "";

    [ObservableProperty]
    public partial double ProgressValue { get; set; }

    /// <summary>
    /// Progress starts indeterminate until a real value is known.
    /// </summary>
    [ObservableProperty]
    public partial bool ProgressIndeterminate { get; set; } = true;

    [ObservableProperty]
    public partial string Transcript { get; set; } = "";

    [ObservableProperty]
    public partial string? CompletedSummary { get; set; }

    [ObservableProperty]
    public partial RebaseCommitFileRow? SelectedDetailRow { get; set; }

    /// <summary>
    /// Clearing the error also clears its detail. A new error only fills the detail when it is
    /// blank, so a more specific detail set earlier is kept.
    /// </summary>
    partial void OnErrorChanged(string? value)
    {
        if (value is null)
        {
            ErrorDetail = null;
            return;
        }

        if (string.IsNullOrWhiteSpace(ErrorDetail))
            ErrorDetail = value;
    }

    /// <summary>
    /// Turning Root on is undone at once, so it always ends up false. Resetting it re-enters this
    /// handler with false, which notifies the plan commands, so the early return avoids doing that
    /// twice.
    /// </summary>
    partial void OnRootChanged(bool value)
    {
        if (value)
        {
            Root = false;
            return;
        }

        NotifyPlanCommands();
    }

    /// <summary>
    /// Same rule as Root: Autosquash is forced back to false, and the nested false change does the
    /// notifying.
    /// </summary>
    partial void OnAutosquashChanged(bool value)
    {
        if (value)
        {
            Autosquash = false;
            return;
        }

        NotifyPlanCommands();
    }

    /// <summary>
    /// Same rule as Root: RebaseMerges is forced back to false, and the nested false change does
    /// the notifying.
    /// </summary>
    partial void OnRebaseMergesChanged(bool value)
    {
        if (value)
        {
            RebaseMerges = false;
            return;
        }

        NotifyPlanCommands();
    }

    /// <summary>
    /// Only cleared when unsupported. Unlike the options above, nothing else reacts to this flag
    /// here.
    /// </summary>
    partial void OnReapplyCherryPicksChanged(bool value)
    {
        if (value && !SupportsReapplyCherryPicks)
            ReapplyCherryPicks = false;
    }

    /// <summary>
    /// When updating refs is unsupported, the flag is cleared. The nested false change reloads the
    /// affected refs, so returning here avoids a second load.
    /// </summary>
    partial void OnUpdateRefsChanged(bool value)
    {
        if (value && !SupportsUpdateRefs)
        {
            UpdateRefs = false;
            return;
        }

        // Reloads for both on and off, so the affected-refs list follows the current setting.
        LoadAffectedRefsAsync(CancellationToken.None);
    }

    /// <summary>
    /// A null selection leaves the previously loaded commit details in place.
    /// </summary>
    partial void OnSelectedRowChanged(RebasePlanRowViewModel? value)
    {
        if (value is null)
            return;

        CommitDetails.LoadAsync(RepositoryPath, value.CommitId);
    }

    /// <summary>
    /// SelectedDetailFile is raised by hand because it is not generated from this property. The
    /// diff-tool command's state depends on the selection.
    /// </summary>
    partial void OnSelectedDetailRowChanged(RebaseCommitFileRow? value)
    {
        CommitDetails.SelectedFile = value?.CommitFile;
        OnPropertyChanged(nameof(SelectedDetailFile));
        CompareInDiffToolCommand.NotifyCanExecuteChanged();
    }

    public IAsyncRelayCommand CompareInDiffToolCommand =>
        _compareInDiffToolCommand ??= new AsyncRelayCommand(CompareInDiffToolAsync, () => CanCompareInDiffTool);

    /// <summary>
    /// Close has no can-execute check, so it is always available.
    /// </summary>
    public IAsyncRelayCommand CloseCommand =>
        _closeCommand ??= new AsyncRelayCommand(Close);

    public IAsyncRelayCommand CopyErrorCommand =>
        _copyErrorCommand ??= new AsyncRelayCommand(CopyErrorAsync, () => CanCopyError);

    public IAsyncRelayCommand KeepEmptyCommand =>
        _keepEmptyCommand ??= new AsyncRelayCommand(KeepEmptyAsync, () => CanKeepEmpty);

    public IRelayCommand OpenCommitPageCommand =>
        _openCommitPageCommand ??= new RelayCommand(OpenCommitPage, () => CanOpenCommitPage);

    public IAsyncRelayCommand SplitCommand =>
        _splitCommand ??= new AsyncRelayCommand(SplitAsync, () => CanSplit);

    public IAsyncRelayCommand OpenConflictsCommand =>
        _openConflictsCommand ??= new AsyncRelayCommand(OpenConflictsAsync, () => CanOpenConflicts);

    public IRelayCommand OpenWorktreeDiffCommand =>
        _openWorktreeDiffCommand ??= new RelayCommand(OpenWorktreeDiff, () => CanOpenWorktreeDiff);

    public IAsyncRelayCommand ViewHistoryCommand =>
        _viewHistoryCommand ??= new AsyncRelayCommand(ViewHistoryAsync, () => CanViewHistory);

    public IAsyncRelayCommand RestartCommand =>
        _restartCommand ??= new AsyncRelayCommand(RestartAsync, () => CanRestart);

    public IAsyncRelayCommand ForcePushCommand =>
        _forcePushCommand ??= new AsyncRelayCommand(ForcePushAsync, () => CanForcePush);

    /// <summary>
    /// No can-execute check, so this is always available.
    /// </summary>
    public IRelayCommand KeepPausedAndCloseCommand =>
        _keepPausedAndCloseCommand ??= new RelayCommand(KeepPausedAndClose);

    public IAsyncRelayCommand RefreshPlanCommand =>
        _refreshPlanCommand ??= new AsyncRelayCommand(RefreshPlanAsync, () => CanEditPlan);

    public IRelayCommand SwapBranchUpstreamCommand =>
        _swapBranchUpstreamCommand ??= new RelayCommand(SwapBranchUpstream, () => CanEditPlan);

    public IRelayCommand MoveUpCommand =>
        _moveUpCommand ??= new RelayCommand(MoveUp, () => CanMoveSelected);

    public IRelayCommand MoveDownCommand =>
        _moveDownCommand ??= new RelayCommand(MoveDown, () => CanMoveSelected);

    public IRelayCommand MoveTopCommand =>
        _moveTopCommand ??= new RelayCommand(MoveTop, () => CanMoveSelected);

    public IRelayCommand MoveBottomCommand =>
        _moveBottomCommand ??= new RelayCommand(MoveBottom, () => CanMoveSelected);

    public IRelayCommand ApplyPickCommand =>
        _applyPickCommand ??= new RelayCommand(ApplyPick, () => CanEditPlan);

    public IRelayCommand ApplyRewordCommand =>
        _applyRewordCommand ??= new RelayCommand(ApplyReword, () => CanEditPlan);
}
