/*
 * Loads and shows commit history for the current repository scope, and runs commit-level git
 * actions from the selected row. A single-repository scope reads pages through the scheduler and
 * history service and draws a commit graph. A multi-repository scope reads a merged timeline with
 * per-repository progress and no graph. Every load goes through StartLoad. A generation counter, a
 * request key and a cancellation source together make sure only the newest load writes rows,
 * selection, notices and the loading flag. Selection changes forward to CommitDetailsViewModel.
 * Detail-panel sizes are clamped against the space the view reports and written to settings.
 * Callers must call SetScope before EnsureLoadedAsync.
 */
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using static MultiGitGui.Core.PathUtilities;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;
using Avalonia.Controls;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Ui.ViewModels;

namespace MultiGitGui.App.ViewModels;

public sealed partial class HistoryViewModel : ObservableObject
{
    /// <summary>
    /// Splitter thicknesses and minimum sizes feed the Max* size properties, so that the commit
    /// list, the meta row, the file list and the diff always keep at least their minimum.
    /// </summary>
    public const double DetailSplitterWidth = 4;
    public const double DetailRowSplitterHeight = 4;
    public const double DetailMetaMinHeight = 22;
    public const double DetailFileListMinHeight = 36;
    public const double DetailDiffMinHeight = 24;
    public const double DetailMinWidth = 200;
    public const double CommitListMinWidth = 220;
    /// <summary>
    /// These fallback maxima apply while the view has not yet reported any available width or body
    /// height, which is while the matching field is still 0.
    /// </summary>
    public const double DetailMaxFallbackWidth = 480;
    public const double DetailMetaMaxFallbackHeight = 320;
    public const double DetailFileListMaxFallbackHeight = 240;

    private readonly IGitHistoryService _history;
    private readonly MergedHistoryService _merged;
    private readonly IGitQueryService _queries;
    private readonly IRepositoryOperationScheduler _scheduler;
    private readonly RepositoryOperationsService _operations;
    private readonly IGitCommandService _commands;
    private readonly OperationCoordinator _coordinator;
    private readonly RebaseFlowService _rebaseFlow;
    private readonly IRepositoryStateService _state;
    private readonly IDialogService _dialogs;
    private readonly IShellService _shell;
    private readonly ISettingsStore _settings;
    private readonly WindowLayoutState _layout;
    private readonly IDiffToolLauncher _diffToolLauncher;
    private readonly RebaseWorkbenchHost? _rebaseWorkbench;
    /// <summary>
    /// Graph state for single-repository pages. An appended page continues drawing lanes from this
    /// builder. A full reload builds into a fresh builder and swaps it in only when its rows are
    /// applied.
    /// </summary>
    private CommitGraphBuilder _graphBuilder = new();
    private RepositoryScope _scope = RepositoryScope.Empty;
    /// <summary>
    /// Cancellation source of the running load. SetScope and StartLoad cancel it. LoadAsync clears
    /// it when finished, but only if it still refers to that load's source.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Task of the most recent load. StartLoad hands it back to a duplicate request instead of
    /// starting another load.
    /// </summary>
    private Task? _loadTask;
    /// <summary>
    /// These three describe the running load. StartLoad uses them to decide whether a new request
    /// can join it. SetScope clears them so nothing joins a load from an old scope.
    /// </summary>
    private string? _loadRequestKey;
    private bool _loadIsAppend;
    private bool _loadHoldDetails;
    /// <summary>
    /// Incremented by SetScope and by each StartLoad. Each load captures its value and drops its
    /// results, progress and loading-flag changes once the counter has moved on.
    /// </summary>
    private long _loadGeneration;
    /// <summary>
    /// True only while a held-details reload swaps the rows. It keeps OnSelectedCommitChanged from
    /// reloading the detail pane.
    /// </summary>
    private bool _suppressDetailsLoad;

