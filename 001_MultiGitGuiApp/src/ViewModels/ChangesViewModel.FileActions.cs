using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.ViewModels;
using MultiGitGui.Ui.Localization;
using System.IO;
using Avalonia.Controls;

namespace MultiGitGui.App.ViewModels;

/// <summary>
/// The Changes workspace: per-repository Staged/Unstaged/Untracked/Conflicts groups plus the
/// single shared diff preview.
/// </summary>
public sealed partial class ChangesViewModel : ObservableObject
{
    /// <summary>
    /// Collects the checked, non-conflicted paths of every change, grouped by repository and in
    /// ordinal order, for the per-repository partial-commit include set. Conflicted files can't
    /// participate in a commit, so checking one is treated as unchecked here. Repositories
    /// without checked paths are left out; every checked change in every loaded group counts.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> GetCommitInclusionPathsByRepository()
    {
        // Repository keys use the path comparer, so differently cased or formatted paths for one
        // repository share an entry.
        var result = new Dictionary<string, IReadOnlyList<string>>(PathUtilities.PathComparer);
        foreach (var group in Groups)
        {
            // Duplicate paths in a group collapse to one. Ordinal ordering keeps the include set
            // stable between calls.
            var paths = group.All
                .Where(change => change.IsChecked && !change.IsConflicted)
                .Select(change => change.Path)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(path => path, StringComparer.Ordinal)
                .ToList();
            if (paths.Count > 0)
            {
                result[group.Repository.RepositoryPath] = paths;
            }
        }

        return result;
    }

    /// <summary>
    /// Select All is enabled only while some non-conflicted row is unchecked, since conflicted rows
    /// are never checked by it.
    /// </summary>
    private bool CanSelectAllInclusion => Groups.SelectMany(g => g.All).Any(c => !c.IsChecked && !c.IsConflicted);

    /// <summary>
    /// Select None also counts checked conflicted rows, so it can clear them.
    /// </summary>
    private bool CanSelectNoneInclusion => Groups.SelectMany(g => g.All).Any(c => c.IsChecked);

    /// <summary>
    /// Discard ignores conflicted rows, matching DiscardRowAsync.
    /// </summary>
    private bool CanDiscardSelected => Groups.SelectMany(g => g.All).Any(c => c.IsChecked && !c.IsConflicted);

