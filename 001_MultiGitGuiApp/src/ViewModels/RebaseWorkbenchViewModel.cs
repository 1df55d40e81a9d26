using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.Collections;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MultiGitGui.App.ViewModels;

public sealed partial class RebaseWorkbenchViewModel : ObservableObject, IDialogViewModel, IAsyncDialogLifecycle
{
    /// <summary>
    /// Services captured from the constructor and shared by the rest of the class.
    /// </summary>
    private readonly IRebaseSessionService _sessions;
    private readonly IGitQueryService _queries;
    private readonly IRepositoryOperationScheduler _scheduler;
    private readonly IGitEnvironment _git;
    private readonly IGitProcessRunner _runner;
    private readonly ILocalizationService _localization;
    private readonly RebaseWorkbenchDependencies _dependencies;
    /// <summary>
    /// Starts as `RebaseSessionSnapshot.None` rather than null, so code reading the snapshot before
    /// any session is loaded does not need a null check.
    /// </summary>
    private RebaseSessionSnapshot _snapshot = RebaseSessionSnapshot.None;
    private RebaseFrozenPlan? _frozen;
    /// <summary>
    /// Two separate token sources, one for a run and one for initialization. Either may be null
    /// when nothing of that kind has been started.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private CancellationTokenSource? _initCts;
    private Task? _initTask;
    /// <summary>
    /// A private lock object; because no outside code can reach it, no outside code can take the
    /// same lock.
    /// </summary>
    private readonly object _initGate = new();
    private bool _splitArmed;
    private bool _splitIsRoot;
    /// <summary>
    /// Null until a start time is recorded.
    /// </summary>
    private DateTimeOffset? _startedUtc;

    /// <summary>
    /// The order matters. Services and choice lists are set before `ApplyRequest` runs, and the
    /// event hooks come after it. `RebuildDetailFiles` runs last, once `CommitDetails` and its
    /// subscriptions exist.
    /// </summary>
    public RebaseWorkbenchViewModel(RepositoryStatusViewModel repository, RebaseWorkbenchOpenRequest request, IRebaseSessionService sessions, IGitHistoryService history, IGitQueryService queries, IRepositoryOperationScheduler scheduler, IGitEnvironment git, IGitProcessRunner runner, ILocalizationService localization, RebaseWorkbenchDependencies? dependencies = null)
    {
        Repository = repository;
        Request = request;
        _sessions = sessions;
        _queries = queries;
        _scheduler = scheduler;
        _git = git;
        _runner = runner;
        _localization = localization;
        // When no dependencies are passed, a record with all six members null is used instead, so
        // `_dependencies` itself is never null.
        _dependencies = dependencies ?? new RebaseWorkbenchDependencies(null, null, null, null, null, null);
        // The details pane uses the same query service and scheduler as this view model.
        CommitDetails = new CommitDetailsViewModel(queries, scheduler, null);
        ActionChoices =
        [
            new RebaseActionChoice(RebaseTodoAction.Pick, localization.Get("RebaseActionPick")),
            new RebaseActionChoice(RebaseTodoAction.Reword, localization.Get("RebaseActionReword")),
            new RebaseActionChoice(RebaseTodoAction.Edit, localization.Get("RebaseActionEdit")),
            new RebaseActionChoice(RebaseTodoAction.Squash, localization.Get("RebaseActionSquash")),
            new RebaseActionChoice(RebaseTodoAction.Fixup, localization.Get("RebaseActionFixup")),
            new RebaseActionChoice(RebaseTodoAction.Drop, localization.Get("RebaseActionDrop"))
        ];
        // Only Pick, Reword and Drop are offered for merge rows; Edit, Squash and Fixup are left
        // out of this list.
        MergeActionChoices =
        [
            new RebaseActionChoice(RebaseTodoAction.Pick, localization.Get("RebaseActionPick")),
            new RebaseActionChoice(RebaseTodoAction.Reword, localization.Get("RebaseActionReword")),
            new RebaseActionChoice(RebaseTodoAction.Drop, localization.Get("RebaseActionDrop"))
        ];
        // The three ways to treat empty commits, paired with their localized labels.
        EmptyPolicyChoices =
        [
            new RebaseLabeledValue<RebaseEmptyPolicy>(RebaseEmptyPolicy.ImpliedStop, localization.Get("RebaseWorkbenchEmptyImplied")),
            new RebaseLabeledValue<RebaseEmptyPolicy>(RebaseEmptyPolicy.Keep, localization.Get("RebaseWorkbenchEmptyKeep")),
            new RebaseLabeledValue<RebaseEmptyPolicy>(RebaseEmptyPolicy.Drop, localization.Get("RebaseWorkbenchEmptyDrop"))
        ];
        // `SquashDatePolicy.Keep` is labelled with the "First" text and `Refresh` with the "Now"
        // text, so the enum names and the visible wording differ.
        SquashDateChoices =
        [
            new RebaseLabeledValue<SquashDatePolicy>(SquashDatePolicy.Keep, localization.Get("RebaseWorkbenchSquashDateFirst")),
            new RebaseLabeledValue<SquashDatePolicy>(SquashDatePolicy.Latest, localization.Get("RebaseWorkbenchSquashDateLatest")),
            new RebaseLabeledValue<SquashDatePolicy>(SquashDatePolicy.Refresh, localization.Get("RebaseWorkbenchSquashDateNow"))
        ];
        ApplyRequest(request);
        // Lambda handler, so it cannot be unsubscribed by reference later.
        CommitDetails.PropertyChanged += (_, e) =>
        {
            // Only a `SelectedFile` change matters here. It is re-raised as `SelectedDetailFile`,
            // and the diff-tool command is re-queried because its availability depends on the
            // selected file.
            if (e.PropertyName == nameof(CommitDetailsViewModel.SelectedFile))
            {
                OnPropertyChanged(nameof(SelectedDetailFile));
                CompareInDiffToolCommand.NotifyCanExecuteChanged();
            }
        };
        CommitDetails.Files.CollectionChanged += OnCommitDetailFilesChanged;
        // Subscribing makes `Repository` hold a reference to this view model until the handler is
        // removed.
        Repository.PropertyChanged += OnRepositoryStatusChanged;
        RebuildDetailFiles();
    }

