/*
 * Turns the current repository scope into per-repository groups of changed files, keeps each
 * file's commit check state and each group's expansion across rebuilds, and exposes the layout,
 * commit-label and commit-enablement values the view binds to. SetScope bumps a scope generation,
 * cancels amend work, stores the scope and calls Rebuild, then starts the async template, signing
 * and amend loads. Rebuild snapshots the old state, detaches its handlers, recreates the groups
 * from repository snapshots or the amend baseline, restores the selection and restarts line
 * statistics. A file's check state comes from HEAD paths during amend first, then its earlier
 * state, then a default. Selection switches are reverted and confirmed when the worktree diff has
 * unsaved edits.
 */
using System.ComponentModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.ViewModels;

namespace MultiGitGui.App.ViewModels;

public sealed partial class ChangesViewModel : ObservableObject
{
    /// <summary>
    /// Amend baseline data, each keyed by repository path with the platform path comparer; Rebuild
    /// uses the tracked list in place of the snapshot's tracked changes, but only for repositories
    /// also present in _amendBaselineLoaded.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<FileChange>> _amendBaselineTracked = new(PathUtilities.PathComparer);
    private readonly Dictionary<string, string> _amendBaselineRevision = new(PathUtilities.PathComparer);
    private readonly HashSet<string> _amendBaselineLoaded = new(PathUtilities.PathComparer);
    private readonly Dictionary<string, string> _amendBaselineError = new(PathUtilities.PathComparer);
    /// <summary>
    /// HEAD file paths per repository, read by TryHeadInclusion to pre-check the files the amended
    /// commit already contains.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _amendHeadPaths = new(PathUtilities.PathComparer);

    /// <summary>
    /// Starts empty so CanRefresh is false until SetScope supplies repositories.
    /// </summary>
    private RepositoryScope _scope = RepositoryScope.Empty;

    public ChangesViewModel(
        StagingService staging,
        RepositoryOperationsService operations,
        IGitQueryService queries,
        IGitHistoryService history,
        OperationCoordinator coordinator,
        MultiGitGui.App.Services.IDialogService dialogs,
        ILocalizationService localization,
        ISettingsStore settings,
        IRepositoryMetadataSnapshotCache metadata,
        DiffViewModel diff,
        WindowLayoutState layout,
        IDiffToolLauncher diffToolLauncher,
        IShellService shell,
        ITargetedRefresh targeted,
        IRebaseSessionGuard? rebaseGuard = null)
    {
        _staging = staging;
        _operations = operations;
        _queries = queries;
        _history = history;
        _coordinator = coordinator;
        _dialogs = dialogs;
        _metadata = metadata;
        _settings = settings;
        _layout = layout;
        _diffToolLauncher = diffToolLauncher;
        _shell = shell;
        _targeted = targeted;
        _rebaseGuard = rebaseGuard;
        Localization = localization;
        Diff = diff;
        // Initial list visibility and width come from saved UI settings.
        _showFileList = settings.Current.Ui.ShowChangesList;
        _fileListWidth = settings.Current.Ui.ChangesListWidth;
        _layout.PropertyChanged += (_, e) =>
        {
            // A null property name means every property may have changed, so it is handled like a
            // maximize toggle.
            if (e.PropertyName is nameof(WindowLayoutState.IsContentMaximized) or null)
            {
                OnPropertyChanged(nameof(IsContentMaximized));
                NotifyFileListLayout();
                OnPropertyChanged(nameof(EffectiveShowFileList));
                OnPropertyChanged(nameof(ShowFileListExpandRail));
            }
        };
        if (Diff is not null)
        {
            // Both handlers discard the returned tasks, so the reload runs unawaited.
            Diff.OptionsChanged += (_, _) => ReloadDiffPreservingEditsAsync();
            Diff.WorktreeSaved += (_, _) => OnWorktreeSavedAsync();
        }
    }

    public ILocalizationService Localization { get; }

    public DiffViewModel Diff { get; }

    public RangeObservableCollection<RepositoryChangesGroupViewModel> Groups { get; } = new();

    [ObservableProperty]
    private string _commitMessage = string.Empty;

    public bool IsContentMaximized => _layout.IsContentMaximized;