    [RelayCommand(CanExecute = nameof(CanSelectAllInclusion))]
    private void SelectAllInclusion()
    {
        foreach (var change in Groups.SelectMany(g => g.All).Where(c => !c.IsConflicted))
        {
            change.IsChecked = true;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSelectNoneInclusion))]
    private void SelectNoneInclusion()
    {
        foreach (var change in Groups.SelectMany(g => g.All).Where(c => c.IsChecked))
        {
            change.IsChecked = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanDiscardSelected))]
    private Task DiscardSelectedAsync() => DiscardSelectedCommandImpl();

    [RelayCommand]
    private async Task DiscardRowAsync(FileChangeViewModel? row)
    {
        // Conflicted rows must be resolved, not discarded.
        if (row is null || row.IsConflicted) return;
        if (_settings.Current.Ui.ConfirmDestructiveOperations)
        {
            var message = row.DisplayPath;
            if (!await _dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("DiscardFile"),
                Message = message,
                Warning = Localization.Get("CleanWarning"),
                AffectedRepositories = [row.Repository.DisplayName],
                ConfirmLabel = Localization.Get("DiscardFile"),
                IsDestructive = true
            }))
            {
                return;
            }
        }

        var changesByRepo = new Dictionary<RepositoryStatusViewModel, IReadOnlyList<FileChange>>
        {
            [row.Repository] = new[] { row.Change }
        };
        await RunPerRepositoryAsync(
            "Discard changes",
            changesByRepo,
            (repository, changes, token) =>
                Amend && _amendBaselineRevision.TryGetValue(repository, out var baseline)
                    ? _staging.DiscardAsync(repository, changes, baseline, token)
                    : _staging.DiscardAsync(repository, changes, token),
            targetedRefresh: true);
    }

    private bool CanDiscardRow(FileChangeViewModel? row) => row is not null && !row.IsConflicted;

    private async Task LoadLineStatsAsync(CancellationToken token)
    {
        // Snapshot, so changes to Groups during the awaits don't affect this pass.
        var groupsToLoad = Groups.ToList();
        if (groupsToLoad.Count == 0)
        {
            return;
        }

        // Line stats only need parallelism for wall-clock speed; cap concurrency so
        // many-repo workspaces do not spawn unbounded git processes at once.
        var semaphore = new SemaphoreSlim(4);
        var tasks = new List<Task>();
        try
        {
            foreach (var group in groupsToLoad)
            {
                // Checked per group so cancellation stops starting new loads; loads already
                // started see the token themselves.
                token.ThrowIfCancellationRequested();
                tasks.Add(LoadGroupLineStatsAsync(group, semaphore, token));
            }

            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException)
        {
            // Caller checks token for staleness; partial diff stats are harmless on cancel.
        }
    }

    /// <summary>
    /// Checked rows are filtered by the predicate before the fallback, so if rows are checked but
    /// none match (e.g. only tracked files checked for Add to .gitignore), the previewed row is
    /// used instead. With nothing usable the result is empty.
    /// </summary>
    private Dictionary<RepositoryStatusViewModel, IReadOnlyList<FileChange>> Collect(Func<FileChangeViewModel, bool> predicate)
    {
        var checked_ = Groups
            .SelectMany(g => g.All)
            .Where(c => c.IsChecked)
            .Where(predicate)
            .ToList();
        if (checked_.Count == 0)
        {
            // Nothing checked: fall back to the change the diff preview is showing.
            var selected = SelectedChange;
            if (selected is not null && predicate(selected))
            {
                checked_.Add(selected);
            }
        }

        return checked_
            .GroupBy(c => c.Repository)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<FileChange>)g.Select(c => c.Change).ToList());
    }

    // ----- change events -----

    public void OnStateChangedBatch(IReadOnlyList<string> repositoryPaths)
    {
        // Debounced already; any change in our scope means the lists may have moved.
        if (repositoryPaths.Any(path => _scope.Repositories.Any(r =>
                PathUtilities.PathComparer.Equals(r.RepositoryPath, path))))
        {
            // Only repositories in this view's scope trigger a rebuild.
            Rebuild();
        }
    }

    // ----- file list layout -----

    [RelayCommand]
    private void ToggleFileList()
    {
        _settings.Update(s => s.Ui.ShowChangesList = !s.Ui.ShowChangesList);
    }
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void ShowFileHistory()
    {
        var change = SelectedChange;
        // Rows without a path don't raise a history request.
        if (change?.Path is { Length: > 0 })
        {
            HistoryRequested?.Invoke(this, change.Path);
        }
    }
    private bool CanOpenWithSystem(FileChangeViewModel? row)
        => row?.Change is { Kind: not ChangeKind.Deleted } && !string.IsNullOrEmpty(row.Path);

    /// <summary>Opens the row file with the OS default application; selection drives the arg.</summary>
    [RelayCommand(CanExecute = nameof(CanOpenWithSystem))]
    private void OpenWithSystem(FileChangeViewModel? row)
    {
        row ??= SelectedChange;
        // Repeats the CanExecute checks because the row may come from the selection, and deleted
        // files have nothing to open.
        if (row?.Change is not { Kind: not ChangeKind.Deleted } || string.IsNullOrEmpty(row.Path) ||
            string.IsNullOrEmpty(row.Repository.RepositoryPath))
        {
            return;
        }

        var absolute = Path.Combine(row.Repository.RepositoryPath, row.Path);
        _shell.OpenWithDefaultApp(absolute);
    }

    /// <summary>
    /// Unlike CanOpenWithSystem, this falls back to the selection and allows deleted files.
    /// </summary>
    private bool CanOpenFolder(FileChangeViewModel? row) => !string.IsNullOrEmpty((row ?? SelectedChange)?.Path);

    /// <summary>Reveals the row file in the OS file manager, or the containing folder for deleted files.</summary>
    [RelayCommand(CanExecute = nameof(CanOpenFolder))]
    private void OpenFolder(FileChangeViewModel? row)
    {
        row ??= SelectedChange;
        if (row is null || string.IsNullOrEmpty(row.Path) || string.IsNullOrEmpty(row.Repository.RepositoryPath))
        {
            return;
        }

        var absolute = Path.Combine(row.Repository.RepositoryPath, row.Path);
        // A deleted file has nothing on disk to reveal, so its folder is shown. If no directory
        // can be derived, the repository root is shown.
        var path = row.Change.Kind == ChangeKind.Deleted
            ? (Path.GetDirectoryName(absolute) is { Length: > 0 } directory ? directory : row.Repository.RepositoryPath)
            : absolute;

        _shell.RevealInFileManager(path);
    }

    public void PersistFileListWidth(double width)
    {
        // Example: 123.6 rounds to 124, then is clamped to [FileListMinWidth, MaxFileListWidth].
        // The view always takes the clamped value; settings are written only on a real change.
        var clamped = Math.Clamp(Math.Round(width), FileListMinWidth, MaxFileListWidth);
        FileListWidth = clamped;
        if (Math.Abs(_settings.Current.Ui.ChangesListWidth - clamped) < 1)
        {
            return;
        }

        _settings.Update(settings => settings.Ui.ChangesListWidth = clamped);
    }

    public void UpdateFileListAvailableWidth(double width)
    {
        // Non-positive widths and changes under half a pixel are ignored, so layout passes that
        // report the same size don't re-raise layout notifications.
        if (width <= 0 || Math.Abs(_fileListAvailableWidth - width) < 0.5)
        {
            return;
        }

        _fileListAvailableWidth = width;
        NotifyFileListLayout();
    }

    /// <summary>
    /// Keeps FileListWidth aligned with the grid cell after star reflow (e.g. maximize) so
    /// narrowing the window does not push the right edge off-screen.
    /// </summary>
    public void SyncFileListWidthFromActual(double actualWidth)
    {
        // A width above the maximum is left alone rather than synced.
        if (!ShowFileList || actualWidth <= 0 || FileListWidth > MaxFileListWidth)
        {
            return;
        }

        // Widths are whole pixels: an actual width of 412.4 becomes 412, and nothing changes if
        // FileListWidth is already 412.
        var rounded = Math.Round(actualWidth);
        if (Math.Abs(FileListWidth - rounded) < 1)
        {
            return;
        }

        FileListWidth = rounded;
        // Settings are written only when the stored width differs by at least one pixel.
        if (Math.Abs(_settings.Current.Ui.ChangesListWidth - rounded) < 1)
        {
            return;
        }

        _settings.Update(settings => settings.Ui.ChangesListWidth = rounded);
    }

    public event EventHandler? FileListLayoutChanged;

    private void NotifyFileListLayout()
    {
        OnPropertyChanged(nameof(EffectiveFileListWidth));
        OnPropertyChanged(nameof(FileListRailColumnWidth));
        OnPropertyChanged(nameof(FileListColumnWidth));
        OnPropertyChanged(nameof(FileListSplitterColumnWidth));
        OnPropertyChanged(nameof(DiffColumnWidth));
        // Raised after the column properties so listeners see the updated widths.
        FileListLayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Avalonia's GridLength rejects negative values, so computed widths are floored at zero.
    /// </summary>
    private static GridLength Pixel(double value) => new(Math.Max(0, value), GridUnitType.Pixel);

    [RelayCommand]
    private async Task AddToGitignoreAsync()
    {
        var untracked = Collect(c => c.IsUntracked);
        await RunPerRepositoryAsync(
            "Add to .gitignore",
            untracked,
            (repository, changes, token) => _staging.AddToGitignoreAsync(
                repository,
                changes.Select(c => c.Path).ToList(),
                token),
            targetedRefresh: true);
    }

    /// <summary>
    /// Discards the preview's selected hunks — gated on the same confirm setting as
    /// discarding a file.
    /// </summary>
    [RelayCommand]
    private async Task DiscardHunkAsync()
    {
        if (SelectedChange is null)
        {
            return;
        }

        // Both the worktree-edit check and the destructive confirm must pass; declining either
        // stops. alreadyConfirmed reflects this below.
        if (!await ConfirmLeaveWorktreeEditsAsync())
        {
            return;
        }

        if (_settings.Current.Ui.ConfirmDestructiveOperations)
        {
            if (!await _dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("DiscardHunk"),
                Message = SelectedChange.DisplayPath,
                Warning = Localization.Get("CleanWarning"),
                AffectedRepositories = [SelectedChange.Repository.DisplayName],
                ConfirmLabel = Localization.Get("DiscardHunk"),
                IsDestructive = true
            }))
            {
                return;
            }
        }

        await ApplyHunkAsync(
            Localization.Get("DiscardHunk"),
            applyHunks: (path, file, hunks, token) =>
                _staging.DiscardHunksAsync(path, file, hunks, token),
            applyLines: (path, file, hunk, lines, token) =>
                _staging.DiscardLinesAsync(path, file, hunk, lines, token),
            staged: false,
            alreadyConfirmed: true);
    }

    /// <summary>Discards only the selected add/delete lines of the preview's hunks.</summary>
    [RelayCommand]
    private async Task DiscardLinesAsync()
    {
        if (SelectedChange is null)
        {
            return;
        }

        if (!await ConfirmLeaveWorktreeEditsAsync())
        {
            return;
        }

        if (_settings.Current.Ui.ConfirmDestructiveOperations)
        {
            if (!await _dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("WorktreeDiscardLines"),
                Message = SelectedChange.DisplayPath,
                Warning = Localization.Get("CleanWarning"),
                AffectedRepositories = [SelectedChange.Repository.DisplayName],
                ConfirmLabel = Localization.Get("WorktreeDiscardLines"),
                IsDestructive = true
            }))
            {
                return;
            }
        }

        await ApplyHunkAsync(
            Localization.Get("WorktreeDiscardLines"),
            applyHunks: (path, file, hunks, token) =>
                _staging.DiscardHunksAsync(path, file, hunks, token),
            applyLines: (path, file, hunk, lines, token) =>
                _staging.DiscardLinesAsync(path, file, hunk, lines, token),
            staged: false,
            alreadyConfirmed: true,
            linesOnly: true);
    }

    /// <summary>Stages the preview's selected hunks, or its selected lines when there are any.</summary>
    [RelayCommand]
    private Task StageHunkAsync() => ApplyHunkAsync(
        Localization.Get("StageHunk"),
        applyHunks: _staging.StageHunksAsync,
        applyLines: _staging.StageLinesAsync,
        staged: true);

    /// <summary>
    /// Unstages the preview's selected hunks or lines. The preview diffs HEAD against the work
    /// tree, so the selection is looked up in the HEAD-to-index diff the reverse apply must fit:
    /// hunks by their start lines, lines by kind and text in the staged hunk over the same HEAD lines.
    /// </summary>
    [RelayCommand]
    private Task UnstageHunkAsync() => ApplyHunkAsync(
        Localization.Get("UnstageHunk"),
        applyHunks: async (path, file, hunks, token) =>
        {
            var staged = await StagedSideAsync(path, file, token);
            return await _staging.UnstageHunksAsync(path, staged, hunks.Select(h => MatchHunk(staged, h) ?? h).ToList(), token);
        },
        applyLines: async (path, file, hunk, lines, token) =>
        {
            var staged = await StagedSideAsync(path, file, token);
            var wanted = lines.Select(i => (hunk.Lines[i].Kind, hunk.Lines[i].Text)).ToHashSet();
            var match = staged.Hunks.FirstOrDefault(h =>
                h.OldStart <= hunk.OldStart + hunk.OldCount && hunk.OldStart <= h.OldStart + h.OldCount) ?? hunk;
            var indices = Enumerable.Range(0, match.Lines.Length)
                .Where(i => match.Lines[i].Kind != DiffLineKind.Context && wanted.Contains((match.Lines[i].Kind, match.Lines[i].Text)))
                .ToHashSet();
            return await _staging.UnstageLinesAsync(path, staged, match, indices, token);
        },
        staged: true);

    /// <summary>
    /// The file's HEAD-to-index diff; the preview's own file when nothing of it is staged (git
    /// then refuses the apply).
    /// </summary>
    private async Task<DiffFile> StagedSideAsync(string repositoryPath, DiffFile file, CancellationToken token)
        => (await _staging.GetPatchSourceAsync(repositoryPath, file.Path, staged: true, token)).Files.FirstOrDefault() ?? file;

    private async Task ApplyHunkAsync(
        string operationName,
        Func<string, DiffFile, IReadOnlyList<DiffHunk>, CancellationToken, Task<GitCommandResult>> applyHunks,
        Func<string, DiffFile, DiffHunk, ISet<int>, CancellationToken, Task<GitCommandResult>> applyLines,
        bool staged,
        bool alreadyConfirmed = false,
        bool linesOnly = false)
    {
        if (SelectedChange is null)
        {
            return;
        }

        var change = SelectedChange;
        var lineSelection = Diff.GetSelectedLines();
        var hunkSelection = Diff.GetSelectedHunks();
        // Hunk mode needs a line or hunk selection; lines-only mode needs a line selection.
        // Otherwise nothing is applied.
        if (lineSelection is null && (linesOnly || hunkSelection is null))
        {
            await _dialogs.ShowMessageAsync(operationName, Localization.Get("DiffNoPreview"));
            return;
        }

        if (await _coordinator.RunSingleAsync(
                operationName,
                async token =>
                {
                    // A line selection wins over a hunk selection when both exist.
                    if (lineSelection is { } selectedLines)
                    {
                        return await applyLines(change.Repository.RepositoryPath, selectedLines.file, selectedLines.hunk, selectedLines.indices, token);
                    }

                    return await applyHunks(change.Repository.RepositoryPath, hunkSelection!.Value.file, hunkSelection.Value.hunks, token);
                },
                // Staging rewrites the index, not tracked files in the work tree — an open
                // preview editor is still safe for that path.
                staged ? null : [change.Repository.RepositoryPath]))
        {
            // Runs only when the coordinator returns true. The selection points into the diff that
            // was just applied, so it is cleared before the rebuild and the preview reload.
            Diff.ClearSelection();
            Rebuild();
            await LoadDiffAsync(SelectedChange, preserveScroll: true);
        }
    }

    [RelayCommand]
    private async Task OpenMergeEditorAsync(FileChangeViewModel? change)
    {
        change ??= SelectedChange;
        if (change is not { IsConflicted: true })
        {
            return;
        }

        var repositoryPath = change.Repository.RepositoryPath;
        // The repository is refreshed when the merge tool exits, since it may have changed the
        // file.
        var error = await _diffToolLauncher.LaunchMergeAsync(repositoryPath, change.Path, () => RefreshAfterExternalToolAsync(repositoryPath));
        if (error is not null)
        {
            await _dialogs.ShowMessageAsync(Localization.Get("ConflictMergeEditor"), error);
        }
    }

    /// <summary>
    /// Opens the selected repository's whole working tree in the configured git diff tool.
    /// </summary>
    [RelayCommand]
    private async Task ViewRepoInDiffToolAsync(RepositoryStatusViewModel? repository)
    {
        if (repository is null)
        {
            return;
        }

        var error = _diffToolLauncher.LaunchRepoDiff(repository.RepositoryPath);
        if (error is not null)
        {
            await _dialogs.ShowMessageAsync(Localization.Get("DiffToolViewRepoChanges"), error);
        }
    }

    /// <summary>
    /// Opens the selected change (or the preview's selected file) in the external diff tool,
    /// comparing the change's HEAD side against its working-tree side. Untracked changes diff
    /// against an empty side; otherwise, when Amend is on and the row is tracked, HEAD is
    /// replaced with the cached amend baseline (so the diff matches the amend preview).
    /// Conflicted changes open the merge editor instead.
    /// </summary>
    [RelayCommand]
    private async Task OpenInDiffToolAsync(FileChangeViewModel? change)
    {
        change ??= SelectedChange;
        if (change is null)
        {
            return;
        }

        // Conflicted files have no single HEAD/working-tree pair to compare.
        if (change.IsConflicted)
        {
            await OpenMergeEditorAsync(change);
            return;
        }

        string? leftRevision;
        string leftLabel, rightLabel, rightPath;
        // Untracked files have no committed side, so the left revision is null.
        if (change.Area == ChangeArea.Untracked)
        {
            leftRevision = null; // empty side, nothing to compare against yet
            leftLabel = Localization.Get("DiffToolSideEmpty");
        }
        else if (Amend && change.IsTracked &&
            _amendBaselineRevision.TryGetValue(change.Repository.RepositoryPath, out var amendBaseline))
        {
            leftRevision = amendBaseline;
            // Commit hashes are 40 hex chars — show the short form.
            leftLabel = amendBaseline.Length >= 7 ? amendBaseline[..7] : amendBaseline;
        }
        else
        {
            leftRevision = "HEAD";
            leftLabel = Localization.Get("DiffToolSideHead");
        }

        rightLabel = Localization.Get("DiffToolSideWorkingTree");
        // For entries with an original path, that path is the working-tree side and the current
        // path is passed separately.
        rightPath = change.Change.OriginalPath ?? change.Path;

        var repositoryPath = change.Repository.RepositoryPath;
        var error = await _diffToolLauncher.LaunchFileDiffAsync(
            repositoryPath,
            leftRevision,
            rightRevision: null,
            rightPath,
            change.Path,
            leftLabel: leftLabel,
            rightLabel: rightLabel,
            onExit: () => RefreshAfterExternalToolAsync(repositoryPath));
        if (error is not null)
        {
            await _dialogs.ShowMessageAsync(Localization.Get("DiffToolOpenInDiffTool"), error);
        }
    }

    /// <summary>Resolves checked conflict files with --ours or --theirs in one operation.</summary>
    [RelayCommand]
    private Task TakeOursAsync() => ResolveAsync(ConflictSide.Ours);

    [RelayCommand]
    private Task TakeTheirsAsync() => ResolveAsync(ConflictSide.Theirs);

    private async Task ResolveAsync(ConflictSide side)
    {
        // A conflict counts if it is checked or is the previewed row, so an unchecked selected
        // conflict is still resolved.
        var conflicts = Groups
            .SelectMany(g => g.Conflicts)
            .Where(c => c.IsChecked || ReferenceEquals(c, SelectedChange))
            .ToList();
        if (conflicts.Count == 0)
        {
            return;
        }

        var label = side == ConflictSide.Ours ? Localization.Get("ConflictTakeOurs") : Localization.Get("ConflictTakeTheirs");
        // Every repository touched is locked once, compared with the same path rules as the rest
        // of the view.
        var lockedRepositories = conflicts.Select(c => c.Repository.RepositoryPath).Distinct(PathUtilities.PathComparer).ToList();
        await _coordinator.RunSingleAsync(
            label,
            async token =>
            {
                GitCommandResult? last = null;
                // Files are resolved one at a time and the loop stops at the first failure. Files
                // resolved before it stay resolved.
                foreach (var conflict in conflicts)
                {
                    last = await _staging.ResolveConflictAsync(conflict.Repository.RepositoryPath, conflict.Path, side, token);
                    if (!last.Succeeded)
                    {
                        return last;
                    }
                }

                // Covers an empty list with a no-op result instead of null.
                return last ?? GitCommandResult.NoOp(label);
            },
            lockedRepositories);
        // Rebuilds whatever the outcome, since a partial run has already changed some files.
        Rebuild();
    }
}