    public RepositoryStatusViewModel Repository { get; }
    /// <summary>
    /// The setter is private, so the request can only be replaced from inside this class.
    /// </summary>
    public RebaseWorkbenchOpenRequest Request { get; private set; }
    public string RepositoryPath => Repository.RepositoryPath;
    public RangeObservableCollection<RebasePlanRowViewModel> Rows { get; } = new();
    public CommitDetailsViewModel CommitDetails { get; }
    public RangeObservableCollection<RebaseCommitFileRow> DetailFiles { get; } = new();
    public IReadOnlyList<RebaseActionChoice> ActionChoices { get; }
    public IReadOnlyList<RebaseActionChoice> MergeActionChoices { get; }
    public RangeObservableCollection<string> AffectedRefSummaries { get; } = new();
    public RangeObservableCollection<string> LocalBranches { get; } = new();
    public RangeObservableCollection<string> UpstreamCandidates { get; } = new();

    /// <summary>
    /// `Phase` is the main state switch. A change raises notifications for 21 derived properties
    /// and re-queries 16 commands. The generated setter only raises them when the value actually
    /// differs. Any new property or command that depends on `Phase` must be added to these
    /// attributes, or the UI will not update when the phase changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title)), NotifyPropertyChangedFor(nameof(PrimaryActionLabel)), NotifyPropertyChangedFor(nameof(CloseLabel)), NotifyPropertyChangedFor(nameof(IsCompleted)), NotifyPropertyChangedFor(nameof(CanEditPlan)), NotifyPropertyChangedFor(nameof(IsPlanning)), NotifyPropertyChangedFor(nameof(IsBusy)), NotifyPropertyChangedFor(nameof(IsEmptyStop)), NotifyPropertyChangedFor(nameof(IsConflictStop)), NotifyPropertyChangedFor(nameof(IsForeign)), NotifyPropertyChangedFor(nameof(IsEditLikeStop)), NotifyPropertyChangedFor(nameof(CanContinue)), NotifyPropertyChangedFor(nameof(CanSkip)), NotifyPropertyChangedFor(nameof(CanKeepEmpty)), NotifyPropertyChangedFor(nameof(CanOpenConflicts)), NotifyPropertyChangedFor(nameof(CanOpenCommitPage)), NotifyPropertyChangedFor(nameof(CanAbort)), NotifyPropertyChangedFor(nameof(CanCancel)), NotifyPropertyChangedFor(nameof(CanViewHistory)), NotifyPropertyChangedFor(nameof(CanRestart)), NotifyPropertyChangedFor(nameof(CanForcePush)),
        NotifyCanExecuteChangedFor(nameof(StartCommand)), NotifyCanExecuteChangedFor(nameof(ContinueCommand)), NotifyCanExecuteChangedFor(nameof(SkipCommand)), NotifyCanExecuteChangedFor(nameof(AbortCommand)), NotifyCanExecuteChangedFor(nameof(CancelCommand)), NotifyCanExecuteChangedFor(nameof(KeepEmptyCommand)), NotifyCanExecuteChangedFor(nameof(OpenCommitPageCommand)), NotifyCanExecuteChangedFor(nameof(SplitCommand)), NotifyCanExecuteChangedFor(nameof(OpenConflictsCommand)), NotifyCanExecuteChangedFor(nameof(OpenWorktreeDiffCommand)), NotifyCanExecuteChangedFor(nameof(ViewHistoryCommand)), NotifyCanExecuteChangedFor(nameof(RestartCommand)), NotifyCanExecuteChangedFor(nameof(ForcePushCommand)), NotifyCanExecuteChangedFor(nameof(KeepPausedAndCloseCommand)), NotifyCanExecuteChangedFor(nameof(CloseCommand)), NotifyCanExecuteChangedFor(nameof(RefreshPlanCommand))]
    private RebaseWorkbenchPhase phase;
    [ObservableProperty] private string statusText;
    /// <summary>
    /// Setting `Error` also updates `HasError` and whether the error can be copied.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError)), NotifyCanExecuteChangedFor(nameof(CopyErrorCommand))] private string error;
    /// <summary>
    /// The detail text alone does not affect `HasError`; it only re-queries the copy command.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CopyErrorCommand))] private string errorDetail;
    [ObservableProperty] private string notice;
    /// <summary>
    /// `IsWorking` covers a subset of the targets that `Phase` refreshes. These are the continue,
    /// skip, abort and similar stop commands, which must be greyed out while an operation runs. It
    /// does not refresh `Title` or the history and push commands.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy)), NotifyPropertyChangedFor(nameof(CanEditPlan)), NotifyPropertyChangedFor(nameof(CanContinue)), NotifyPropertyChangedFor(nameof(CanSkip)), NotifyPropertyChangedFor(nameof(CanKeepEmpty)), NotifyPropertyChangedFor(nameof(CanOpenConflicts)), NotifyPropertyChangedFor(nameof(CanOpenCommitPage)), NotifyPropertyChangedFor(nameof(CanAbort)), NotifyPropertyChangedFor(nameof(CanCancel)), NotifyCanExecuteChangedFor(nameof(StartCommand)), NotifyCanExecuteChangedFor(nameof(ContinueCommand)), NotifyCanExecuteChangedFor(nameof(SkipCommand)), NotifyCanExecuteChangedFor(nameof(AbortCommand)), NotifyCanExecuteChangedFor(nameof(CancelCommand)), NotifyCanExecuteChangedFor(nameof(KeepEmptyCommand)), NotifyCanExecuteChangedFor(nameof(OpenCommitPageCommand)), NotifyCanExecuteChangedFor(nameof(SplitCommand)), NotifyCanExecuteChangedFor(nameof(OpenConflictsCommand)), NotifyCanExecuteChangedFor(nameof(OpenWorktreeDiffCommand))] private bool isWorking;
    /// <summary>
    /// While initializing, start, refresh, the four move commands and Close are re-queried, so row
    /// reordering and closing can be blocked until loading ends.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy)), NotifyPropertyChangedFor(nameof(CanEditPlan)), NotifyCanExecuteChangedFor(nameof(StartCommand)), NotifyCanExecuteChangedFor(nameof(RefreshPlanCommand)), NotifyCanExecuteChangedFor(nameof(MoveUpCommand)), NotifyCanExecuteChangedFor(nameof(MoveDownCommand)), NotifyCanExecuteChangedFor(nameof(MoveTopCommand)), NotifyCanExecuteChangedFor(nameof(MoveBottomCommand)), NotifyCanExecuteChangedFor(nameof(CloseCommand))] private bool isInitializing;
    /// <summary>
    /// Changing `Root` re-queries `StartCommand`.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand))] private bool root;
    [ObservableProperty] private bool autosquash;
    [ObservableProperty] private bool rebaseMerges;
    /// <summary>
    /// `SelectedEmptyPolicy` is raised alongside, so a bound selector stays in step with the enum
    /// value.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedEmptyPolicy))] private RebaseEmptyPolicy emptyPolicy;
    [ObservableProperty] private bool reapplyCherryPicks;
    /// <summary>
    /// `UpdateRefs` re-queries `StartCommand`.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand))] private bool updateRefs;
    [ObservableProperty] private bool gpgSign;
    /// <summary>
    /// Changing the squash date also refreshes the text explaining why the choice may be disabled.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand)), NotifyPropertyChangedFor(nameof(SquashDateDisabledReason)), NotifyPropertyChangedFor(nameof(SelectedSquashDate))] private SquashDatePolicy squashDate;
    /// <summary>
    /// These three acknowledgement flags each re-query `StartCommand` when toggled.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand))] private bool acceptPublishedRewrite;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand))] private bool acknowledgeSignedRewrite;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand))] private bool acceptPlanDelta;
    /// <summary>
    /// The selected row drives the four move commands and the pick command, so changing the
    /// selection re-evaluates all five.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(MoveUpCommand)), NotifyCanExecuteChangedFor(nameof(MoveDownCommand)), NotifyCanExecuteChangedFor(nameof(MoveTopCommand)), NotifyCanExecuteChangedFor(nameof(MoveBottomCommand)), NotifyCanExecuteChangedFor(nameof(ApplyPickCommand))] private RebasePlanRowViewModel? selectedRow;
    /// <summary>
    /// Changing this property refreshes no command.
    /// </summary>
    [ObservableProperty] private RebasePlanRowViewModel? replayCurrentRow;
    [ObservableProperty] private bool hasPublishedCommits;
    [ObservableProperty] private int signedCommitCount;
    [ObservableProperty] private string capabilityNotice;
    [ObservableProperty] private string reconciliationSummary;
    [ObservableProperty] private double progressValue;
    [ObservableProperty] private bool progressIndeterminate;
    [ObservableProperty] private string transcript;
    [ObservableProperty] private string completedSummary;
    [ObservableProperty] private RebaseCommitFileRow? selectedDetailRow;

    /// <summary>
    /// The branch and upstream start as empty strings rather than null, and editing either
    /// re-queries `StartCommand`.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand))] private string targetBranch = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand))] private string upstream = string.Empty;
    [ObservableProperty] private string onto = string.Empty;
    /// <summary>
    /// Autostash, force replay and keep-empty all start enabled.
    /// </summary>
    [ObservableProperty] private bool autostash = true;
    [ObservableProperty] private bool forceReplay = true;
    [ObservableProperty] private bool keepEmpty = true;
    /// <summary>
    /// Text entered for a commit to add; starts empty.
    /// </summary>
    [ObservableProperty] private string addCommitId = string.Empty;
}
