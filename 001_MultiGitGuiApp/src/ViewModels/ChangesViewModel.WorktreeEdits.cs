/*
 * Runs the worktree-editing and per-repository staging actions of the changes view, and decides
 * whether the selected file's diff can be edited in place. Selection changes arrive in
 * OnSelectedChangeChanged, which either reloads the diff or, when unsaved worktree edits belong to
 * another file, hands off to a confirmation path. After a save, the owning repository is refreshed
 * and the list rebuilt with selection handling suppressed, and then the worktree diff is re-read
 * so the caret is kept. TryCreateWorktreeEditAsync supplies the editor's baseline and working
 * texts, or a localized reason the file stays read-only. Toggling Amend either snapshots the UI
 * and starts baseline loading, or cancels that work and restores the UI.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core.DiffTool;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Text;
using MultiGitGui.Ui.ViewModels;

namespace MultiGitGui.App.ViewModels;

public sealed partial class ChangesViewModel : ObservableObject
{
    [RelayCommand]
    private async Task MarkResolvedAsync()
    {
        // Takes every checked conflict plus the selected one, even if unchecked, and groups them
        // by repository so each repository is staged once with all its files. For example, two
        // checked conflicts in repository A and a selected conflict in B give two entries.
        var selection = Groups
            .SelectMany(g => g.Conflicts)
            .Where(c => c.IsChecked || c == SelectedChange)
            .ToList()
            .GroupBy(c => c.Repository)
            .ToDictionary(g => g.Key, g =>
            {
                var list = new List<FileChange>();
                list.AddRange(g.Select(c => c.Change));
                return (IReadOnlyList<FileChange>)list;
            });

        // Scoped refresh: only the repositories whose conflicts were staged are re-read.
        await RunPerRepositoryAsync(Localization.Get("ConflictMarkResolved"), selection, (repository, changes, token) => _staging.StageAsync(repository, changes, token), targetedRefresh: true);
    }

    /// <summary>
    /// The finally block clears IsBusy even when the operation throws.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> operation)
    {
        IsBusy = true;
        try
        {
            await operation();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Uses the full refresh path, because targetedRefresh keeps its default of false.
    /// </summary>
    private Task ApplyPerRepositoryAsync(string operationName, Func<string, IReadOnlyList<FileChange>, CancellationToken, Task<GitCommandResult>> action, Func<FileChangeViewModel, bool> predicate)
        => RunPerRepositoryAsync(operationName, Collect(predicate), action);

    private async Task RunPerRepositoryAsync(string operationName, Dictionary<RepositoryStatusViewModel, IReadOnlyList<FileChange>> selection, Func<string, IReadOnlyList<FileChange>, CancellationToken, Task<GitCommandResult>> action, bool targetedRefresh = false)
    {
        // An empty selection returns before IsBusy is set or the coordinator runs, so no refresh
        // takes place.
        if (selection.Count == 0)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // With a targeted refresh, the scope is the selection's repository paths. Otherwise
            // null is passed and the coordinator keeps its own default scope.
            var scope = targetedRefresh
                ? (IReadOnlyList<string>)new List<string>(selection.Keys.Select(r => r.RepositoryPath))
                : null;

            await _coordinator.RunSingleAsync(operationName, async token =>
            {
                GitCommandResult? result = null;
                // Repositories are processed one after another. The first failed result is
                // returned at once, and the remaining repositories are skipped.
                foreach (var (repository, changes) in selection)
                {
                    result = await action(repository.RepositoryPath, changes, token);
                    if (!result.Succeeded)
                    {
                        return result;
                    }
                }

                // The NoOp fallback keeps the returned result non-null.
                return result ?? GitCommandResult.NoOp(operationName);
            }, scope);

            // Rebuild also runs when a repository reported failure, because failure is returned
            // rather than thrown.
            Rebuild();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns true when the current diff may be left: there are no unsaved edits, or the user
    /// saved successfully or chose to discard them.
    /// </summary>
    private async Task<bool> ConfirmLeaveWorktreeEditsAsync()
    {
        if (Diff is not { HasUnsavedWorktreeEdits: true })
        {
            return true;
        }

        // Without a dialog service the user cannot be asked, so leaving is refused instead of
        // dropping edits.
        if (_dialogs is null)
        {
            return false;
        }

        var choice = await _dialogs.PromptUnsavedEditsAsync();
        switch (choice)
        {
            case UnsavedEditsChoice.Save:
                // A failed save returns false, so the user stays on the edited file.
                return Diff.TrySaveWorktree();
            case UnsavedEditsChoice.Discard:
                Diff.DiscardWorktreeEdits();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Reload the current diff (context/whitespace toggles, tab refresh) without
    /// silently discarding worktree edits.
    /// </summary>
    private async Task ReloadDiffPreservingEditsAsync()
    {
        // A cancelled or failed confirmation leaves the current diff and its edits untouched.
        if (!await ConfirmLeaveWorktreeEditsAsync())
        {
            return;
        }

        await LoadDiffAsync(SelectedChange, preserveScroll: true);
    }

    private async Task OnWorktreeSavedAsync()
    {
        var change = SelectedChange;
        if (change is null)
        {
            return;
        }
        var repository = change.Repository.RepositoryPath;
        // The diff view is told before the repository refresh, so it can treat the reload as the
        // result of its own save.
        Diff.NotifyWorktreeReloadStarting();
        await _targeted.RunAsync(new[] { repository }, CancellationToken.None);
        // Rebuild can reset SelectedChange. Suppression stops OnSelectedChangeChanged from
        // starting a second diff load or an unsaved-edits prompt.
        _suppressSelectionChange = true;
        try
        {
            Rebuild();
        }
        finally
        {
            _suppressSelectionChange = false;
        }

        // SelectedChange is read again because Rebuild may have replaced or cleared the instance
        // captured earlier.
        var updated = SelectedChange;
        if (updated is not null)
        {
            await ReloadWorktreeDiffKeepCaretAsync(updated);
        }
    }

    /// <summary>
    /// Like <see cref="LoadDiffAsync"/> for the worktree buffer but keeps the
    /// editor's caret; the diff is read before it is shown.
    /// </summary>
    private async Task ReloadWorktreeDiffKeepCaretAsync(FileChangeViewModel change)
    {
        var fromRevision = WorktreeFromRevisionFor(change);
        var (edit, readOnlyReason) = await TryCreateWorktreeEditAsync(change, fromRevision, CancellationToken.None);
        // When the file cannot be edited, the normal loader runs without keeping the scroll
        // position.
        if (edit is null)
        {
            await LoadDiffAsync(change, preserveScroll: false);
            return;
        }

        var document = await LoadWorktreeDiffDocumentAsync(change, fromRevision);
        if (document is null)
        {
            await LoadDiffAsync(change, preserveScroll: false);
            return;
        }

        // Showing the document must not re-enter selection handling, which would load the diff a
        // second time.
        _suppressSelectionChange = true;
        try
        {
            Diff.Show(document, new DiffLoadContext
            {
                RepositoryPath = change.Repository.RepositoryPath,
                Scope = WorktreeScopeFor(change),
                WorktreeEdit = edit,
                WorktreeReadOnlyReason = readOnlyReason,
            });
        }
        finally
        {
            _suppressSelectionChange = false;
        }

        Diff.NotifyWorktreeReloaded();
    }

    private async Task RefreshAfterExternalToolAsync(string repositoryPath)
    {
        await _targeted.RunAsync(new[] { repositoryPath }, CancellationToken.None);
        Rebuild();
    }

    /// <summary>
    /// Repository paths are compared with the shared path comparer, while file paths use exact
    /// string equality.
    /// </summary>
    private bool IsSameChange(FileChangeViewModel? left, FileChangeViewModel? right)
        => left is not null && right is not null
            && MultiGitGui.Core.PathUtilities.PathComparer.Equals(left.Repository.RepositoryPath, right.Repository.RepositoryPath)
            && left.Path == right.Path;

    /// <summary>
    /// Each check returns early with a localized read-only reason. Only a text file under the line
    /// limit, with a text baseline, yields an edit.
    /// </summary>
    internal async Task<(DiffWorktreeEdit? Edit, string? ReadOnlyReason)> TryCreateWorktreeEditAsync(FileChangeViewModel change, string? fromRevision, CancellationToken cancellationToken)
    {
        if (!CanOfferWorktreeEdit(change))
        {
            return (null, WorktreeReadOnlyReason(change));
        }

        var repository = change.Repository.RepositoryPath;
        string fullPath;
        try
        {
            // Invalid characters or an over-long combined path make GetFullPath throw. These cases
            // are reported as a path reason instead of an error.
            fullPath = Path.GetFullPath(Path.Combine(repository, change.Path));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return (null, Localization.Get("WorktreeReadOnlyPath"));
        }

        if (DiffOpenProbe.Probe(fullPath) != DiffOpenKind.Text)
        {
            return (null, Localization.Get("WorktreeReadOnlyNonText"));
        }

        // The file is read on a thread-pool thread. The token only stops the read from starting,
        // not a read already running.
        var working = await Task.Run(() => TextFileReader.Read(fullPath), cancellationToken);
        if (working.ErrorKind is TextFileReadErrorKind.Io or TextFileReadErrorKind.Binary)
        {
            return (null, Localization.Get("WorktreeReadOnlyNonText"));
        }

        if (ExceedsWorktreeLineLimit(working.Text))
        {
            // The value 50000 must match the limit in ExceedsWorktreeLineLimit.
            return (null, Localization.Format("WorktreeReadOnlyTooManyLines", 50000));
        }

        var leftText = string.Empty;
        // Untracked and added files have no baseline, so their left side stays empty.
        if (change.Area != ChangeArea.Untracked && change.Change.Kind != ChangeKind.Added)
        {
            // During amend the baseline is the amend revision instead of HEAD. A renamed file is
            // read at its original path.
            var baselineRef = string.IsNullOrEmpty(fromRevision) ? "HEAD" : fromRevision;
            var leftPath = change.Change.OriginalPath ?? change.Path;
            var blob = await _queries.ReadBlobAsync(repository, baselineRef, leftPath, cancellationToken);
            // A missing or empty blob leaves the left text empty rather than failing.
            if (blob is { Length: > 0 })
            {
                var baseline = TextFileReader.Decode(blob);
                if (baseline.ErrorKind is TextFileReadErrorKind.Binary)
                {
                    return (null, Localization.Get("WorktreeReadOnlyNonText"));
                }

                leftText = baseline.Text;
            }
        }

        return (new DiffWorktreeEdit
        {
            FullPath = fullPath,
            LeftText = leftText,
            RightText = working.Text,
            Encoding = working.Encoding,
            Eol = working.Eol,
        }, null);
    }

    /// <summary>
    /// Staged and conflicted entries, deletions and submodules are never editable.
    /// </summary>
    private static bool CanOfferWorktreeEdit(FileChangeViewModel change)
        => change.Area is ChangeArea.Unstaged or ChangeArea.Untracked
            && !change.IsConflicted
            && change.Change.Kind != ChangeKind.Deleted
            && !change.Change.IsSubmodule;

    /// <summary>
    /// Any area other than Untracked or Conflicted, including staged, is diffed from HEAD to the
    /// working tree.
    /// </summary>
    private DiffScope WorktreeScopeFor(FileChangeViewModel change)
        => change.Area switch
        {
            ChangeArea.Untracked => DiffScope.WorkingTree,
            ChangeArea.Conflicted => DiffScope.Conflict,
            _ => DiffScope.HeadToWorkingTree,
        };

    /// <summary>
    /// Returns a revision only while amending a tracked file whose repository has a loaded amend
    /// baseline. Otherwise it returns null, meaning HEAD.
    /// </summary>
    private string? WorktreeFromRevisionFor(FileChangeViewModel change)
        => Amend && change.IsTracked && _amendBaselineRevision.TryGetValue(change.Repository.RepositoryPath, out var revision)
            ? revision
            : null;

    private async Task<DiffDocument> LoadWorktreeDiffDocumentAsync(FileChangeViewModel change, string? fromRevision)
    {
        var scope = WorktreeScopeFor(change);
        // FromRevision is sent only for the HEAD-to-working-tree scope. Rename detection is turned
        // off so the single-path diff matches the file being edited.
        return await _queries.GetDiffAsync(change.Repository.RepositoryPath, new DiffRequest
        {
            Scope = scope,
            Paths = new[] { change.Path },
            FromRevision = scope == DiffScope.HeadToWorkingTree ? fromRevision : null,
            ContextLines = Diff.ContextLines,
            IgnoreWhitespace = Diff.IgnoreWhitespace,
            IncludeUntracked = change.Area == ChangeArea.Untracked,
            DisableRenameDetection = true,
        }, CancellationToken.None);
    }

    /// <summary>
    /// The checks follow the same order as CanOfferWorktreeEdit. The generic scope reason covers
    /// the remaining case of an area that is neither unstaged nor untracked.
    /// </summary>
    private string WorktreeReadOnlyReason(FileChangeViewModel change)
    {
        if (change.IsConflicted)
        {
            return Localization.Get("WorktreeReadOnlyConflict");
        }

        if (change.Change.Kind == ChangeKind.Deleted)
        {
            return Localization.Get("WorktreeReadOnlyDeleted");
        }

        if (change.Change.IsSubmodule)
        {
            return Localization.Get("WorktreeReadOnlySubmodule");
        }

        return Localization.Get("WorktreeReadOnlyScope");
    }

    internal static bool ExceedsWorktreeLineLimit(string text)
        => LineCountOf(text) > 50000;

    /// <summary>
    /// Counts newline characters plus one, so empty text gives 1 and "a\nb\n" gives 3. A file of
    /// 50000 newline-terminated lines therefore counts as 50001 and exceeds the limit.
    /// </summary>
    private static int LineCountOf(string text)
    {
        if (text.Length == 0)
        {
            return 1;
        }

        var lines = 1;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                lines++;
            }
        }

        return lines;
    }

    partial void OnSelectedChangeChanged(FileChangeViewModel? oldValue, FileChangeViewModel? newValue)
    {
        // These notifications run before the suppression check, so commands still update during
        // programmatic selection changes.
        OnPropertyChanged(nameof(HasSelection));
        ShowFileHistoryCommand.NotifyCanExecuteChanged();
        DiscardSelectedCommand.NotifyCanExecuteChanged();
        OpenWithSystemCommand.NotifyCanExecuteChanged();
        OpenFolderCommand.NotifyCanExecuteChanged();
        if (_suppressSelectionChange)
        {
            return;
        }

        // Moving to another entry for the same repository and path does not prompt, since the
        // edits still apply to that file.
        if (Diff is { HasUnsavedWorktreeEdits: true } && !IsSameChange(oldValue, newValue))
        {
            // The result is not awaited, so the property setter returns before the user answers.
            SwitchSelectionAfterConfirmAsync(oldValue, newValue);
            return;
        }

        LoadDiffAsync(newValue, preserveScroll: true);
    }

    partial void OnCommitMessageChanged(string value)
    {
        NotifyCommitCanExecute();
        OnPropertyChanged(nameof(CommitSubjectLength));
        OnPropertyChanged(nameof(CommitSubjectTooLong));
    }

    partial void OnAmendChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowAmendWarning));
        NotifyCommitCanExecute();
        // Enabling amend starts the preview and baseline loads without awaiting them. The loaded
        // baseline later feeds WorktreeFromRevisionFor.
        if (value)
        {
            SnapshotPreAmendUi();
            _applyHeadInclusion = true;
            RefreshAmendPreviewAsync();
            LoadAmendBaselineAsync();
            return;
        }

        // Disabling amend cancels both background loads first, so a late result does not
        // repopulate the cleared state.
        CancelAmendInspection();
        CancelAmendBaseline();
        AmendPreview.Clear();
        AmendWarningText = string.Empty;
        KeepOriginalMessages = false;
        OnPropertyChanged(nameof(ShowAmendWarning));
        OnPropertyChanged(nameof(HasPublishedAmendTarget));
        RestorePreAmendUi();
        Rebuild();
    }

    partial void OnKeepOriginalMessagesChanged(bool value)
    {
        NotifyCommitCanExecute();
    }
}