    public bool HasPublishedAmendTarget => AmendPreview.Any(i => i.IsPublished);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAmendWarning))]
    private string _amendWarningText = string.Empty;

    /// <summary>
    /// Shown only in amend mode, either while an inspection runs or once a warning text exists.
    /// </summary>
    public bool ShowAmendWarning => Amend && (IsInspectingAmend || !string.IsNullOrEmpty(AmendWarningText));

    public RangeObservableCollection<AmendInspection> AmendPreview { get; } = new();

    private string _preAmendMessage = string.Empty;

    /// <summary>
    /// Subject is the text before the first CR or LF; for "Fix crash\r\nDetails" the split yields
    /// "Fix crash", length 9, and an empty message yields 0.
    /// </summary>
    public int CommitSubjectLength
        => CommitMessage.Split(['\r', '\n'], 2)[0].Length;

    public bool CommitSubjectTooLong => CommitSubjectLength > 72;

    /// <summary>
    /// Leaves room for the 4-pixel splitter column; with 500 available the maximum is 496, never
    /// below FileListMinWidth, and before any width is measured the fallback is used.
    /// </summary>
    public double MaxFileListWidth => _fileListAvailableWidth > 0
        ? Math.Max(FileListMinWidth, _fileListAvailableWidth - 4)
        : FileListMaxFallbackWidth;

    /// <summary>
    /// The rail offers a way to re-open the hidden list, but not while content is maximized.
    /// </summary>
    public bool ShowFileListExpandRail => !ShowFileList && !_layout.IsContentMaximized;

    public bool EffectiveShowFileList => ShowFileList && !_layout.IsContentMaximized;

    public double EffectiveFileListWidth => EffectiveShowFileList ? FileListWidth : 0.0;

    /// <summary>
    /// Grid track width of the column that hosts the expand rail: Auto while the list is hidden and
    /// the content is not maximized, otherwise a zero column.
    /// </summary>
    public GridLength FileListRailColumnWidth
        => _layout.IsContentMaximized || ShowFileList ? Pixel(0) : GridLength.Auto;

    /// <summary>
    /// Stored width is clamped at render time, so a width saved for a wider window still fits.
    /// </summary>
    public GridLength FileListColumnWidth => EffectiveShowFileList
        ? Pixel(Math.Clamp(FileListWidth, FileListMinWidth, MaxFileListWidth))
        : Pixel(0);

    public GridLength FileListSplitterColumnWidth => EffectiveShowFileList ? Pixel(4) : Pixel(0);

    public static GridLength DiffColumnWidth => new(1, GridUnitType.Star);

    public bool HasAnyChanges => Groups.Any(g => !g.IsEmpty);

    public event EventHandler<string>? HistoryRequested;

    public event EventHandler? WorktreeDiffRevealRequested;

    public string CommitScopeLabel
    {
        get
        {
            // Counts groups with at least one checked tracked or untracked file; only the batch
            // label uses it.
            var count = Groups.Count(g => g.Tracked.Any(c => c.IsChecked) || g.Untracked.Any(c => c.IsChecked));
            return _scope.IsSingleRepository
                ? Localization.Format("CommitScopeSingle", _scope.SingleRepository?.DisplayName ?? string.Empty)
                : Localization.Format("CommitScopeBatch", count);
        }
    }

    /// <summary>
    /// Needs a non-blank message unless amending or keeping original messages, and at least one
    /// checked non-conflicted file unless amending or empty commits are allowed.
    /// </summary>
    public bool CanCommit => !IsBusy
        && (CommitMessage.Trim().Length > 0 || Amend || KeepOriginalMessages)
        && (Groups.SelectMany(g => g.All).Any(c => c.IsChecked && !c.IsConflicted) || Amend || AllowEmpty);
    public bool HasSelection => SelectedChange is not null;

    public void SetScope(RepositoryScope scope)
    {
        // Raising the generation makes IsCurrentAmendInspection reject results from inspections
        // started for the previous scope.
        _scopeGeneration++;
        CancelAmendInspection();
        CancelAmendBaseline();
        _scope = scope;
        AmendPreview.Clear();
        AmendWarningText = string.Empty;
        OnPropertyChanged(nameof(ShowAmendWarning));
        OnPropertyChanged(nameof(HasPublishedAmendTarget));
        Rebuild();
        if (Amend)
        {
            // Set after Rebuild so the rebuilt state becomes the pre-amend snapshot, and the flag
            // lets the next Rebuild, once the baseline arrives, apply HEAD inclusion.
            _preAmendInclusion = CaptureCommitInclusion();
            _applyHeadInclusion = true;
        }
        RefreshCommand.NotifyCanExecuteChanged();
        // These loads are started without awaiting, so SetScope returns before they finish.
        LoadCommitTemplateAsync();
        LoadGpgSignDefaultAsync();
        if (Amend)
        {
            RefreshAmendPreviewAsync();
            LoadAmendBaselineAsync();
        }
    }

    private bool CanRefresh => _scope.Repositories.Count > 0 && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshAsync() => RunBusyAsync(RefreshCoreAsync);

    private async Task RefreshCoreAsync()
    {
        // The user may decline leaving unsaved worktree edits, which cancels the whole refresh.
        if (!await ConfirmLeaveWorktreeEditsAsync())
        {
            return;
        }

        var repositoriesToRefresh = _scope.Repositories
            .Select(repository => repository.RepositoryPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToList();
        if (repositoriesToRefresh.Count == 0)
        {
            return;
        }

        // Runs a targeted refresh over the scope's non-blank repository paths with no
        // cancellation, then rebuilds from the updated snapshots.
        await _targeted.RunAsync(repositoriesToRefresh, CancellationToken.None);
        Rebuild();
        if (Amend)
        {
            // Reloads the amend baseline after the rebuild so tracked entries match the refreshed
            // state.
            await LoadAmendBaselineAsync();
        }
    }

    private void NotifyCommitCanExecute()
    {
        OnPropertyChanged(nameof(CanCommit));
        CommitCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// An inspection result counts only if its scope generation is still current, its token source
    /// is still the active one and it was not cancelled.
    /// </summary>
    private bool IsCurrentAmendInspection(
        CancellationTokenSource cancellation,
        long generation) => generation == _scopeGeneration
                                                               && ReferenceEquals(_amendCancellation, cancellation)
                                                               && !cancellation.IsCancellationRequested;

    private void EndAmendInspection(CancellationTokenSource cancellation, long generation)
    {
        // A stale inspection must not clear or dispose the source or busy flag belonging to a
        // newer one.
        if (!ReferenceEquals(_amendCancellation, cancellation) ||
            generation != _scopeGeneration)
        {
            return;
        }

        _amendCancellation = null;
        cancellation.Dispose();
        IsInspectingAmend = false;
    }

    private void CancelAmendInspection()
    {
        // The field is cleared before cancelling so any completion racing with this sees itself as
        // no longer current.
        var active = _amendCancellation;
        _amendCancellation = null;
        active?.Cancel();
        active?.Dispose();
        IsInspectingAmend = false;
    }

    /// <summary>
    /// Maps repository path to file path to check state; conflicted files are left out, so their
    /// state is never captured here.
    /// </summary>
    private Dictionary<string, Dictionary<string, bool>> CaptureCommitInclusion()
    {
        var snapshot = new Dictionary<string, Dictionary<string, bool>>(PathUtilities.PathComparer);
        foreach (var group in Groups)
        {
            var perPath = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var change in group.All.Where(c => !c.IsConflicted))
            {
                perPath[change.Path] = change.IsChecked;
            }
            snapshot[group.Repository.RepositoryPath] = perPath;
        }
        return snapshot;
    }

    private bool TryHeadInclusion(string repositoryPath, FileChange change, out bool isChecked)
    {
        isChecked = false;
        // Reports no answer unless HEAD inclusion is armed and HEAD paths are loaded for this
        // repository.
        if (!_applyHeadInclusion || !_amendHeadPaths.TryGetValue(repositoryPath, out var paths))
        {
            return false;
        }
        // Renamed files match by either path; a file renamed from a.cs to b.cs is checked when
        // HEAD contains a.cs.
        isChecked = paths.Contains(change.Path) || (change.OriginalPath is { Length: > 0 } original && paths.Contains(original));
        return true;
    }

    /// <summary>
    /// Precedence is HEAD inclusion, then the earlier state of the same path, then defaultChecked,
    /// which is true for tracked and false for untracked files.
    /// </summary>
    private bool ResolveInclusionChecked(
        string repositoryPath,
        FileChange change,
        Dictionary<string, bool>? previousForRepo,
        bool defaultChecked)
    {
        if (TryHeadInclusion(repositoryPath, change, out var fromHead))
        {
            return fromHead;
        }
        if (previousForRepo is not null && previousForRepo.TryGetValue(change.Path, out var previous))
        {
            return previous;
        }
        return defaultChecked;
    }

    private void SnapshotPreAmendUi()
    {
        // Message and check states are saved so leaving amend mode can bring back what the user
        // had before.
        _hasPreAmendUiSnapshot = true;
        _preAmendMessage = CommitMessage;
        _preAmendInclusion = CaptureCommitInclusion();
    }

    private void RestorePreAmendUi()
    {
        if (!_hasPreAmendUiSnapshot)
        {
            return;
        }

        CommitMessage = _preAmendMessage;
        // The saved states are not applied here; the next Rebuild consumes them instead of
        // capturing the current ones.
        _pendingInclusionRestore = _preAmendInclusion;
        DiscardPreAmendUiSnapshot();
    }

    private void DiscardPreAmendUiSnapshot()
    {
        _hasPreAmendUiSnapshot = false;
        _preAmendMessage = string.Empty;
        _preAmendInclusion = null;
        // Also disarms HEAD inclusion so a later rebuild does not re-check HEAD files.
        _applyHeadInclusion = false;
    }

    public void Rebuild()
    {
        var expansion = Groups.ToDictionary(
            g => g.Repository.RepositoryPath,
            g => g.IsExpanded,
            PathUtilities.PathComparer);

        // A pending restore wins over the live state and is cleared so it applies to a single
        // rebuild only.
        var preserved = _pendingInclusionRestore ?? CaptureCommitInclusion();
        _pendingInclusionRestore = null;

        foreach (var group in Groups)
        {
            foreach (var change in group.All)
            {
                // Old view models are detached before being dropped so their later changes no
                // longer recount the groups.
                change.PropertyChanged -= OnFileIsCheckedChanged;
            }
        }

        Groups.Clear();
        var built = new List<RepositoryChangesGroupViewModel>();
        foreach (var item in _scope.Repositories)
        {
            // Repositories without a snapshot or with a faulted one produce no group.
            if (item.Snapshot is not { IsFaulted: false } snapshot)
            {
                continue;
            }

            var foldedChanges = CommitChangeList.Fold(snapshot.Changes);

            var group = new RepositoryChangesGroupViewModel
            {
                Repository = item,
                ViewRepoInDiffToolCommand = ViewRepoInDiffToolCommand
            };
            var tracked = new List<FileChangeViewModel>();
            var unstaged = new List<FileChangeViewModel>();
            var conflicts = new List<FileChangeViewModel>();
            preserved.TryGetValue(item.RepositoryPath, out var previousForRepo);
            // In amend mode with a loaded baseline, tracked entries come from the baseline instead
            // of the snapshot.
            var baseline = Amend && _amendBaselineLoaded.Contains(item.RepositoryPath)
                ? _amendBaselineTracked.GetValueOrDefault(item.RepositoryPath)
                : null;
            // Built from the unfolded snapshot: paths with staged or unstaged changes; baseline
            // files outside this set get HasPorcelainDelta false and are left out of
            // GetCommitInclusionByRepository.
            var headPathSet = new HashSet<string>(
                snapshot.Changes.Where(c => c.Area is ChangeArea.Staged or ChangeArea.Unstaged).Select(c => c.Path),
                StringComparer.Ordinal);

            // Conflicted paths are collected first so baseline entries for the same paths are
            // skipped below.
            var conflictedPaths = new HashSet<string>(StringComparer.Ordinal);
            foreach (var change in foldedChanges)
            {
                if (change.Area == ChangeArea.Conflicted)
                {
                    conflictedPaths.Add(change.Path);
                }
            }

            foreach (var change in foldedChanges)
            {
                if (change.Area is not ChangeArea.Conflicted and not ChangeArea.Untracked)
                {
                    continue;
                }

                // Conflicted files ignore HEAD inclusion and default to unchecked; untracked files
                // go through the normal precedence with an unchecked default.
                var isChecked = change.Area is ChangeArea.Conflicted
                    ? previousForRepo?.GetValueOrDefault(change.Path) ?? false
                    : ResolveInclusionChecked(item.RepositoryPath, change, previousForRepo, defaultChecked: false);

                var vm = new FileChangeViewModel
                {
                    Change = change,
                    Repository = item,
                    IsChecked = isChecked,
                    HasPorcelainDelta = true
                };
                vm.PropertyChanged += OnFileIsCheckedChanged;
                if (change.Area == ChangeArea.Conflicted)
                {
                    conflicts.Add(vm);
                }
                else if (change.Area == ChangeArea.Untracked)
                {
                    unstaged.Add(vm);
                }
            }

            if (baseline is not null)
            {
                // Baseline entries may cover files with no current worktree change, such as files
                // changed only by the commit being amended.
                foreach (var change in baseline)
                {
                    if (conflictedPaths.Contains(change.Path))
                    {
                        continue;
                    }

                    var isChecked = ResolveInclusionChecked(item.RepositoryPath, change, previousForRepo, defaultChecked: true);

                    var hasDelta = headPathSet.Contains(change.Path);
                    var vm = new FileChangeViewModel
                    {
                        Change = change,
                        Repository = item,
                        IsChecked = isChecked,
                        HasPorcelainDelta = hasDelta
                    };
                    vm.PropertyChanged += OnFileIsCheckedChanged;
                    tracked.Add(vm);
                }
            }
            else
            {
                // Without a baseline, every folded change that is neither conflicted nor untracked
                // becomes a tracked entry.
                foreach (var change in foldedChanges)
                {
                    if (change.Area is ChangeArea.Conflicted or ChangeArea.Untracked)
                    {
                        continue;
                    }

                    var isChecked = ResolveInclusionChecked(item.RepositoryPath, change, previousForRepo, defaultChecked: true);

                    var vm = new FileChangeViewModel
                    {
                        Change = change,
                        Repository = item,
                        IsChecked = isChecked,
                        HasPorcelainDelta = true
                    };
                    vm.PropertyChanged += OnFileIsCheckedChanged;
                    tracked.Add(vm);
                }
            }

            group.Tracked.AddRange(tracked);
            group.Untracked.AddRange(unstaged);
            group.Conflicts.AddRange(conflicts);

            // Empty groups are dropped; the others get back their previous expansion by repository
            // path.
            if (!group.IsEmpty)
            {
                if (expansion.TryGetValue(item.RepositoryPath, out var wasExpanded))
                {
                    group.IsExpanded = wasExpanded;
                }
                group.RaiseCounts();
                built.Add(group);
            }
        }

        Groups.AddRange(built);

        // HEAD inclusion is applied by a single rebuild only.
        _applyHeadInclusion = false;
        OnPropertyChanged(nameof(HasAnyChanges));
        OnPropertyChanged(nameof(CommitScopeLabel));
        NotifyCommitCanExecute();
        SelectAllInclusionCommand.NotifyCanExecuteChanged();
        SelectNoneInclusionCommand.NotifyCanExecuteChanged();
        DiscardSelectedCommand.NotifyCanExecuteChanged();
        RestoreSelection();
        // Any earlier line statistics load is cancelled so it cannot write into the replaced view
        // models.
        _lineStatsCts?.Cancel();
        _lineStatsCts?.Dispose();
        var statsCancel = new CancellationTokenSource();
        _lineStatsCts = statsCancel;
        _ = LoadLineStatsAsync(statsCancel.Token);
    }

    private void OnFileIsCheckedChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only check-state changes affect counts, the scope label and command availability.
        if (e.PropertyName != nameof(FileChangeViewModel.IsChecked))
        {
            return;
        }
        foreach (var group in Groups)
        {
            group.RaiseCounts();
        }
        OnPropertyChanged(nameof(CommitScopeLabel));
        NotifyCommitCanExecute();
        SelectAllInclusionCommand.NotifyCanExecuteChanged();
        SelectNoneInclusionCommand.NotifyCanExecuteChanged();
        DiscardSelectedCommand.NotifyCanExecuteChanged();
    }

    private void RestoreSelection()
    {
        if (SelectedChange is null)
        {
            return;
        }

        // Finds the rebuilt view model with the same repository path and file path as the current
        // selection.
        var match = Groups
            .SelectMany(g => g.All)
            .FirstOrDefault(c =>
                PathUtilities.PathComparer.Equals(c.Repository.RepositoryPath, SelectedChange?.Repository.RepositoryPath!)
                && c.Path == SelectedChange?.Path);

        // When the selected file disappeared but the diff has unsaved edits, the old selection and
        // diff are kept.
        if (match is null && Diff?.HasUnsavedWorktreeEdits == true)
        {
            return;
        }

        // When IsSameChange holds and edits are unsaved, the new instance is swapped in with
        // change handling suppressed so the diff and its edits are not reloaded.
        if (IsSameChange(SelectedChange, match) && Diff?.HasUnsavedWorktreeEdits == true)
        {
            _suppressSelectionChange = true;
            SelectedChange = match;
            _suppressSelectionChange = false;
            return;
        }

        SelectedChange = match;
        if (match is null)
        {
            // The selected file disappeared, so the diff pane is emptied.
            Diff.Clear();
        }
    }

    private async Task SwitchSelectionAfterConfirmAsync(
        FileChangeViewModel? oldValue,
        FileChangeViewModel? newValue)
    {
        // The selection is first put back to the old value so the view shows it while the user is
        // asked to confirm.
        _suppressSelectionChange = true;
        SelectedChange = oldValue;
        _suppressSelectionChange = false;
        if (!await ConfirmLeaveWorktreeEditsAsync())
        {
            return;
        }

        _suppressSelectionChange = true;
        // Applied with change handling suppressed, and the diff is then loaded here directly.
        SelectedChange = newValue;
        _suppressSelectionChange = false;
        await LoadDiffAsync(newValue);
    }

    private async Task LoadDiffAsync(FileChangeViewModel? change, bool preserveScroll = false)
    {
        // Cancelling the previous load means only the latest selection's diff can reach the view.
        _diffCancellation?.Cancel();
        _diffCancellation?.Dispose();
        if (change is null)
        {
            _diffCancellation = null;
            Diff.Clear();
            return;
        }

        var cancellation = new CancellationTokenSource();
        _diffCancellation = cancellation;

        try
        {
            Diff.IsBusy = true;
            var scope = WorktreeScopeFor(change);
            var fromRevision = WorktreeFromRevisionFor(change);
            var document = await LoadWorktreeDiffDocumentAsync(
                change,
                fromRevision);
            // Checked after each await because a newer selection may have cancelled this load in
            // the meantime.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            var (edit, readOnlyReason) = await TryCreateWorktreeEditAsync(change, fromRevision, cancellation.Token);
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            Diff.Show(document, new DiffLoadContext
            {
                RepositoryPath = change.Repository.RepositoryPath,
                Scope = scope,
                WorktreeEdit = edit,
                WorktreeReadOnlyReason = readOnlyReason
            });

            // The reveal event fires only for editable worktree diffs and not when the scroll
            // position must be kept.
            if (edit is not null && !preserveScroll)
            {
                WorktreeDiffRevealRequested?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Failures other than cancellation appear as a notice in the diff pane; the busy flag
            // is cleared in every case.
            Diff.ShowNotice(ex.Message);
        }
        finally
        {
            Diff.IsBusy = false;
        }
    }

    /// <summary>
    /// Finds the matching hunk in a reloaded file by its old and new start lines, falling back to
    /// an equal header.
    /// </summary>
    private static DiffHunk? MatchHunk(DiffFile file, DiffHunk selected) =>
        file.Hunks.FirstOrDefault(h => h.OldStart == selected.OldStart && h.NewStart == selected.NewStart)
        ?? file.Hunks.FirstOrDefault(h => h.Header == selected.Header);

    public IReadOnlyDictionary<string, IReadOnlyList<FileChange>> GetCommitInclusionByRepository()
    {
        var map = new Dictionary<string, IReadOnlyList<FileChange>>(PathUtilities.PathComparer);
        foreach (var group in Groups)
        {
            // A file is committed only if checked, not conflicted and carrying a porcelain delta;
            // repositories with no such file are left out of the map.
            var included = group.All
                .Where(c => c.IsChecked && !c.IsConflicted && c.HasPorcelainDelta)
                .Select(c => c.Change)
                .ToList();
            if (included.Count > 0)
            {
                map[group.Repository.RepositoryPath] = included;
            }
        }
        return map;
    }
}