    public RangeObservableCollection<CommitRowViewModel> Commits { get; } = new();
    [ObservableProperty] private CommitRowViewModel? _selectedCommit;
    [ObservableProperty] private bool _allRefs;
    [ObservableProperty] private bool _firstParentOnly;
    [ObservableProperty] private string _textFilter = string.Empty;
    [ObservableProperty] private string _pathFilter = string.Empty;
    /// <summary>
    /// Used both as the page Take and, for a single repository, as the threshold that decides
    /// HasMore.
    /// </summary>
    [ObservableProperty] private int _pageSize = 200;
    [ObservableProperty] private bool _followRenames = true;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowLoadingPlaceholder))] private bool _isLoading;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(LoadingProgressText))][NotifyPropertyChangedFor(nameof(LoadingProgressValue))] private int _completedRepositories;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(LoadingProgressText))][NotifyPropertyChangedFor(nameof(LoadingProgressValue))] private int _totalRepositories;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private string? _notice;
    /// <summary>
    /// Starts true. SetScope and MarkStale set it again, and only a successful load clears it.
    /// Together with _loadedScopeKey it decides whether EnsureLoadedAsync has to load.
    /// </summary>
    private bool _isStale = true;
    [ObservableProperty] private bool _showDetailPanel;
    [ObservableProperty] private double _detailWidth;
    [ObservableProperty] private double _detailMetaHeight;
    [ObservableProperty] private double _detailFileListHeight;
    /// <summary>
    /// Zero until the view reports a size. Zero or negative reports are ignored, so zero here
    /// always means unknown.
    /// </summary>
    private double _detailAvailableWidth;
    private double _detailBodyAvailableHeight;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsFileHistory))] private string? _fileHistoryPath;
    /// <summary>
    /// ScopeKey value of the last successful load, or null after a scope change.
    /// </summary>
    private string? _loadedScopeKey;

    public HistoryViewModel(
        IGitHistoryService history,
        MergedHistoryService merged,
        IGitQueryService queries,
        IRepositoryOperationScheduler scheduler,
        RepositoryOperationsService operations,
        IGitCommandService commands,
        OperationCoordinator coordinator,
        RebaseFlowService rebaseFlow,
        IRepositoryStateService state,
        IDialogService dialogs,
        IShellService shell,
        ILocalizationService localization,
        ISettingsStore settings,
        DiffViewModel diff,
        WindowLayoutState layout,
        IDiffToolLauncher diffToolLauncher,
        RebaseWorkbenchHost? rebaseWorkbench = null)
    {
        _history = history;
        _merged = merged;
        _queries = queries;
        _scheduler = scheduler;
        _operations = operations;
        _commands = commands;
        _coordinator = coordinator;
        _rebaseFlow = rebaseFlow;
        _state = state;
        _dialogs = dialogs;
        _shell = shell;
        _settings = settings;
        _layout = layout;
        _diffToolLauncher = diffToolLauncher;
        _rebaseWorkbench = rebaseWorkbench;
        Localization = localization;
        Diff = diff;
        // The details view model owns the file list, selection and loading state of the detail
        // pane. Its change events are re-raised under this view model's property names so that
        // bindings and command states follow.
        CommitDetails = new CommitDetailsViewModel(queries, scheduler, diff);
        CommitDetails.PropertyChanged += OnCommitDetailsPropertyChanged;
        // The backing fields are assigned directly so the generated change handlers do not run
        // during construction, and the settings are not written back while they are being read.
        _showDetailPanel = settings.Current.Ui.ShowHistoryDetail;
        _detailWidth = settings.Current.Ui.HistoryDetailWidth;
        _detailMetaHeight = settings.Current.Ui.HistoryDetailMetaHeight;
        _detailFileListHeight = settings.Current.Ui.HistoryDetailFileListHeight;
        _layout.PropertyChanged += (_, e) =>
        {
            // A null property name means every property changed, so it is handled the same as a
            // change to IsContentMaximized.
            if (e.PropertyName is nameof(WindowLayoutState.IsContentMaximized) or null)
            {
                OnPropertyChanged(nameof(IsContentMaximized));
                NotifyDetailLayout();
                OnPropertyChanged(nameof(EffectiveShowCommitList));
                OnPropertyChanged(nameof(EffectiveShowDetailChrome));
                OnPropertyChanged(nameof(EffectiveShowDetailPanel));
                OnPropertyChanged(nameof(ShowDetailExpandRail));
                OnPropertyChanged(nameof(CanResizeDetailPanel));
            }
        };
    }

    public ILocalizationService Localization { get; }
    public DiffViewModel Diff { get; }
    public CommitDetailsViewModel CommitDetails { get; }

    public bool IsContentMaximized => _layout.IsContentMaximized;

    public RangeObservableCollection<CommitFileChange> DetailFiles => CommitDetails.Files;

    public CommitFileChange? SelectedDetailFile
    {
        get => CommitDetails.SelectedFile;
        set => CommitDetails.SelectedFile = value;
    }

    public CommitDetails? Details
    {
        get => CommitDetails.Details;
        set => CommitDetails.Details = value;
    }

    public bool IsDetailsLoading => CommitDetails.IsLoading;

    /// <summary>
    /// Leaves room for the minimum commit-list width and the splitter, but never goes below
    /// DetailMinWidth. Example: available 1000 gives 1000 - 220 - 4 = 776. Available 300 gives 76,
    /// which is raised to 200. Nothing reported yet gives 480.
    /// </summary>
    public double MaxDetailWidth => _detailAvailableWidth > 0
        ? Math.Max(DetailMinWidth, _detailAvailableWidth - CommitListMinWidth - DetailSplitterWidth)
        : DetailMaxFallbackWidth;

    /// <summary>
    /// Leaves room for the minimum file list, the minimum diff and two row splitters. Example: body
    /// height 400 gives 400 - 36 - 24 - 8 = 332. Never below 22, and 320 until a height is
    /// reported.
    /// </summary>
    public double MaxDetailMetaHeight => _detailBodyAvailableHeight > 0
        ? Math.Max(DetailMetaMinHeight,
            _detailBodyAvailableHeight - DetailFileListMinHeight - DetailDiffMinHeight - DetailRowSplitterHeight * 2)
        : DetailMetaMaxFallbackHeight;

    /// <summary>
    /// Same budget as the meta row, with the meta minimum reserved instead. Example: body height
    /// 400 gives 400 - 22 - 24 - 8 = 346. Never below 36, and 240 until a height is reported.
    /// </summary>
    public double MaxDetailFileListHeight => _detailBodyAvailableHeight > 0
        ? Math.Max(DetailFileListMinHeight,
            _detailBodyAvailableHeight - DetailMetaMinHeight - DetailDiffMinHeight - DetailRowSplitterHeight * 2)
        : DetailFileListMaxFallbackHeight;

    public double EffectiveDetailWidth => ShowDetailPanel ? DetailWidth : 0;

    public bool EffectiveShowCommitList => !_layout.IsContentMaximized;

    public bool EffectiveShowDetailChrome => !_layout.IsContentMaximized;

    /// <summary>
    /// Maximized content shows the detail panel even when ShowDetailPanel is off, while the commit
    /// list and the detail chrome are hidden.
    /// </summary>
    public bool EffectiveShowDetailPanel => _layout.IsContentMaximized || ShowDetailPanel;

    public bool ShowDetailExpandRail => !ShowDetailPanel && !_layout.IsContentMaximized;

    /// <summary>
    /// This works out to "not maximized and the panel is turned on", because
    /// EffectiveShowCommitList already means "not maximized".
    /// </summary>
    public bool CanResizeDetailPanel => EffectiveShowCommitList && EffectiveShowDetailPanel && !_layout.IsContentMaximized;

    public bool CanResizeDetailRows => EffectiveShowDetailChrome && !_layout.IsContentMaximized;

    /// <summary>
    /// The four column widths below lay out commit list, splitter, detail panel and collapsed rail.
    /// Hidden columns get zero pixels rather than being removed.
    /// </summary>
    public GridLength CommitListColumnWidth => EffectiveShowCommitList
        ? new GridLength(1, GridUnitType.Star)
        : Pixel(0);

    public GridLength DetailSplitterColumnWidth => EffectiveShowCommitList && EffectiveShowDetailPanel
        ? Pixel(DetailSplitterWidth)
        : Pixel(0);

    /// <summary>
    /// The clamp cannot throw, because MaxDetailWidth is never below DetailMinWidth. Example: a
    /// stored width of 900 against a maximum of 776 lays out at 776, while DetailWidth itself keeps
    /// 900.
    /// </summary>
    public GridLength DetailColumnWidth => EffectiveShowDetailPanel
        ? _layout.IsContentMaximized
            ? new GridLength(1, GridUnitType.Star)
            : Pixel(Math.Clamp(DetailWidth, DetailMinWidth, MaxDetailWidth))
        : Pixel(0);

    /// <summary>
    /// The expand rail is sized to its content only when the panel is turned off and content is not
    /// maximized. Otherwise it gets zero width.
    /// </summary>
    public GridLength DetailRailColumnWidth => _layout.IsContentMaximized || EffectiveShowDetailPanel
        ? Pixel(0)
        : GridLength.Auto;

    public bool IsFileHistory => !string.IsNullOrEmpty(FileHistoryPath);

    public bool IsMergedTimelineActive => _scope.UsesMergedHistory;

    public string HistoryModeLabel => IsMergedTimelineActive
        ? Localization.Get("HistoryMerged")
        : Localization.Get("HistorySingle");

    /// <summary>
    /// Merged rows are built with a null Graph, so the graph column is shown only for a single
    /// repository.
    /// </summary>
    public bool ShowCommitGraph => !IsMergedTimelineActive;

    public bool ShowLoadingPlaceholder => IsLoading && Commits.Count == 0;

    public bool ShowDetailNoFiles => CommitDetails.ShowNoFiles;

    /// <summary>
    /// Example: 3 of 5 repositories finished gives the formatted progress text with 3 and 5, and a
    /// progress value of 0.6. Before a total is known, the text is the plain loading string and the
    /// value is 0.
    /// </summary>
    public string LoadingProgressText => TotalRepositories > 0
        ? Localization.Format("HistoryLoadingProgress", CompletedRepositories, TotalRepositories)
        : Localization.Get("Loading");

    public double LoadingProgressValue => TotalRepositories > 0
        ? Math.Clamp(CompletedRepositories / (double)TotalRepositories, 0, 1)
        : 0;

    public string? RepositoryLabel
    {
        get
        {
            // In single mode, the scope's single repository is used, or failing that its first
            // repository. That can be null for an empty scope.
            if (!IsMergedTimelineActive)
                return _scope.SingleRepository?.DisplayName ?? _scope.Repositories.FirstOrDefault()?.DisplayName;
            // The merged timeline shows the project name for a project selection. Otherwise it
            // shows a formatted repository count.
            return _scope.IsProjectSelection && _scope.Project is { } project
                ? project.Name
                : Localization.Format("ScopeRepositories", _scope.Count);
        }
    }

    /// <summary>
    /// Switches scopes without loading anything. The caller then needs EnsureLoadedAsync or
    /// ReloadAsync. Rows, graph, paging, notices and progress are all reset, so the list stays
    /// empty until that load finishes.
    /// </summary>
    public void SetScope(RepositoryScope scope)
    {
        var previous = _scope;
        // Cancelling and bumping the generation first means a load still in flight finds a
        // different generation and discards its results, even if it has already passed its
        // cancellation checks.
        _loadCancellation?.Cancel();
        Interlocked.Increment(ref _loadGeneration);
        _scope = scope;
        // File-history focus and the path filter survive only when the new scope has the same
        // history identity. For any other scope they are cleared, because the path may not apply
        // there.
        if (!previous.HasSameHistoryIdentity(scope))
        {
            FileHistoryPath = null;
            PathFilter = string.Empty;
        }
        OnPropertyChanged(nameof(IsMergedTimelineActive));
        OnPropertyChanged(nameof(HistoryModeLabel));
        OnPropertyChanged(nameof(ShowCommitGraph));
        OnPropertyChanged(nameof(RepositoryLabel));
        _isStale = true;
        _loadedScopeKey = null;
        _loadRequestKey = null;
        _loadIsAppend = false;
        _loadHoldDetails = false;
        // Reset here because the superseded load's finally block sees a different generation and
        // no longer clears IsLoading itself.
        IsLoading = false;
        Commits.Clear();
        _graphBuilder.Reset();
        HasMore = false;
        Notice = null;
        TotalRepositories = 0;
        CompletedRepositories = 0;
        OnPropertyChanged(nameof(ShowLoadingPlaceholder));
    }

    /// <summary>
    /// Repository paths sorted with PathComparer and joined with a unit separator. The same set of
    /// repositories therefore gives the same key whatever order the scope lists them in.
    /// </summary>
    private string ScopeKey => string.Join('\u001F', _scope.Repositories.Select(r => r.RepositoryPath).OrderBy(p => p, PathComparer));

    internal bool HasLoadedCurrentScope
        => !_isStale && _loadedScopeKey == ScopeKey;

    /// <summary>
    /// Marks the history stale so the next activation triggers a fresh load.
    /// </summary>
    public void MarkStale()
    {
        _isStale = true;
    }

    /// <summary>
    /// Cancels an in-flight load without waiting and leaves <see cref="IsLoading"/> unchanged.
    /// </summary>
    public void CancelPendingLoad() => _loadCancellation?.Cancel();

    /// <summary>
    /// Every input that shapes the query goes into this key. A load whose key no longer matches at
    /// the end is thrown away. Filters are trimmed, so adding only surrounding spaces does not
    /// change the key.
    /// </summary>
    private string LoadRequestKey => string.Join('\u001F',
        ScopeKey, IsMergedTimelineActive, AllRefs, FirstParentOnly,
        TextFilter.Trim(), PathFilter.Trim(), FileHistoryPath ?? string.Empty,
        FollowRenames, PageSize);

    /// <summary>
    /// Loads details for whatever commit is currently selected. A null selection passes nulls
    /// through to the details view model.
    /// </summary>
    public Task ReloadSelectedDetailsAsync() => LoadDetailsAsync(SelectedCommit);

    /// <summary>
    /// Re-raises changes from CommitDetails under this view model's names and refreshes the
    /// can-execute state of the open commands, which depends on the selected file and the loaded
    /// details.
    /// </summary>
    private void OnCommitDetailsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(CommitDetailsViewModel.Details):
                OnPropertyChanged(nameof(Details));
                OpenWithSystemCommand.NotifyCanExecuteChanged();
                OpenFolderCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(CanOpenWithSystem));
                OnPropertyChanged(nameof(CanOpenFolder));
                break;
            case nameof(CommitDetailsViewModel.SelectedFile):
                OnPropertyChanged(nameof(SelectedDetailFile));
                OpenWithSystemCommand.NotifyCanExecuteChanged();
                OpenFolderCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(CanOpenWithSystem));
                OnPropertyChanged(nameof(CanOpenFolder));
                break;
            case nameof(CommitDetailsViewModel.IsLoading):
                OnPropertyChanged(nameof(IsDetailsLoading));
                OnPropertyChanged(nameof(ShowDetailNoFiles));
                break;
            case nameof(CommitDetailsViewModel.ShowNoFiles):
                OnPropertyChanged(nameof(ShowDetailNoFiles));
                break;
        }
    }

    /// <summary>
    /// True when a file is selected, it has a path, it was not deleted in the commit, and the
    /// selected row has a repository path. Unlike CanOpenFolder, there is no fallback to the loaded
    /// details' repository.
    /// </summary>
    public bool CanOpenWithSystem
    {
        get
        {
            var file = SelectedDetailFile;
            if (file is null || string.IsNullOrEmpty(file.Path) || file.Kind == ChangeKind.Deleted) return false;
            var repo = SelectedCommit?.RepositoryPath;
            return !string.IsNullOrEmpty(repo);
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenWithSystem))]
    private void OpenWithSystem()
    {
        var file = SelectedDetailFile;
        // The checks of CanOpenWithSystem are repeated here. The combined path points into the
        // repository directory, not at the file's content as of the commit.
        if (file is null || string.IsNullOrEmpty(file.Path) || file.Kind == ChangeKind.Deleted) return;
        var repo = SelectedCommit?.RepositoryPath;
        if (string.IsNullOrEmpty(repo)) return;
        _shell.OpenWithDefaultApp(Path.Combine(repo, file.Path));
    }

    public bool CanOpenFolder
    {
        get
        {
            var file = SelectedDetailFile;
            if (file is null || string.IsNullOrEmpty(file.Path)) return false;
            // When no row is selected, the repository path comes from the loaded commit details.
            var repo = SelectedCommit?.RepositoryPath ?? Details?.Commit.RepositoryPath;
            return !string.IsNullOrEmpty(repo);
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenFolder))]
    private void OpenFolder()
    {
        var file = SelectedDetailFile;
        if (file is null || string.IsNullOrEmpty(file.Path)) return;
        var repo = SelectedCommit?.RepositoryPath ?? Details?.Commit.RepositoryPath;
        if (string.IsNullOrEmpty(repo)) return;
        var target = Path.Combine(repo, file.Path);
        // A deleted file cannot be revealed, so its parent folder is shown instead. Example: a
        // deleted "src/a.cs" reveals repo/src. A top-level file with no directory part falls back
        // to the repository root.
        var folder = file.Kind == ChangeKind.Deleted
            ? Path.GetDirectoryName(target) is { Length: > 0 } dir ? dir : repo
            : target;
        _shell.RevealInFileManager(folder);
    }

    [RelayCommand]
    private async Task CompareInDiffToolAsync()
    {
        var file = SelectedDetailFile;
        var commit = Details;
        // Runs from the loaded details rather than from the row, so nothing happens until details
        // have loaded and carry a repository path.
        if (file is null || commit?.Commit?.RepositoryPath is not { Length: > 0 } repoPath) return;

        var info = commit.Commit;
        // Compares against the first parent only. A root commit has no parent, so a null parent is
        // passed with the "empty side" label.
        var parent = info.ParentIds.Length > 0 ? info.ParentIds[0] : null;
        // For a renamed file the left side uses the original path and the right side the new path.
        var error = await _diffToolLauncher.LaunchFileDiffAsync(repoPath, parent, info.Id, file.OriginalPath ?? file.Path,
            file.Path, parent is null ? Localization.Get("DiffToolSideEmpty") : Localization.Get("DiffToolSideParent"),
            info.ShortId, null, CancellationToken.None);
        if (error is not null)
        {
            // The launcher reports failure as a message string rather than an exception, and that
            // message is shown in a dialog.
            await _dialogs.ShowMessageAsync(Localization.Get("DiffToolCompareInDiffTool"), error);
        }
    }

    [RelayCommand]
    private void ToggleDetailPanel()
    {
        // Only the stored setting is flipped here. ShowDetailPanel itself is not assigned in this
        // method.
        _settings.Update(settings => settings.Ui.ShowHistoryDetail = !settings.Ui.ShowHistoryDetail);
    }

    /// <summary>
    /// Writes the current split width through to persisted settings.
    /// </summary>
    public void PersistDetailWidth(double width)
    {
        // Rounds, then clamps to the current limits, then applies the value locally. Settings are
        // written only when the value moves by a pixel or more. Example: 850.4 with a maximum of
        // 776 stores 776.
        var clamped = Math.Clamp(Math.Round(width), DetailMinWidth, MaxDetailWidth);
        DetailWidth = clamped;
        if (Math.Abs(_settings.Current.Ui.HistoryDetailWidth - clamped) < 1)
            return;

        _settings.Update(settings => settings.Ui.HistoryDetailWidth = clamped);
    }

    public void UpdateDetailAvailableWidth(double width)
    {
        // Zero or negative reports and changes under half a pixel are ignored, which avoids a full
        // layout notification pass for sub-pixel jitter.
        if (width <= 0 || Math.Abs(_detailAvailableWidth - width) < 0.5)
            return;

        _detailAvailableWidth = width;
        NotifyDetailLayout();
    }

    /// <summary>
    /// Adopts the width the view actually rendered. Nothing happens when resizing is off, or when
    /// DetailWidth is above the current maximum. In that case the column is showing a clamped
    /// width, and adopting it would overwrite the wider stored preference.
    /// </summary>
    public void SyncDetailWidthFromActual(double actualWidth)
    {
        if (!CanResizeDetailPanel || actualWidth <= 0 || DetailWidth > MaxDetailWidth)
            return;

        // Unlike PersistDetailWidth, the rendered value is only rounded, not clamped. A difference
        // of under one pixel changes nothing.
        var rounded = Math.Round(actualWidth);
        if (Math.Abs(DetailWidth - rounded) < 1)
            return;

        DetailWidth = rounded;
        if (Math.Abs(_settings.Current.Ui.HistoryDetailWidth - rounded) < 1)
            return;

        _settings.Update(settings => settings.Ui.HistoryDetailWidth = rounded);
    }

    public void PersistDetailMetaHeight(double height)
    {
        // Same round, clamp, apply and conditional-save order as PersistDetailWidth, bounded by
        // MaxDetailMetaHeight.
        var clamped = Math.Clamp(Math.Round(height), DetailMetaMinHeight, MaxDetailMetaHeight);
        DetailMetaHeight = clamped;
        if (Math.Abs(_settings.Current.Ui.HistoryDetailMetaHeight - clamped) < 1)
            return;

        _settings.Update(settings => settings.Ui.HistoryDetailMetaHeight = clamped);
    }

    public void PersistDetailFileListHeight(double height)
    {
        // Example: a drag to 500.6 with a body height of 400 rounds to 501 and clamps to 346, so
        // 346 is stored.
        var clamped = Math.Clamp(
            Math.Round(height),
            DetailFileListMinHeight,
            MaxDetailFileListHeight);
        DetailFileListHeight = clamped;
        if (Math.Abs(_settings.Current.Ui.HistoryDetailFileListHeight - clamped) < 1)
            return;

        _settings.Update(settings => settings.Ui.HistoryDetailFileListHeight = clamped);
    }

    public void UpdateDetailBodyAvailableHeight(double height)
    {
        // Same filtering as UpdateDetailAvailableWidth. A real change re-raises the height limits
        // through NotifyDetailLayout.
        if (height <= 0 || Math.Abs(_detailBodyAvailableHeight - height) < 0.5)
            return;

        _detailBodyAvailableHeight = height;
        NotifyDetailLayout();
    }

    public void SyncDetailMetaHeightFromActual(double actualHeight)
    {
        // Skipped while content is maximized, and while the stored meta height is above the
        // current maximum, so a clamped rendering does not replace the stored preference.
        if (!CanResizeDetailRows || actualHeight <= 0 || DetailMetaHeight > MaxDetailMetaHeight)
            return;

        var rounded = Math.Round(actualHeight);
        if (Math.Abs(DetailMetaHeight - rounded) < 1)
            return;

        DetailMetaHeight = rounded;
        if (Math.Abs(_settings.Current.Ui.HistoryDetailMetaHeight - rounded) < 1)
            return;

        _settings.Update(settings => settings.Ui.HistoryDetailMetaHeight = rounded);
    }

    public void SyncDetailFileListHeightFromActual(double actualHeight)
    {
        // Same guards and one-pixel threshold as the meta-row sync, applied to the file-list row.
        if (!CanResizeDetailRows || actualHeight <= 0 || DetailFileListHeight > MaxDetailFileListHeight)
            return;

        var rounded = Math.Round(actualHeight);
        if (Math.Abs(DetailFileListHeight - rounded) < 1)
            return;

        DetailFileListHeight = rounded;
        if (Math.Abs(_settings.Current.Ui.HistoryDetailFileListHeight - rounded) < 1)
            return;

        _settings.Update(settings => settings.Ui.HistoryDetailFileListHeight = rounded);
    }

    /// <summary>
    /// Raised after every layout property notification, so a handler sees the updated widths,
    /// heights and limits.
    /// </summary>
    public event EventHandler? DetailLayoutChanged;

    /// <summary>
    /// Central refresh for everything derived from the panel flag, maximized state, width and
    /// reported sizes. The change handlers and the size reports all route here.
    /// </summary>
    private void NotifyDetailLayout()
    {
        OnPropertyChanged(nameof(EffectiveDetailWidth));
        OnPropertyChanged(nameof(CommitListColumnWidth));
        OnPropertyChanged(nameof(DetailSplitterColumnWidth));
        OnPropertyChanged(nameof(DetailColumnWidth));
        OnPropertyChanged(nameof(DetailRailColumnWidth));
        OnPropertyChanged(nameof(CanResizeDetailRows));
        OnPropertyChanged(nameof(MaxDetailMetaHeight));
        OnPropertyChanged(nameof(MaxDetailFileListHeight));
        DetailLayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Negative values become zero pixels.
    /// </summary>
    private static GridLength Pixel(double value) => new(Math.Max(0, value), GridUnitType.Pixel);

    partial void OnSelectedCommitChanged(CommitRowViewModel? value)
    {
        // During a held-details reload the selection is restored without reloading the detail pane
        // or refreshing the open commands.
        if (_suppressDetailsLoad)
            return;
        // Started without awaiting. The details view model receives the row's repository and
        // commit id, or nulls.
        _ = LoadDetailsAsync(value);
        OpenWithSystemCommand.NotifyCanExecuteChanged();
        OpenFolderCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanOpenWithSystem));
        OnPropertyChanged(nameof(CanOpenFolder));
    }

    private Task LoadDetailsAsync(CommitRowViewModel? row)
        => CommitDetails.LoadAsync(row?.RepositoryPath, row?.Commit.Id);

    /// <summary>
    /// These options reload immediately. Text and path filters do not, and take effect through
    /// ApplyFilter or another reload. A PageSize change alone does not reload either.
    /// </summary>
    partial void OnAllRefsChanged(bool value) => _ = ReloadAsync();
    partial void OnFirstParentOnlyChanged(bool value) => _ = ReloadAsync();

    partial void OnShowDetailPanelChanged(bool value)
    {
        NotifyDetailLayout();
        // Compared first so that a change which came from settings is not written straight back.
        if (_settings.Current.Ui.ShowHistoryDetail != value)
        {
            _settings.Update(s => s.Ui.ShowHistoryDetail = value);
        }
    }

    partial void OnDetailWidthChanged(double value) => NotifyDetailLayout();

    partial void OnFollowRenamesChanged(bool value)
    {
        // Rename following is sent to git only in file-history mode, so outside it a change has no
        // effect on the query and needs no reload.
        if (IsFileHistory)
            _ = ReloadAsync();
    }

    /// <summary>Loads the first history page for the current scope if it has not been loaded since the last scope change.</summary>
    public Task EnsureLoadedAsync(CancellationToken cancellationToken = default)
    {
        // Returns at once when the last successful load matches the current repository set and
        // nothing has marked it stale since.
        if (HasLoadedCurrentScope)
            return Task.CompletedTask;
        return StartLoad(append: false, cancellationToken);
    }

    /// <summary>
    /// Background preload for cross-repo merged history. Uses the same guarded load path as <see cref="EnsureLoadedAsync"/>
    /// so it cannot overlap a manual load for the same request key.
    /// </summary>
    public Task PreloadAsync(CancellationToken cancellationToken = default)
        => EnsureLoadedAsync(cancellationToken);

    /// <summary>
    /// Single entry point for loads. Example: a full reload is running and LoadMore arrives with
    /// the same key. The append joins and gets the reload's task. In the opposite case the running
    /// append is cancelled for the full reload. A plain reload never joins a held-details reload,
    /// so selection and details still get refreshed.
    /// </summary>
    private Task StartLoad(bool append, CancellationToken externalToken, bool holdDetails = false)
    {
        var requestKey = LoadRequestKey;
        if (_loadTask is { IsCompleted: false }
            && string.Equals(_loadRequestKey, requestKey, StringComparison.Ordinal)
            && (_loadIsAppend == append || append)
            && (!_loadHoldDetails || holdDetails))
            return _loadTask;

        // Whatever load is running at this point is superseded and cancelled.
        _loadCancellation?.Cancel();
        // Linked so a caller's token also cancels the load. LoadAsync owns this source and
        // disposes it when it finishes.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
        var generation = Interlocked.Increment(ref _loadGeneration);
        // These are recorded before LoadAsync starts, because its finally block compares against
        // _loadCancellation and it can finish synchronously, as it does for an empty scope.
        _loadCancellation = linked;
        _loadRequestKey = requestKey;
        _loadIsAppend = append;
        _loadHoldDetails = holdDetails;
        var task = LoadAsync(append, linked, generation, requestKey, holdDetails);
        _loadTask = task;
        return task;
    }

    [RelayCommand]
    private Task ApplyFilterAsync() => ReloadAsync();

    [RelayCommand]
    private Task ClearFilterAsync()
    {
        TextFilter = string.Empty;
        PathFilter = string.Empty;
        FileHistoryPath = null;
        return ReloadAsync();
    }

    /// <summary>
    /// Focus history on commits that touched a workspace-relative path.
    /// </summary>
    public Task ShowPathHistoryAsync(string relativePath)
    {
        // Backslashes become forward slashes. Example: "src\App\a.cs" becomes "src/App/a.cs". The
        // path is used both as the file-history marker and as the single path filter, which turns
        // on rename following in the query.
        var normalized = relativePath.Replace('\\', '/');
        FileHistoryPath = normalized;
        PathFilter = normalized;
        TextFilter = string.Empty;
        FollowRenames = true;
        return ReloadAsync();
    }

    /// <summary>
    /// Clears the filters, reloads the history and selects <paramref name="commit"/>, inserting it at the top when it is not in the loaded page.
    /// </summary>
    public async Task FocusCommitAsync(CommitInfo commit)
    {
        // The filters are cleared first so the reloaded page is the unfiltered history, where the
        // commit is most likely to appear.
        TextFilter = string.Empty;
        PathFilter = string.Empty;
        FileHistoryPath = null;
        await ReloadAsync();
        // Matched by id only, ignoring case. In a merged timeline the first row with that id is
        // picked, whichever repository it belongs to.
        var row = Commits.FirstOrDefault(c => string.Equals(c.Commit.Id, commit.Id, StringComparison.OrdinalIgnoreCase));
        if (row is not null)
        {
            SelectedCommit = row;
            return;
        }

        // A commit outside the loaded page gets a stand-alone row at the top with no graph data.
        // That row is not part of the graph builder's state.
        var synthetic = new CommitRowViewModel { Commit = commit };
        Commits.Insert(0, synthetic);
        SelectedCommit = synthetic;
    }

    [RelayCommand]
    private Task ClearFileHistoryAsync()
    {
        FileHistoryPath = null;
        PathFilter = string.Empty;
        return ReloadAsync();
    }

    [RelayCommand]
    private Task LoadMoreAsync() => StartLoad(append: true, CancellationToken.None);

    /// <summary>
    /// With holdDetails, the detail pane stays as it is when the previously selected commit is in
    /// the reloaded rows.
    /// </summary>
    public Task ReloadAsync(CancellationToken cancellationToken = default, bool holdDetails = false)
        => StartLoad(append: false, cancellationToken, holdDetails);

    [RelayCommand]
    private async Task CopyCommitIdAsync()
    {
        if (SelectedCommit is not null)
            await _shell.CopyTextAsync(SelectedCommit.Commit.Id);
    }

    [RelayCommand]
    private async Task CheckoutCommitAsync()
    {
        // This pattern, repeated by the commands below, requires a selected row with a non-empty
        // repository path. Without one the command does nothing.
        if (SelectedCommit is not { RepositoryPath.Length: > 0 } row) return;
        if (!await EnsureLocalWritesAllowedAsync(row.RepositoryPath))
            return;
        // The confirmation names the short id and summary, and lists the repository name, or its
        // path when no name is available.
        if (!await _dialogs.ConfirmAsync(new ConfirmRequest
        {
            Title = Localization.Get("CheckoutCommit"),
            Message = $"{row.ShortId} {row.Summary}",
            Warning = Localization.Get("CheckoutStateCommit"),
            AffectedRepositories = [row.RepositoryName ?? row.RepositoryPath],
            ConfirmLabel = Localization.Get("CheckoutRun")
        }))
            return;

        await _coordinator.RunSingleAsync(
            Localization.Get("CheckoutCommit"),
            token => _commands.CheckoutRevisionAsync(row.RepositoryPath, row.Commit.Id, token),
            [row.RepositoryPath]);
    }

    [RelayCommand]
    private async Task CreateBranchHereAsync()
    {
        if (SelectedCommit is not { RepositoryPath.Length: > 0 } row) return;
        // Returns null on cancel. Otherwise it returns the validated branch name and whether to
        // switch to the new branch. Switching is checked initially.
        var msg = await _dialogs.PromptWithOptionAsync(new PromptRequest
        {
            Title = Localization.Get("CreateBranchHere"),
            Label = Localization.Get("ColBranch"),
            Hint = $"{row.ShortId} {row.Summary}",
            OptionLabel = Localization.Get("CreateBranchSwitchToNew"),
            OptionHint = Localization.Get("CreateBranchSwitchToNewHint"),
            OptionInitiallyChecked = true,
            Validate = v => GitValidation.ValidateBranchName(v).Error
        });
        if (msg is null) return;
        var name = msg.Value;
        var checkout = msg.IsOptionChecked;

        await _coordinator.RunSingleAsync(
            Localization.Get("CreateBranch"),
            token => _commands.CreateBranchAsync(row.RepositoryPath, name, row.Commit.Id, checkout, token),
            [row.RepositoryPath]);
    }

    [RelayCommand]
    private async Task CreateTagHereAsync()
    {
        if (SelectedCommit is not { RepositoryPath.Length: > 0 } row) return;
        // A null result means the prompt was cancelled. Names pass tag-name validation before the
        // dialog returns them.
        var name = await _dialogs.PromptAsync(new PromptRequest
        {
            Title = Localization.Get("CreateTagHere"),
            Label = Localization.Get("Tags"),
            Hint = $"{row.ShortId} {row.Summary}",
            Validate = v => GitValidation.ValidateTagName(v).Error
        });
        if (name is null) return;

        await _coordinator.RunSingleAsync(
            Localization.Get("CreateTag"),
            token => _commands.CreateTagAsync(row.RepositoryPath,
                new MultiGitGui.Core.Git.TagRequest { Name = name, Revision = row.Commit.Id }, token),
            [row.RepositoryPath]);
    }

    [RelayCommand]
    private async Task ResetToCommitAsync()
    {
        if (SelectedCommit is not { RepositoryPath.Length: > 0 } row) return;
        // The row's repository must be in the current scope. A repository that is not there is
        // ignored.
        var target = _scope.Repositories.FirstOrDefault(r => PathComparer.Equals(r.RepositoryPath, row.RepositoryPath));
        if (target is null) return;
        if (!await EnsureLocalWritesAllowedAsync(row.RepositoryPath))
            return;

        var dialog = new ResetDialogViewModel(new[] { target.DisplayName }, Localization, row.Commit.Id);
        // The dialog starts at this commit's id, but the revision actually used is the one the
        // dialog returns.
        if (await _dialogs.ShowAsync(dialog) is not { } choice) return;

        // Hard reset gets a second, destructive confirmation, but only when the
        // destructive-operation setting is on. Other modes skip it.
        if (choice.Mode == ResetMode.Hard && _settings.Current.Ui.ConfirmDestructiveOperations)
        {
            if (!await _dialogs.ConfirmAsync(new ConfirmRequest
                {
                    Title = Localization.Get("ResetToCommit"),
                    Message = $"{row.ShortId} {row.Summary}",
                    Warning = Localization.Get("ResetHardWarning"),
                    AffectedRepositories = [target.DisplayName],
                    ConfirmLabel = Localization.Get("ResetRun"),
                    IsDestructive = true
                }))
                return;
        }

        await _coordinator.RunAsync(
            Localization.Get("Reset"),
            1,
            (progress, token) => _operations.ResetAsync(new[] { target.ToTarget() }, choice.Mode, choice.Revision, progress, token),
            showSummary: true);
    }

    [RelayCommand]
    private async Task RevertCommitAsync()
    {
        if (SelectedCommit is not { RepositoryPath.Length: > 0 } row) return;

        // Confirmation appears only when destructive operations require it. It warns that the
        // sequencer may stop on conflicts.
        if (_settings.Current.Ui.ConfirmDestructiveOperations)
        {
            if (!await _dialogs.ConfirmAsync(new ConfirmRequest
                {
                    Title = Localization.Get("RevertCommit"),
                    Message = $"{row.ShortId} {row.Summary}",
                    Warning = Localization.Get("SequencerConflictWarning"),
                    AffectedRepositories = [row.RepositoryName ?? row.RepositoryPath],
                    ConfirmLabel = Localization.Get("Revert"),
                    IsDestructive = true
                }))
                return;
        }

        await _coordinator.RunSingleAsync(
            Localization.Get("RevertCommit"),
            token => _commands.RevertAsync(row.RepositoryPath, [row.Commit.Id], noCommit: false, token),
            [row.RepositoryPath]);
    }

    [RelayCommand]
    private async Task CherryPickCommitAsync()
    {
        if (SelectedCommit is not { RepositoryPath.Length: > 0 } row) return;

        if (_settings.Current.Ui.ConfirmDestructiveOperations)
        {
            if (!await _dialogs.ConfirmAsync(new ConfirmRequest
                {
                    Title = Localization.Get("CherryPickCommit"),
                    Message = $"{row.ShortId} {row.Summary}",
                    Warning = Localization.Get("SequencerConflictWarning"),
                    AffectedRepositories = [row.RepositoryName ?? row.RepositoryPath],
                    ConfirmLabel = Localization.Get("CherryPick"),
                    IsDestructive = true
                }))
                return;
        }

        await _coordinator.RunSingleAsync(
            Localization.Get("CherryPickCommit"),
            token => _commands.CherryPickAsync(row.RepositoryPath, [row.Commit.Id], noCommit: false, token),
            [row.RepositoryPath]);
    }

    [RelayCommand]
    private async Task MergeCommitAsync()
    {
        if (SelectedCommit is not { RepositoryPath.Length: > 0 } row) return;
        var target = _scope.Repositories.FirstOrDefault(r => PathComparer.Equals(r.RepositoryPath, row.RepositoryPath));
        if (target is null) return;
        // The merge dialog prepares per-repository plans, and the number of plans becomes the
        // coordinator's step count.
        var dialog = new MergeDialogViewModel(_operations, _queries, _scheduler, new[] { target.ToTarget() }, row.Commit.Id, Localization, _dialogs);
        var result = await _dialogs.ShowAsync(dialog);
        if (result is null) return;
        await _coordinator.RunAsync(Localization.Get("Merge"), result.Prepared.Plans.Count,
            (progress, token) => _operations.MergeAsync(result.Prepared, result.Request, progress, token),
            showSummary: true);
    }

    [RelayCommand]
    private async Task RebaseOntoCommitAsync()
    {
        if (SelectedCommit is not { RepositoryPath.Length: > 0 } row) return;
        var target = _scope.Repositories.FirstOrDefault(r => PathComparer.Equals(r.RepositoryPath, row.RepositoryPath));
        if (target is null) return;
        var dialog = new RebaseDialogViewModel(_queries, _scheduler, _state, new[] { target.ToTarget() }, row.Commit.Id, Localization, _dialogs);
        var result = await _dialogs.ShowAsync(dialog);
        if (result is null) return;
        // The progress total is twice the number of selected targets. The flow service runs the
        // preparation and then calls back into RebaseAsync with the prepared work.
        await _coordinator.RunAsync(Localization.Get("Rebase"), result.SelectedTargets.Count * 2,
            (progress, token) => _rebaseFlow.RunPreparedAsync(result, null, progress, token,
                prepared => _operations.RebaseAsync(prepared, result.Request, progress, token)),
            showSummary: true);
    }

    [RelayCommand]
    private async Task InteractiveRebaseFromHereAsync()
    {
        // Interactive rebase is limited to a single-repository scope. Any other scope gets an
        // explanatory message instead.
        if (!_scope.IsSingleRepository)
        {
            await _dialogs.ShowMessageAsync(Localization.Get("InteractiveRebase"), Localization.Get("InteractiveRebaseSingleRepoOnly"));
            return;
        }
        if (SelectedCommit is not { RepositoryPath.Length: > 0 } row) return;
        var target = _scope.Repositories.FirstOrDefault(r => PathComparer.Equals(r.RepositoryPath, row.RepositoryPath));
        if (target is null) return;
        if (_rebaseWorkbench is not null)
        {
            _rebaseWorkbench.Show(target, RebaseWorkbenchOpenRequest.Interactive(row.Commit.Id + "^"));
            return;
        }

        var dialog = new InteractiveRebaseDialogViewModel(_history, _scheduler, _state, row.RepositoryPath,
            target.DisplayName, Localization, _dialogs,
            presetUpstream: row.Commit.Id + "^");
        if (await _dialogs.ShowAsync(dialog) is not { } request) return;
        await _coordinator.RunAsync(Localization.Get("InteractiveRebase"), 1,
            (progress, token) => _operations.RebaseAsync(new[] { target.ToTarget() }, request, progress, token),
            showSummary: true);
    }

    [RelayCommand]
    private async Task AutosquashFromHereAsync()
    {
        if (!_scope.IsSingleRepository)
        {
            await _dialogs.ShowMessageAsync(Localization.Get("InteractiveRebase"), Localization.Get("InteractiveRebaseSingleRepoOnly"));
            return;
        }
        if (SelectedCommit is not { RepositoryPath.Length: > 0 } row) return;
        var target = _scope.Repositories.FirstOrDefault(r => PathComparer.Equals(r.RepositoryPath, row.RepositoryPath));
        if (target is null) return;
        // Runs git's autosquash itself: the rebase workbench does not autosquash (it opens with
        // autosquash off).
        var upstream = row.Commit.Id + "^";
        var request = new RebaseRequest
        {
            Upstream = upstream,
            Interactive = true,
            TodoContent = null,
            Autosquash = GitSwitch.Enable,
            Autostash = GitSwitch.Enable
        };
        await _coordinator.RunAsync(Localization.Get("AutosquashFromHere"), 1,
            (progress, token) => _operations.RebaseAsync(new[] { target.ToTarget() }, request, progress, token),
            showSummary: true);
    }

    /// <summary>
    /// Rewords the selected commit: the commit and those after it on the current branch are replayed
    /// from its parent (or from the root), the commit with the message edited in the dialog.
    /// </summary>
    [RelayCommand]
    private async Task EditCommitMessageAsync()
    {
        if (SelectedCommit is not { RepositoryPath.Length: > 0 } row) return;
        var target = _scope.Repositories.FirstOrDefault(r => PathComparer.Equals(r.RepositoryPath, row.RepositoryPath));
        if (target is null || !await EnsureLocalWritesAllowedAsync(row.RepositoryPath)) return;
        // Rebuilds the full message. Example: summary "Fix" and body "Details\n\n" give
        // "Fix\n\nDetails". With an empty or whitespace body, the message is the summary alone.
        var original = string.IsNullOrWhiteSpace(row.Commit.Body)
            ? row.Commit.Summary
            : row.Commit.Summary + "\n\n" + row.Commit.Body.TrimEnd();
        var message = await _dialogs.ShowAsync(new EditCommitMessageDialogViewModel(Localization, row.ShortId, original, original));
        // A cancelled dialog or an unchanged message leaves the repository alone.
        if (message is null || message == original) return;

        // A root commit has no parent to rebase onto, so its log runs to HEAD in full and the
        // rebase uses root mode. Otherwise the log covers "<id>^..HEAD". Take is int.MaxValue, so
        // the whole range is read.
        var isRoot = row.Commit.ParentIds.Length == 0;
        var commits = await _scheduler.RunAsync(row.RepositoryPath, GitWorkKind.LocalRead,
            token => _history.GetLogAsync(row.RepositoryPath, row.RepositoryName,
                new LogQuery { Revision = isRoot ? "HEAD" : row.Commit.Id + "^..HEAD", Take = int.MaxValue }, token),
            CancellationToken.None);
        // The commit must lie on the current branch's history. Otherwise a message explains that
        // it cannot be reached, and nothing is rewritten.
        if (!commits.Any(c => c.Id == row.Commit.Id))
        {
            await _dialogs.ShowMessageAsync(Localization.Get("HistoryEditMessage"), Localization.Get("CommitDetailsNotReachable"));
            return;
        }

        var items = commits.Reverse()
            .Select(c => c.Id == row.Commit.Id
                ? new RebaseTodoItem(c.Id, RebaseTodoAction.Reword, c.Summary, message)
                : new RebaseTodoItem(c.Id, RebaseTodoAction.Pick, c.Summary, null))
            .ToList();
        var request = new RebaseRequest
        {
            Upstream = isRoot ? string.Empty : row.Commit.Id + "^",
            Root = isRoot,
            Interactive = true,
            TodoContent = RebaseTodoBuilder.Build(items),
            MessageFiles = RebaseTodoBuilder.BuildMessageFiles(items),
            Autostash = GitSwitch.Enable
        };
        await _coordinator.RunAsync(Localization.Get("HistoryEditMessage"), 1,
            (progress, token) => _operations.RebaseAsync(new[] { target.ToTarget() }, request, progress, token),
            showSummary: true);
    }

    /// <summary>
    /// Picks another loaded commit of the same repository and shows the diff from it to the
    /// selected commit in the detail pane.
    /// </summary>
    [RelayCommand]
    private async Task CompareWithCommitAsync()
    {
        if (SelectedCommit is not { RepositoryPath.Length: > 0 } row) return;
        // Candidates are only commits already loaded in the list for the same repository,
        // excluding the selected commit itself.
        var others = Commits
            .Where(c => c != row && PathComparer.Equals(c.RepositoryPath, row.RepositoryPath))
            .Select(c => c.Commit)
            .ToList();
        if (await _dialogs.ShowAsync(new PickCommitDialogViewModel(others, Localization, "HistoryCompareWith")) is not { } other)
            return;

        var path = row.RepositoryPath;
        try
        {
            // A range diff from the picked commit to the selected one, using the diff pane's
            // current context and whitespace settings. Any failure is shown as a notice in that
            // pane.
            var document = await _scheduler.RunAsync(path, GitWorkKind.LocalRead,
                token => _queries.GetDiffAsync(path, new DiffRequest
                {
                    Scope = DiffScope.Range,
                    FromRevision = other.Id,
                    ToRevision = row.Commit.Id,
                    ContextLines = Diff.ContextLines,
                    IgnoreWhitespace = Diff.IgnoreWhitespace
                }, token),
                CancellationToken.None);
            Diff.Show(document, new DiffLoadContext { RepositoryPath = path, Scope = DiffScope.Range, CommitId = row.Commit.Id });
        }
        catch (Exception ex)
        {
            Diff.ShowNotice(ex.Message);
        }
    }

    /// <summary>
    /// Asks the rebase workbench whether local writes are blocked for the repository and shows the reason if so.
    /// </summary>
    private async Task<bool> EnsureLocalWritesAllowedAsync(string repositoryPath)
    {
        // Without a workbench no block reason is produced, so writes are always allowed. A
        // repository missing from the scope is checked with the None interrupt state.
        var row = _scope.Repositories.FirstOrDefault(r => PathComparer.Equals(r.RepositoryPath, repositoryPath));
        var reason = _rebaseWorkbench?.GetLocalWriteBlockReason(repositoryPath, row?.Interrupt ?? Core.Models.RepositoryInterruptState.None);
        if (reason is null)
            return true;

        await _dialogs.ShowMessageAsync(Localization.Get("Rebase"), reason);
        return false;
    }

    /// <summary>
    /// Runs one load on behalf of StartLoad. It builds the query from the current filters, fetches
    /// either the merged page or the single-repository log, and then applies the rows only if no
    /// newer load, scope change or filter change happened meanwhile.
    /// </summary>
    private async Task LoadAsync(bool append, CancellationTokenSource cancellation, long generation, string requestKey, bool holdDetails)
    {
        var targets = _scope.Repositories.Select(r => r.ToTarget()).ToList();
        // Either no path filter at all, or exactly one trimmed path.
        var paths = string.IsNullOrWhiteSpace(PathFilter) ? [] : new[] { PathFilter.Trim() };
        var query = new LogQuery
        {
            Skip = append ? Commits.Count : 0,
            Take = PageSize,
            AllRefs = AllRefs,
            FirstParentOnly = FirstParentOnly,
            MessageFilter = string.IsNullOrWhiteSpace(TextFilter) ? null : TextFilter.Trim(),
            Paths = paths,
            FollowRenames = IsFileHistory && FollowRenames && paths.Length == 1
        };
        var useMerged = IsMergedTimelineActive;
        // Captured before any await, so the checks after the fetch can tell whether the scope or
        // the selection moved on.
        var loadingScopeKey = ScopeKey;
        var previousSelection = SelectedCommit?.Commit;
        string? loadNotice = null;
        try
        {
            IsLoading = true;
            Notice = null;
            // The merged timeline counts every repository. A single-repository load counts one, or
            // zero for an empty scope.
            TotalRepositories = useMerged ? targets.Count : Math.Min(1, targets.Count);
            CompletedRepositories = 0;
            // An empty scope still counts as loaded, so EnsureLoadedAsync does not retry it until
            // the scope changes or the list is marked stale.
            if (targets.Count == 0)
            {
                Commits.Clear();
                _graphBuilder.Reset();
                HasMore = false;
                Notice = Localization.Get("OverviewNoRepositories");
                _isStale = false;
                _loadedScopeKey = loadingScopeKey;
                SelectedCommit = null;
                OnPropertyChanged(nameof(ShowLoadingPlaceholder));
                return;
            }
            var rows = new List<CommitRowViewModel>();
            // An append keeps drawing lanes on the live builder. A full reload uses a fresh one,
            // which replaces the live builder only when its rows are applied.
            var graphBuilder = append ? _graphBuilder : new CommitGraphBuilder();
            if (useMerged)
            {
                // Progress reports are posted to the UI thread. Reports that arrive after this
                // load has been superseded are dropped.
                var mergedProgress = new Progress<MergedHistoryProgress>(value =>
                    MultiGitGui.App.Services.UiThread.Post(() =>
                    {
                        if (generation != _loadGeneration)
                            return;
                        CompletedRepositories = value.CompletedRepositories;
                    }));
                var page = await _merged.GetPageAsync(targets, query, PageSize, cancellation.Token,
                    mergedProgress);
                if (generation != _loadGeneration)
                    return;
                CompletedRepositories = TotalRepositories;
                foreach (var commit in page.Commits)
                    rows.Add(new CommitRowViewModel { Commit = commit, Graph = null });
                HasMore = page.HasMore;
                // Repositories that failed do not abort the merged page. Their errors are joined
                // into one notice in the form "name: error; name: error".
                if (page.Failures.Length > 0)
                    loadNotice = string.Join("; ", page.Failures.Select(f => $"{f.RepositoryName}: {f.Error}"));
            }
            else
            {
                var target = targets[0];
                var result = await _scheduler.RunAsync(target.RepositoryPath, GitWorkKind.LocalRead,
                    token => _history.GetLogAsync(target.RepositoryPath, target.RepositoryName, query, token), cancellation.Token);
                if (generation != _loadGeneration)
                    return;
                foreach (var commit in result)
                    rows.Add(new CommitRowViewModel { Commit = commit, Graph = graphBuilder.Append(commit) });
                CompletedRepositories = 1;
                // A full page is taken to mean more may follow. Example: PageSize 200 with exactly
                // 200 commits in total still shows load-more once, and that next page comes back
                // empty.
                HasMore = result.Length >= PageSize;
            }

            // A cancellation that arrived after the fetch is turned into the silent
            // OperationCanceledException path.
            cancellation.Token.ThrowIfCancellationRequested();
            // Results are dropped if a newer load started, if the repository set changed, or if
            // any query input changed since the query was built, for example a filter edited
            // without a reload.
            if (generation != _loadGeneration
                || !string.Equals(loadingScopeKey, ScopeKey, StringComparison.Ordinal)
                || !string.Equals(requestKey, LoadRequestKey, StringComparison.Ordinal))
                return;
            if (append)
            {
                Commits.AddRange(rows);
                // An append keeps the current selection and only fills it in when nothing is
                // selected.
                SelectedCommit ??= Commits.FirstOrDefault();
            }
            else
            {
                // The previous selection is carried over only when the same commit id appears for
                // the same repository.
                var preservedSelection = previousSelection is null ? null : rows.FirstOrDefault(row =>
                    string.Equals(row.Commit.Id, previousSelection.Id, StringComparison.OrdinalIgnoreCase)
                    && PathComparer.Equals(row.RepositoryPath, previousSelection.RepositoryPath));
                // Any selection change made while the rows are swapped leaves the detail pane as
                // it is. The flag is reset in finally, so an exception cannot leave detail loading
                // switched off.
                if (holdDetails && preservedSelection is not null)
                {
                    _suppressDetailsLoad = true;
                    try
                    {
                        Commits.Clear();
                        Commits.AddRange(rows);
                        _graphBuilder = graphBuilder;
                        SelectedCommit = preservedSelection;
                    }
                    finally
                    {
                        _suppressDetailsLoad = false;
                    }
                }
                else
                {
                    Commits.Clear();
                    Commits.AddRange(rows);
                    _graphBuilder = graphBuilder;
                    // Without a held selection, the first row is selected when the previous commit
                    // is gone, which also reloads details.
                    SelectedCommit = preservedSelection ?? Commits.FirstOrDefault();
                }
            }
            Notice = loadNotice;
            // An empty result with no failure notice tells the user whether filters are hiding
            // commits or the history itself is empty.
            if (Commits.Count == 0 && Notice is null)
            {
                var hasActiveFilter = !string.IsNullOrWhiteSpace(TextFilter)
                    || !string.IsNullOrWhiteSpace(PathFilter)
                    || !string.IsNullOrWhiteSpace(FileHistoryPath);
                Notice = Localization.Get(hasActiveFilter ? "HistoryEmptyFiltered" : "HistoryEmpty");
            }
            // Only a fully applied load marks the history as current for this repository set.
            _isStale = false;
            _loadedScopeKey = loadingScopeKey;
            OnPropertyChanged(nameof(ShowLoadingPlaceholder));
        }
        catch (OperationCanceledException)
        {
            // Scope/filters changed while loading.
        }
        catch (Exception ex)
        {
            if (generation == _loadGeneration)
            {
                // The stale flag and loaded scope key are left untouched so a failed load can be retried.
                Notice = ex.Message;
            }
        }
        finally
        {
            // Only the newest load clears the loading flag, so a superseded load never hides the
            // indicator of the load that replaced it.
            if (generation == _loadGeneration)
            {
                IsLoading = false;
                OnPropertyChanged(nameof(ShowLoadingPlaceholder));
            }
            // The field is cleared only if no newer load has replaced it. This load's own source
            // is always disposed.
            if (ReferenceEquals(_loadCancellation, cancellation))
                _loadCancellation = null;
            cancellation.Dispose();
        }
    }
}
