/*
 * Main window model: it holds the sidebar's scope, gives it to each screen and loads the selected
 * tab. The constructor wires the refresh coordinator, the operations controller, the rebase
 * workbench and the screens' request events together, and then builds the sidebar tree. A scope
 * change from the sidebar goes through OnScopeChanged to each screen and loads the current tab. A
 * refresh marks History, Refs and Files stale and reloads only the visible tab, so the others load
 * when next selected. Repository state changes are posted to the UI thread and applied to sidebar
 * rows, and start-up runs the first status read, then the timers, then the update check.
 */
using System.ComponentModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.App.Services.Gerrit;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.App.ViewModels.Gerrit;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels;

/// <summary>
/// The shell's model: owns the sidebar scope and hands it to every screen, picks the tab, wires the
/// refresh, operation and rebase services to the screens, and carries the window's commands,
/// layout, toasts and interrupted-repository banner.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// SelectedTabIndex is compared against these values; LoadSelectedPageAsync and
    /// RefreshVisiblePageAsync switch on them.
    /// </summary>
    public const int OverviewTab = 0;
    public const int ChangesTab = 1;
    public const int HistoryTab = 2;
    public const int RefsTab = 3;
    public const int FilesTab = 4;
    public const int BlameTab = 5;
    public const int SearchTab = 6;

    /// <summary>Layout members forwarded under the same name, so bindings and the window can use either.</summary>
    private static readonly HashSet<string> ForwardedLayoutProperties =
    [
        nameof(WindowLayoutState.ShowSidebar), nameof(WindowLayoutState.ShowOutputPanel),
        nameof(WindowLayoutState.IsContentMaximized), nameof(WindowLayoutState.CanResizeSidebar),
        nameof(WindowLayoutState.CanResizeOutputPanel),
    ];

    private readonly RefreshCoordinator _refresh;
    private readonly RebaseWorkbenchHost _rebaseWorkbench;
    private readonly ConflictWorkbenchHost _conflictWorkbench;
    private readonly GerritHelperFactory _gerritFactory;
    private readonly DialogViewModelFactory _dialogFactory;
    private readonly IDialogService _dialogs;
    private readonly ISettingsStore _settings;
    private readonly IRepositoryStateService _state;
    private readonly UpdateCoordinator _updates;
    private readonly IDiffToolLauncher _diffTool;
    private readonly IUiDispatcher _ui;

    /// <summary>
    /// Each change runs OnSelectedTabIndexChanged, which loads the newly selected page.
    /// </summary>
    [ObservableProperty]
    private int _selectedTabIndex;

    /// <summary>
    /// Set from the sidebar's ScopeChanged; assigning an unchanged value raises nothing, so
    /// OnScopeChanged runs only on a real change.
    /// </summary>
    [ObservableProperty]
    private RepositoryScope _scope = RepositoryScope.Empty;

    [ObservableProperty]
    private bool _isGerritWorkspaceActive;

    /// <summary>
    /// Null until the Gerrit workspace is first entered.
    /// </summary>
    [ObservableProperty]
    private GerritHelperViewModel? _gerritHelper;

    public MainWindowViewModel(
        WorkspaceSidebarViewModel sidebar,
        OverviewViewModel overview,
        ChangesViewModel changes,
        HistoryViewModel history,
        RefsViewModel refs,
        FilesViewModel files,
        BlameViewModel blame,
        SearchViewModel search,
        OutputPanelViewModel output,
        TerminalPanelViewModel terminal,
        RepositoryOperationsController operations,
        OperationCoordinator coordinator,
        ToastService toasts,
        WindowLayoutState layout,
        RefreshCoordinator refresh,
        RebaseWorkbenchHost rebaseWorkbench,
        ConflictWorkbenchHost conflictWorkbench,
        GerritHelperFactory gerritFactory,
        DialogViewModelFactory dialogFactory,
        IDialogService dialogs,
        ILocalizationService localization,
        ISettingsStore settings,
        IRepositoryStateService state,
        IBackgroundFetchService backgroundFetch,
        UpdateCoordinator updates,
        IDiffToolLauncher diffTool,
        IUiDispatcher ui)
    {
        Sidebar = sidebar;
        Overview = overview;
        Changes = changes;
        History = history;
        Refs = refs;
        Files = files;
        Blame = blame;
        // InitModeSelection hands back the search model, which becomes the Search property.
        Search = search.InitModeSelection();
        Output = output;
        Terminal = terminal;
        Operations = operations;
        Coordinator = coordinator;
        Toasts = toasts;
        Layout = layout;
        Localization = localization;
        _refresh = refresh;
        _rebaseWorkbench = rebaseWorkbench;
        _conflictWorkbench = conflictWorkbench;
        _gerritFactory = gerritFactory;
        _dialogFactory = dialogFactory;
        _dialogs = dialogs;
        _settings = settings;
        _state = state;
        _updates = updates;
        _diffTool = diffTool;
        _ui = ui;

        // The scope is passed as a lambda, so Operations always reads the current scope, not the
        // one at construction.
        Operations.Attach(() => Scope, Sidebar.FindDisplayName);
        // The coordinator gets delegates, so it reads the current rows, scope and tab each time it
        // calls back, and reaches the pages through these methods.
        _refresh.Attach(
            () => Sidebar.AllRows(),
            () => Scope,
            () => SelectedTabIndex,
            OnRowRefreshingChanged,
            Overview.MarkRefreshed,
            RefreshVisiblePageAsync,
            StartHistoryPreload,
            MarkPagesStale);
        _rebaseWorkbench.Attach(new RebaseWorkbenchCallbacks
        {
            SelectRepository = Sidebar.SelectRepository,
            ShowCommitPage = amend =>
            {
                // Amend is set before the tab switches, so the Changes page opens in the right
                // mode.
                Changes.Amend = amend;
                SelectedTabIndex = ChangesTab;
            },
            ShowHistoryTab = () => SelectedTabIndex = HistoryTab,
            OpenConflicts = _conflictWorkbench.ShowDialogAsync,
            OpenForceWithLeasePush = Operations.PushForceWithLeaseAsync,
            LaunchWorktreeDiff = path => _diffTool.LaunchRepoDiff(path)!,
        });
        Refs.AttachBackgroundFetch(backgroundFetch);
        // A single observer slot: operation progress updates the operation state of the sidebar
        // rows.
        Coordinator.ItemObserver = OnOperationItem;

        // Sidebar scope changes flow in here; batch inclusion changes the rows but not the scope,
        // so only the scope state is re-read.
        Sidebar.ScopeChanged += (_, _) => Scope = Sidebar.Scope;
        Sidebar.BatchInclusionChanged += (_, _) => NotifyScopeState();
        Sidebar.StatusMessageRequested += (_, message) => Toasts.Show(message);
        Overview.RepositoryActivated += (_, row) => SelectRepositoryTab(row, ChangesTab);
        // Handlers that start async work discard the task, so the event returns at once.
        Overview.UnpushedCommitActivated += (_, row) => _ = _dialogs.ShowAsync(_dialogFactory.CommitDetails(row.Owner, row.Commit));
        Overview.UnpushedCommitHistoryRequested += (_, row) => _ = ShowCommitAsync(row.Owner, row.Commit);
        Overview.UnpushedCommitResetRequested += (_, request) => _ = ResetToUnpushedCommitAsync(request);
        Changes.HistoryRequested += (_, path) => _ = ShowFileHistoryAsync(path);
        Blame.HistoryRequested += (_, path) => _ = ShowFileHistoryAsync(path);
        // Resolves the blame view's repository to its first sidebar row before showing the commit;
        // if no row is found, nothing happens.
        Blame.CommitRequested += (_, commit) => { if (Sidebar.TryGetRows(Blame.RepositoryPath!, out var rows) && rows.Count > 0) _ = ShowCommitAsync(rows[0], commit); };
        Files.HistoryRequested += (_, path) => _ = ShowFileHistoryAsync(path);
        // Uses the same primary-then-single choice as FilesViewModel.SetScope, so blame opens in
        // the repository the Files tab shows.
        Files.BlameRequested += (_, path) => _ = ShowBlameAsync(Scope.PrimaryRepository ?? Scope.SingleRepository, path, null);
        Refs.AddRepositoryPathRequested += (_, path) => Sidebar.AddRepositoryPath(path);
        Search.HitActivated += (_, hit) => _ = OpenSearchHitAsync(hit);
        Coordinator.PropertyChanged += OnCoordinatorPropertyChanged;
        Layout.PropertyChanged += OnLayoutPropertyChanged;
        Layout.OutputDockLayoutChanged += (_, _) => OutputDockLayoutChanged?.Invoke(this, EventArgs.Empty);
        Layout.SidebarLayoutChanged += (_, _) => SidebarLayoutChanged?.Invoke(this, EventArgs.Empty);
        // State changes are handled through Post on the UI thread, because the handler updates
        // rows, pages and bound properties.
        _state.StateChanged += (_, e) => _ui.Post(() => OnRepositoryStateChanged(e));
        // Any settings change re-applies the refresh timers on the UI thread.
        _settings.Changed += (_, _) => _ui.Post(_refresh.ApplyTimerSettings);

        // Built last, after every sidebar handler is subscribed, so scope events raised while
        // building reach this model.
        Sidebar.BuildTree();
    }

    public WorkspaceSidebarViewModel Sidebar { get; }
    public OverviewViewModel Overview { get; }
    public ChangesViewModel Changes { get; }
    public HistoryViewModel History { get; }
    public RefsViewModel Refs { get; }
    public FilesViewModel Files { get; }
    public BlameViewModel Blame { get; }
    public SearchViewModel Search { get; }
    public OutputPanelViewModel Output { get; }
    public TerminalPanelViewModel Terminal { get; }
    public RepositoryOperationsController Operations { get; }
    public OperationCoordinator Coordinator { get; }
    public ToastService Toasts { get; }
    public WindowLayoutState Layout { get; }
    public ILocalizationService Localization { get; }

    /// <summary>Raised when the window must close for real rather than hide to the tray.</summary>
    public event EventHandler? ExitRequested;

    /// <summary>Raised when the terminal's command box should take the keyboard focus.</summary>
    public event EventHandler? RequestFocusTerminal;

    public event EventHandler? OutputDockLayoutChanged;
    public event EventHandler? SidebarLayoutChanged;

    // ----- layout, forwarded to the shared layout state -----

    public bool ShowSidebar
    {
        get => Layout.ShowSidebar;
        set => Layout.ShowSidebar = value;
    }

    public bool ShowOutputPanel
    {
        get => Layout.ShowOutputPanel;
        set => Layout.ShowOutputPanel = value;
    }

    public bool IsContentMaximized
    {
        get => Layout.IsContentMaximized;
        set => Layout.IsContentMaximized = value;
    }

    public bool CanResizeSidebar => Layout.CanResizeSidebar;
    public bool CanResizeOutputPanel => Layout.CanResizeOutputPanel;
    public GridLength SidebarRailColumnWidth => Layout.SidebarRailColumnWidth;
    public GridLength SidebarPanelColumnWidth => Layout.SidebarPanelColumnWidth;
    public GridLength SidebarSplitterColumnWidth => Layout.SidebarSplitterColumnWidth;
    public GridLength MainContentColumnWidth => Layout.MainContentColumnWidth;
    public GridLength MainContentRowHeight => Layout.MainContentRowHeight;
    public GridLength OutputPanelRowHeight => Layout.OutputPanelRowHeight;

    public void PersistSidebarWidth(double width) => Layout.PersistSidebarWidth(width);
    public void UpdateSidebarAvailableWidth(double width) => Layout.UpdateSidebarAvailableWidth(width);
    public void SyncSidebarWidthFromActual(double width) => Layout.SyncSidebarWidthFromActual(width);
    public void PersistOutputPanelHeight(double height) => Layout.PersistOutputPanelHeight(height);
    public void UpdateOutputPanelAvailableHeight(double height) => Layout.UpdateOutputPanelAvailableHeight(height);
    public void SyncOutputPanelHeightFromActual(double height) => Layout.SyncOutputPanelHeightFromActual(height);
    public void PersistWindowPlacement(double width, double height, bool maximized) => Layout.PersistWindowPlacement(width, height, maximized);

    // ----- interrupted-repository banner -----

    public bool HasInterrupted => Operations.HasInterrupted;

    public string InterruptBanner => Operations.InterruptBanner;

    // ----- start-up -----

    /// <summary>
    /// The first status read of every repository, then the timers and a background update check.
    /// </summary>
    public async Task RefreshInitialStatusAsync()
    {
        // The timers start only after the first status read; the update check is not awaited.
        await _refresh.RefreshInitialStatusAsync();
        _refresh.ApplyTimerSettings();
        _ = CheckForUpdatesInBackgroundAsync();
    }

    /// <summary>Shows the setup wizard at <paramref name="step"/>.</summary>
    public async Task OfferSetupWizardAsync(SetupWizardStep step)
    {
        // The wizard's result is ignored.
        await _dialogs.ShowAsync<object>(_dialogFactory.SetupWizard(step));
    }

    // ----- rebase guard -----

    /// <summary>A running rebase must not be left behind by closing the program.</summary>
    public bool ShouldCancelAppCloseForRebase() => _rebaseWorkbench.HasRunningExecution;

    public void ActivateRunningRebase() => _rebaseWorkbench.ActivateRunning();

    /// <summary>Closes the rebase windows; a rebase paused on disk stays there.</summary>
    public void CloseRebaseWindowsLeavingSequencer() => _rebaseWorkbench.CloseAllLeavingSequencer();

    // ----- commands -----

    [RelayCommand]
    private Task RefreshAsync() => _refresh.RefreshAsync();

    /// <summary>
    /// Re-evaluated whenever the coordinator reports a CanCancel or IsRunning change.
    /// </summary>
    private bool CanCancelOperation => Coordinator.CanCancel;

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation() => Coordinator.Cancel();

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        await _dialogs.ShowAsync<bool>(_dialogFactory.Settings());
    }

    [RelayCommand]
    private Task ShowAboutAsync() =>
        _dialogs.ShowMessageAsync(Localization.Get("AboutTitle"), Localization.Format("AboutText", _updates.CurrentVersion));

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // The update dialog is disposed once it closes, even if showing it throws.
        var dialog = _dialogFactory.Update();
        try
        {
            await _dialogs.ShowAsync<bool>(dialog);
        }
        finally
        {
            dialog.Dispose();
        }
    }

    [RelayCommand]
    private async Task SendFeedbackAsync()
    {
        await _dialogs.ShowAsync<bool>(_dialogFactory.Feedback());
    }

    [RelayCommand]
    private void ToggleSidebar() => ShowSidebar = !ShowSidebar;

    [RelayCommand]
    private void ToggleOutputPanel() => ShowOutputPanel = !ShowOutputPanel;

    /// <summary>Shows the bottom panel on its output tab.</summary>
    [RelayCommand]
    private void ShowOutputPanelTab()
    {
        Layout.EnsureOutputPanelVisible();
        // The bottom panel holds output at tab 0 and the terminal at tab 1.
        Layout.BottomPanelTabIndex = 0;
    }

    /// <summary>Shows the bottom panel on its terminal tab and puts the cursor in the command box.</summary>
    [RelayCommand]
    private void ShowTerminal()
    {
        Layout.EnsureOutputPanelVisible();
        Layout.BottomPanelTabIndex = 1;
        // Focus is requested after the panel and tab are shown, so the command box exists to take
        // it.
        RequestFocusTerminal?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void SelectTab(int index) => SelectedTabIndex = index;

    [RelayCommand]
    private void Exit() => ExitRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Replaces the repository screens with the Gerrit helper; the helper is built on first use.
    /// </summary>
    [RelayCommand]
    private async Task EnterGerritWorkspaceAsync()
    {
        // The helper and its reveal callback are set up once and reused on later entries.
        if (GerritHelper is null)
        {
            GerritHelper = _gerritFactory.GetOrCreate();
            GerritHelper.RevealRepositoryRequested = RevealRepositoryFromGerrit;
        }

        // The workspace flag is raised before the refresh, so the helper shows while it loads.
        IsGerritWorkspaceActive = true;
        GerritHelper.SetWorkspaceActive(true);
        await GerritHelper.RefreshAsync();
    }

    [RelayCommand]
    private void ExitGerritWorkspace()
    {
        IsGerritWorkspaceActive = false;
        GerritHelper?.SetWorkspaceActive(false);
    }

    /// <summary>Lists the shell's and the workspace operations' commands and runs the one picked.</summary>
    [RelayCommand]
    private async Task OpenCommandPaletteAsync()
    {
        // Each entry's Id is what the palette returns, and the palette only lists them. The tab
        // entries share SelectTabCommand and receive their parameter below.
        var commands = new List<PaletteCommand>
        {
            new("refresh", "Refresh", "F5", RefreshCommand),
            new("fetch", "Fetch", null, Operations.FetchCommand),
            new("pull", "Pull", null, Operations.PullCommand),
            new("push", "Push", null, Operations.PushCommand),
            new("checkout", "Checkout", null, Operations.CheckoutCommand),
            new("merge", "Merge", null, Operations.MergeCommand),
            new("rebase", "Rebase", null, Operations.RebaseCommand),
            new("interactive-rebase", "InteractiveRebase", null, Operations.InteractiveRebaseCommand),
            new("reset", "Reset", null, Operations.ResetCommand),
            new("stash", "Stash", null, Operations.StashCommand),
            new("pop-stash", "PopStash", null, Operations.PopStashCommand),
            new("clean", "Clean", null, Operations.CleanCommand),
            new("one-click-clean", "OneClickClean", null, Operations.OneClickCleanCommand),
            new("new-project", "MenuNewProject", null, Sidebar.NewProjectCommand),
            new("cancel", "CancelOperation", "Esc", CancelOperationCommand),
            new("tab-history", "TabHistory", null, SelectTabCommand, () => true),
            new("tab-search", "TabSearch", null, SelectTabCommand, () => true),
            new("toggle-sidebar", "ShellShowSidebar", null, ToggleSidebarCommand),
            new("toggle-output", "ShellToggleBottomPanel", null, ToggleOutputPanelCommand),
            new("terminal", "ShellTerminal", null, ShowTerminalCommand),
            new("gerrit", "ShellGerrit", null, EnterGerritWorkspaceCommand),
            new("settings", "SettingsTitle", null, OpenSettingsCommand),
            new("update", "UpdateTitle", null, CheckForUpdatesCommand),
            new("feedback", "FeedbackTitle", null, SendFeedbackCommand),
            new("about", "AboutTitle", null, ShowAboutCommand),
        };
        // A dismissed palette gives no matching id, so nothing runs.
        var id = await _dialogs.ShowAsync<string>(new CommandPaletteDialogViewModel(commands, Localization));
        if (commands.FirstOrDefault(c => c.Id == id) is not { } picked)
        {
            return;
        }

        // The tab entries share one command; the id says which tab.
        var parameter = picked.Id switch
        {
            "tab-history" => (object)HistoryTab,
            "tab-search" => SearchTab,
            _ => null,
        };
        picked.Command.Execute(parameter);
    }

    // ----- scope and pages -----

    partial void OnScopeChanged(RepositoryScope value)
    {
        // Every screen except Blame gets the scope; Blame is loaded by repository path in
        // ShowBlameAsync.
        Overview.SetScope(value);
        Changes.SetScope(value);
        History.SetScope(value);
        Refs.SetScope(value);
        Files.SetScope(value);
        Search.SetScope(value);
        Terminal.SetRepositories(value.Repositories);
        // The scope commands and the banner are refreshed before the page loads.
        NotifyScopeState();
        // Not awaited, so switching scope stays responsive.
        _ = LoadSelectedPageAsync();
        if (value.SingleRepository is { } repository)
        {
            // A rebase restore is offered only when exactly one repository is in scope.
            _ = _rebaseWorkbench.OfferRestoreIfNeededAsync(repository, repository.IsInterrupted, _dialogs);
        }
    }

    partial void OnSelectedTabIndexChanged(int value) => _ = LoadSelectedPageAsync();

    /// <summary>Loads the selected tab's screen unless it already shows the current scope.</summary>
    private Task LoadSelectedPageAsync() => SelectedTabIndex switch
    {
        OverviewTab => Overview.RefreshUnpushedAsync(),
        HistoryTab => History.EnsureLoadedAsync(),
        RefsTab => Refs.EnsureLoadedAsync(),
        FilesTab => Files.EnsureLoadedAsync(),
        _ => Task.CompletedTask,
    };

    /// <summary>Reloads the page the refresh started on; the other pages reload when shown.</summary>
    private Task RefreshVisiblePageAsync(int tabIndex, CancellationToken cancellationToken, bool holdDetails)
    {
        // Every lazy page is marked stale first, and only the refreshed tab reloads now. For
        // example, a refresh on Files reloads Files, while History and Refs read again when next
        // shown.
        MarkPagesStale();
        switch (tabIndex)
        {
            case OverviewTab:
                return Overview.RefreshUnpushedAsync();
            case ChangesTab:
                // Changes is rebuilt synchronously, so there is no task to return.
                Changes.Rebuild();
                return Task.CompletedTask;
            case HistoryTab:
                // holdDetails is passed only to the history reload.
                return History.ReloadAsync(cancellationToken, holdDetails);
            case RefsTab:
                return Refs.ReloadLocalAsync(cancellationToken);
            case FilesTab:
                return Files.ReloadAsync(cancellationToken);
            default:
                return Task.CompletedTask;
        }
    }

    private void MarkPagesStale()
    {
        History.MarkStale();
        Refs.MarkStale();
        Files.MarkStale();
    }

    /// <summary>A history spanning several repositories is slow to read, so it is read ahead.</summary>
    private void StartHistoryPreload()
    {
        // Preloading runs only for merged multi-repository history.
        if (Scope.UsesMergedHistory)
        {
            _ = History.PreloadAsync();
        }
    }

    private void OnRowRefreshingChanged(string repositoryPath)
    {
        // A repository can appear in several sidebar rows; all of them take the same refreshing
        // flag.
        if (!Sidebar.TryGetRows(repositoryPath, out var rows))
        {
            return;
        }

        var refreshing = _refresh.IsRepositoryRefreshing(repositoryPath);
        foreach (var row in rows)
        {
            row.IsRefreshing = refreshing;
        }
    }

    private void OnOperationItem(BatchItemUpdate update)
    {
        // Operation state is copied onto every row for the target repository; unknown paths are
        // ignored.
        if (Sidebar.TryGetRows(update.Target.RepositoryPath, out var rows))
        {
            foreach (var row in rows)
            {
                row.OperationState = update.State;
            }
        }
    }

    private void OnRepositoryStateChanged(RepositoryStateChanged change)
    {
        if (Sidebar.TryGetRows(change.RepositoryPath, out var rows))
        {
            foreach (var row in rows)
            {
                // Every row of the repository takes the new snapshot before the pages react.
                row.Apply(change.Snapshot);
            }

            // A row that is now ahead reads its unpushed commits (the overview's expander).
            _ = Overview.RefreshUnpushedAsync(rows);
        }

        // Changes, the overview warnings and the scope state are updated even when the sidebar
        // holds no row for the path.
        Changes.OnStateChangedBatch([change.RepositoryPath]);
        Overview.RefreshWarnings();
        NotifyScopeState();
    }

    /// <summary>
    /// The scope commands and the banner read the scope's rows, which change without the scope
    /// changing, so they are re-read here.
    /// </summary>
    private void NotifyScopeState()
    {
        // Rows can change while the scope object stays the same, so the command states and banner
        // are refreshed here.
        Operations.NotifyScopeCommands();
        OnPropertyChanged(nameof(HasInterrupted));
        OnPropertyChanged(nameof(InterruptBanner));
    }

    private void OnCoordinatorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two properties affect whether cancelling is possible.
        if (e.PropertyName is nameof(OperationCoordinator.CanCancel) or nameof(OperationCoordinator.IsRunning))
        {
            CancelOperationCommand.NotifyCanExecuteChanged();
        }
    }

    private void OnLayoutPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only names in ForwardedLayoutProperties are re-raised; other layout changes, such as the
        // column widths, are not forwarded here.
        if (e.PropertyName is { } name && ForwardedLayoutProperties.Contains(name))
        {
            OnPropertyChanged(name);
        }
    }

    // ----- cross-screen requests -----

    private void SelectRepositoryTab(RepositoryStatusViewModel repository, int tab)
    {
        // The repository is selected before the tab changes.
        Sidebar.SelectRepository(repository);
        SelectedTabIndex = tab;
    }

    private async Task ShowCommitAsync(RepositoryStatusViewModel repository, CommitInfo commit)
    {
        // The History tab is selected before the commit is focused in it.
        SelectRepositoryTab(repository, HistoryTab);
        await History.FocusCommitAsync(commit);
    }

    private async Task ShowFileHistoryAsync(string relativePath)
    {
        // The path's history is shown in whatever scope the History page currently holds.
        SelectedTabIndex = HistoryTab;
        await History.ShowPathHistoryAsync(relativePath);
    }

    private async Task ShowBlameAsync(RepositoryStatusViewModel? repository, string relativePath, int? line)
    {
        // A null repository, as from a Files request with no repository in scope, does nothing.
        if (repository is null)
        {
            return;
        }

        SelectedTabIndex = BlameTab;
        await Blame.LoadAsync(repository.RepositoryPath, relativePath, null, line);
    }

    private Task ResetToUnpushedCommitAsync(OverviewCommitResetRequest request)
    {
        var commit = request.Row.Commit;
        // With UseParent, "^" is appended so the reset targets the commit's parent. For example,
        // short id 1a2b3c gives the label "Repo → 1a2b3c^".
        var revision = request.UseParent ? commit.Id + "^" : commit.Id;
        return Operations.ResetRepositoryToRevisionAsync(
            request.Row.Owner,
            revision,
            Localization.Get("Reset"),
            $"{request.Row.Owner.DisplayName} → {(request.UseParent ? commit.ShortId + "^" : commit.ShortId)}");
    }

    /// <summary>A commit hit opens in the history, a file hit in the blame view.</summary>
    private async Task OpenSearchHitAsync(SearchHitViewModel hit)
    {
        // A hit maps to the first sidebar row for its repository; a hit with no row is ignored.
        var repository = Sidebar.TryGetRows(hit.RepositoryPath, out var rows) && rows.Count > 0 ? rows[0] : null;
        if (repository is null)
        {
            return;
        }

        // A commit hit wins over its path; a hit with neither does nothing.
        if (hit.Commit is { } commit)
        {
            await ShowCommitAsync(repository, commit);
        }
        else if (hit.Path is { Length: > 0 } path)
        {
            Sidebar.SelectRepository(repository);
            await ShowBlameAsync(repository, path, hit.LineNumber);
        }
    }

    /// <summary>The Gerrit helper asks to show a local repository: back to the repository screens.</summary>
    private void RevealRepositoryFromGerrit(string repositoryPath)
    {
        // The Gerrit workspace is left first, so the Overview tab is what becomes visible.
        ExitGerritWorkspace();
        if (Sidebar.TryGetRows(repositoryPath, out var rows) && rows.Count > 0)
        {
            SelectRepositoryTab(rows[0], OverviewTab);
        }
    }

    /// <summary>
    /// Offers the update dialog once per new version, unless the user turned reminders off.
    /// Failures only reach the log.
    /// </summary>
    private async Task CheckForUpdatesInBackgroundAsync()
    {
        try
        {
            // Nothing is shown if the check reports false or finds no update.
            if (!await _updates.CheckNowAsync(false, CancellationToken.None) || !_updates.HasUpdate)
            {
                return;
            }

            var update = _settings.Current.Update;
            // Reminders stop if they were turned off, or if the latest version equals the last one
            // prompted, compared ordinally.
            if (update.NeverRemind || string.Equals(update.LastPromptedVersion, _updates.Latest?.Version, StringComparison.Ordinal))
            {
                return;
            }

            // Opens the same update dialog as the menu command.
            await CheckForUpdatesAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }
}
