/*
 * Holds the stop-time and plan-editing side of the rebase workbench. It turns git results and
 * session snapshots into user-facing text: a condensed error, a running transcript of commands and
 * a completion summary. It also builds the file list for the stopped commit by merging the
 * commit's files with the repository's conflicted changes. Relay commands cover splitting, opening
 * conflicts or diffs, force-pushing, restarting and editing the plan rows (move, set action, add
 * commit). Most commands are gated by `CanExecute` properties derived from `Phase`, `IsWorking`
 * and `CanEditPlan`. Plan edits change `Rows` and the selected row in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using CommitDetailsModel = MultiGitGui.Core.Models.CommitDetails;

namespace MultiGitGui.App.ViewModels;

public sealed partial class RebaseWorkbenchViewModel : ObservableObject, IDialogViewModel, IAsyncDialogLifecycle
{
    /// <summary>
    /// Puts the snapshot's errors one per line, then merges them with the transcript through
    /// JoinErrorParts. With no errors only the transcript remains, and the result is null when both
    /// are blank.
    /// </summary>
    private string? BuildErrorDetail(RebaseSessionSnapshot snapshot)
    {
        var errors = snapshot.Errors.Count > 0 ? string.Join(Environment.NewLine, snapshot.Errors) : null;
        return JoinErrorParts(errors, Transcript);
    }

    /// <summary>
    /// Prefers the row being replayed over the selected row, and falls back to the literal "HEAD"
    /// when neither is set.
    /// </summary>
    private string CurrentCommitLabel()
    {
        var row = ReplayCurrentRow ?? SelectedRow;
        return row is not null ? row.ShortId : "HEAD";
    }

    /// <summary>
    /// Returns a headline only when there is exactly one error, its first line is 1 to 120
    /// characters long, and the full text does not look like git output. Otherwise it returns null.
    /// For example, two errors give null even if the first one is short.
    /// </summary>
    private static string? FirstShortError(IReadOnlyList<string> errors)
    {
        if (errors.Count == 0)
        {
            return null;
        }

        var headline = FirstLine(errors[0]);
        // LooksLikeGitDump checks the whole first error, not the headline. A multi-line error with
        // a short first line is therefore still rejected, because it contains a newline.
        if (errors.Count == 1 && IsShortHeadline(headline) && !LooksLikeGitDump(errors[0]))
        {
            return headline;
        }

        return null;
    }

    private static string FirstLine(string text)
    {
        // Trimming before looking for a line break keeps leading blank lines from producing an
        // empty headline. For example, "\n  fatal: x\nmore" trims to "fatal: x\nmore" and returns
        // "fatal: x".
        var trimmed = text.AsSpan().Trim();
        var end = trimmed.IndexOfAny('\r', '\n');
        return end >= 0 ? trimmed[..end].ToString() : trimmed.ToString();
    }

    private static bool IsShortHeadline(string text) =>
        text.Length > 0 && text.Length <= 120;

    /// <summary>
    /// Any newline, or any of these git markers matched case-insensitively, classifies the text as
    /// raw git output rather than a short message.
    /// </summary>
    private static bool LooksLikeGitDump(string text) =>
        text.Contains('\n')
        || text.Contains("CONFLICT (", StringComparison.OrdinalIgnoreCase)
        || text.Contains("hint:", StringComparison.OrdinalIgnoreCase)
        || text.Contains("Could not apply", StringComparison.OrdinalIgnoreCase)
        || text.Contains("error: ", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Skips null or whitespace parts, trims the rest and removes exact duplicates, keeping
    /// first-seen order. Parts are separated by a blank line. For example, ("a", " a ", null)
    /// yields "a", and all-blank input yields null.
    /// </summary>
    private static string? JoinErrorParts(params string?[] parts)
    {
        var distinct = parts
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part!.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return distinct.Length != 0
            ? string.Join(Environment.NewLine + Environment.NewLine, distinct)
            : null;
    }

    /// <summary>
    /// Rebuilds DetailFiles from the commit's files plus conflicted changes in the repository
    /// snapshot. Conflicts are only gathered at a conflict stop or in the Foreign phase. The
    /// previously selected path is restored when it still exists.
    /// </summary>
    internal void RebuildDetailFiles()
    {
        var selectedPath = SelectedDetailRow?.Path;
        var conflictMark = _localization.Get("RebaseWorkbenchConflictMark");
        var conflicts = IsConflictStop || IsForeign
            ? (Repository.Snapshot?.Changes ?? ImmutableArray<FileChange>.Empty)
                .Where(change => change.Area == ChangeArea.Conflicted)
                .ToArray()
            : Array.Empty<FileChange>();

        // Each conflict is indexed under both its path and its original path, so a renamed commit
        // file can match by either name. TryAdd keeps the first conflict when two conflicts share
        // a key.
        var conflictsByPath = new Dictionary<string, FileChange>(PathUtilities.PathComparer);
        foreach (var conflict in conflicts)
        {
            conflictsByPath.TryAdd(conflict.Path, conflict);
            if (!string.IsNullOrEmpty(conflict.OriginalPath))
            {
                conflictsByPath.TryAdd(conflict.OriginalPath, conflict);
            }
        }

        var rows = new List<RebaseCommitFileRow>();
        var seenPaths = new HashSet<string>(PathUtilities.PathComparer);
        foreach (var file in CommitDetails.Files)
        {
            // Tries the file's current path first and falls back to its original path. `match`
            // stays null when neither path is conflicted.
            conflictsByPath.TryGetValue(file.Path, out var match);
            if (match is null && !string.IsNullOrEmpty(file.OriginalPath))
            {
                conflictsByPath.TryGetValue(file.OriginalPath, out match);
            }

            rows.Add(RebaseCommitFileRow.FromCommit(file, match, conflictMark));
            // Both paths are recorded so that a conflict on either name is not added a second time
            // as a separate row below.
            seenPaths.Add(file.Path);
            if (!string.IsNullOrEmpty(file.OriginalPath))
            {
                seenPaths.Add(file.OriginalPath);
            }
        }

        // Conflicts that touch none of the commit's files become conflict-only rows. Only
        // `conflict.Path` is checked against the seen paths.
        foreach (var conflict in conflicts)
        {
            if (!seenPaths.Contains(conflict.Path))
            {
                rows.Add(RebaseCommitFileRow.FromConflict(conflict, conflictMark));
            }
        }

        // Conflicted rows sort first, because comparing right to left puts true before false. Ties
        // are broken by ordinal path order.
        rows.Sort((left, right) =>
        {
            var byConflict = right.IsConflicted.CompareTo(left.IsConflicted);
            return byConflict != 0
                ? byConflict
                : string.Compare(left.Path, right.Path, StringComparison.Ordinal);
        });

        // The list is refilled in place, so the DetailFiles collection instance stays the same.
        DetailFiles.Clear();
        foreach (var row in rows)
        {
            DetailFiles.Add(row);
        }

        // Selection falls back in order: the prior path (compared with the platform path
        // comparison), then the first conflicted row, then the first row. It becomes null when the
        // list is empty.
        SelectedDetailRow =
            DetailFiles.FirstOrDefault(row => selectedPath != null && string.Equals(row.Path, selectedPath, PathUtilities.PathComparison))
            ?? DetailFiles.FirstOrDefault(row => row.IsConflicted)
            ?? DetailFiles.FirstOrDefault();
        // The selection and the file set may have changed, so the diff-tool command re-evaluates
        // whether it can run.
        CompareInDiffToolCommand.NotifyCanExecuteChanged();
    }

    private static IReadOnlyList<string> OrderedPlanShas(RebaseTodoDocument? transformed)
    {
        if (transformed is null)
        {
            return Array.Empty<string>();
        }

        return transformed.Lines
            .Where(line => RebaseTodoDocument.IsCommitAction(line.Action) && !string.IsNullOrEmpty(line.CommitId))
            .Select(line => line.CommitId!)
            .ToArray();
    }

    /// <summary>
    /// Applies the lock flag to every plan row. RestartAsync calls this with false to make the plan
    /// editable again.
    /// </summary>
    private void SetPlanLocked(bool locked)
    {
        foreach (var row in Rows)
        {
            row.IsPlanLocked = locked;
        }
    }

    /// <summary>
    /// Counts a result as a helper failure only if it failed and its stderr contains one of these
    /// phrases. Null or successful results never count.
    /// </summary>
    private static bool IsHelperFailure(GitCommandResult? result) =>
        result is not null
        && !result.Succeeded
        && (result.StandardError.Contains("execution failed", StringComparison.OrdinalIgnoreCase)
            || result.StandardError.Contains("Executing:", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each entry is the command line, followed by trimmed output and stderr when present. Entries
    /// are separated from earlier ones by a blank line.
    /// </summary>
    private void AppendTranscript(GitCommandResult result)
    {
        var entry = result.CommandLine;
        if (!string.IsNullOrWhiteSpace(result.TextOutputForLogging))
        {
            entry = entry + Environment.NewLine + result.TextOutputForLogging.Trim();
        }

        if (!string.IsNullOrWhiteSpace(result.StandardError))
        {
            entry = entry + Environment.NewLine + result.StandardError.Trim();
        }

        Transcript = string.IsNullOrEmpty(Transcript)
            ? entry
            : Transcript + Environment.NewLine + Environment.NewLine + entry;
    }

    /// <summary>
    /// Elapsed time comes from the snapshot's start until its finish, or until now if unfinished.
    /// Without a snapshot start it uses the local start time, and otherwise zero.
    /// </summary>
    private string FormatCompletedSummary(RebaseSessionSnapshot snapshot)
    {
        TimeSpan elapsed;
        if (snapshot.StartedUtc is { } started)
        {
            elapsed = (snapshot.FinishedUtc ?? DateTimeOffset.UtcNow) - started;
        }
        else if (_startedUtc is { } localStarted)
        {
            elapsed = DateTimeOffset.UtcNow - localStarted;
        }
        else
        {
            elapsed = TimeSpan.Zero;
        }

        // Prefers the rewritten count and falls back to the native done-commit count when the
        // rewritten count is zero.
        var commitCount = snapshot.RewrittenCount > 0 ? snapshot.RewrittenCount : snapshot.Native.DoneCommitCount;
        var summary = _localization.Format(
            "RebaseWorkbenchCompletedSummary",
            Short(snapshot.OriginalHead),
            Short(snapshot.CompletedHead),
            commitCount,
            FormatElapsed(elapsed));
        // The affected-refs heading and list are appended only when at least one summary exists.
        if (AffectedRefSummaries.Count == 0)
        {
            return summary;
        }

        return summary
            + Environment.NewLine
            + _localization.Get("RebaseWorkbenchAffectedRefs")
            + Environment.NewLine
            + string.Join(Environment.NewLine, AffectedRefSummaries);
    }

    /// <summary>
    /// Shows the first 8 characters of an id, the id unchanged if it is shorter, or an em dash when
    /// it is missing.
    /// </summary>
    private static string Short(string? id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return "—";
        }

        return id.Length < 8 ? id : id.Substring(0, 8);
    }

    /// <summary>
    /// A negative span is clamped to zero, for example when FinishedUtc precedes the start. Under
    /// an hour uses "mm:ss", so 75 s gives "01:15". Otherwise "h:mm:ss" is used, so 3725 s gives
    /// "1:02:05".
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        return elapsed.TotalHours >= 1d
            ? elapsed.ToString("h\\:mm\\:ss")
            : elapsed.ToString("mm\\:ss");
    }

    /// <summary>
    /// Combines the reconciliation notes into one space-separated line. The result is an empty
    /// string when git dropped nothing and the order is unchanged.
    /// </summary>
    private string FormatReconciliation(RebaseTodoReconciliation reconciliation)
    {
        var parts = new List<string>();
        if (reconciliation.DroppedByGit.Count > 0)
        {
            parts.Add(_localization.Format("RebaseWorkbenchDroppedByGit", reconciliation.DroppedByGit.Count));
        }

        if (reconciliation.OrderChanged)
        {
            parts.Add(_localization.Get("RebaseWorkbenchOrderChanged"));
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// The commit page is only available at an edit or split stop, and not while work is running.
    /// CanSplit additionally excludes a split that is already in progress.
    /// </summary>
    public bool CanOpenCommitPage =>
        !IsWorking && Phase is RebaseWorkbenchPhase.EditStop or RebaseWorkbenchPhase.SplitStop;

    public bool CanSplit =>
        CanOpenCommitPage && Phase != RebaseWorkbenchPhase.SplitStop;

    /// <summary>
    /// Conflicts can be opened at a conflict stop, or in the Foreign phase when the snapshot
    /// reports conflicts. A null snapshot counts as having no conflicts.
    /// </summary>
    public bool CanOpenConflicts =>
        !IsWorking
        && (Phase == RebaseWorkbenchPhase.ConflictStop
            || (Phase == RebaseWorkbenchPhase.Foreign && (Repository.Snapshot?.HasConflicts ?? false)));

    public bool CanOpenWorktreeDiff =>
        CanOpenCommitPage || CanOpenConflicts;

    public bool CanViewHistory =>
        Phase is RebaseWorkbenchPhase.Completed or RebaseWorkbenchPhase.Aborted;

    public bool CanRestart =>
        Phase is RebaseWorkbenchPhase.Completed or RebaseWorkbenchPhase.Aborted;

    public bool CanForcePush =>
        Phase == RebaseWorkbenchPhase.Completed;

    /// <summary>
    /// Copies the full detail when present, otherwise the short error. It does nothing when there
    /// is no text or no shell.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopyError))]
    private Task CopyErrorAsync()
    {
        var text = ErrorDetail ?? Error;
        if (string.IsNullOrWhiteSpace(text) || _dependencies.Shell is not { } shell)
        {
            return Task.CompletedTask;
        }

        return shell.CopyTextAsync(text);
    }

    private bool CanCopyError =>
        !string.IsNullOrWhiteSpace(ErrorDetail) || !string.IsNullOrWhiteSpace(Error);

    [RelayCommand(CanExecute = nameof(CanKeepEmpty))]
    private Task KeepEmptyAsync()
    {
        // Progress<T> captures the current synchronization context when constructed, so
        // ApplyReplayProgress runs on the thread that created it.
        var progress = new Progress<RebaseReplayProgress>(ApplyReplayProgress);
        return RunSequencerAsync(token => _sessions.KeepEmptyAsync(RepositoryPath, token, progress));
    }

    [RelayCommand(CanExecute = nameof(CanOpenCommitPage))]
    private void OpenCommitPage()
    {
        // Amend mode applies at an edit stop, or when splitting a root commit. In the root case no
        // reset happens, so the commit itself is amended.
        var amend = Phase == RebaseWorkbenchPhase.EditStop || (Phase == RebaseWorkbenchPhase.SplitStop && _splitIsRoot);
        DismissOverlay();
        _dependencies.Callbacks?.SelectRepository?.Invoke(Repository);
        _dependencies.Callbacks?.ShowCommitPage?.Invoke(amend);
        Notice = _localization.Get("RebaseWorkbenchEditAffordance");
    }

    [RelayCommand(CanExecute = nameof(CanSplit))]
    private async Task SplitAsync()
    {
        Error = null;
        // A merge commit cannot be split, so the split stops here with an error before any git
        // command runs.
        var stopped = await LoadStoppedCommitAsync();
        if (stopped?.Commit.IsMerge == true)
        {
            Error = _localization.Get("RebaseWorkbenchSplitMergeBlocked");
            return;
        }

        var commands = _dependencies.Commands;
        if (commands is null)
        {
            Error = _localization.Get("RebaseWorkbenchSplitUnavailable");
            return;
        }

        // A root commit has no HEAD^ to reset to. LoadStoppedCommitAsync also returns null on
        // failure. Both cases go straight to the commit page in amend mode.
        if (stopped is null || stopped.Commit.ParentIds.Length == 0)
        {
            _splitArmed = true;
            _splitIsRoot = true;
            Phase = RebaseWorkbenchPhase.SplitStop;
            OpenCommitPage();
            Notice = _localization.Get("RebaseWorkbenchRootSplitAffordance");
            NotifyPlanCommands();
            return;
        }

        try
        {
            // A mixed reset to HEAD^ moves HEAD back one commit and leaves that commit's changes
            // unstaged in the working tree, so they can be recommitted in pieces.
            var result = await _scheduler.RunAsync(
                RepositoryPath,
                GitWorkKind.LocalWrite,
                token => commands.ResetAsync(RepositoryPath, ResetMode.Mixed, "HEAD^", token),
                CancellationToken.None);
            // On failure the phase stays the same and the transcript is not appended. The early
            // return also skips NotifyPlanCommands.
            if (!result.Succeeded)
            {
                Error = result.FailureSummary;
                return;
            }

            _splitArmed = true;
            _splitIsRoot = false;
            Phase = RebaseWorkbenchPhase.SplitStop;
            OpenCommitPage();
            Notice = _localization.Get("RebaseWorkbenchSplitAffordance");
            AppendTranscript(result);
            await RefreshShellAsync();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }

        // Reached after success or a caught exception, but not after the early returns above.
        NotifyPlanCommands();
    }

    [RelayCommand(CanExecute = nameof(CanOpenConflicts))]
    private async Task OpenConflictsAsync()
    {
        var openConflicts = _dependencies.Callbacks?.OpenConflicts;
        if (openConflicts is null)
        {
            Error = _localization.Get("RebaseWorkbenchConflictsUnavailable");
            return;
        }

        // Awaits the host's conflict view for this repository. A missing callback is reported as
        // an error instead.
        await openConflicts(Repository);
    }

    [RelayCommand(CanExecute = nameof(CanOpenWorktreeDiff))]
    private void OpenWorktreeDiff()
    {
        // The callback returns a failure message. A null or empty value, which includes having no
        // callback, leaves Error untouched.
        var failure = _dependencies.Callbacks?.LaunchWorktreeDiff?.Invoke(RepositoryPath);
        if (!string.IsNullOrEmpty(failure))
        {
            Error = failure;
        }
    }

    [RelayCommand(CanExecute = nameof(CanViewHistory))]
    private async Task ViewHistoryAsync()
    {
        // The closed session is dismissed before switching the host to the history tab of this
        // repository.
        await DismissClosedSessionAsync();
        _dependencies.Callbacks?.SelectRepository?.Invoke(Repository);
        _dependencies.Callbacks?.ShowHistoryTab?.Invoke();
    }

    [RelayCommand(CanExecute = nameof(CanRestart))]
    private async Task RestartAsync()
    {
        try
        {
            // If the session is completed or aborted, its stored state is cleared before the plan
            // is reset.
            if (Phase is RebaseWorkbenchPhase.Completed or RebaseWorkbenchPhase.Aborted)
            {
                await _sessions.ClearAsync(RepositoryPath, CancellationToken.None);
            }

            // Resets the split flags, summary, transcript and messages, returns to Planning and
            // unlocks the rows, then reloads refs and commits.
            _splitArmed = false;
            _splitIsRoot = false;
            AllowNativeClose = false;
            CompletedSummary = null;
            Transcript = null;
            Error = null;
            Notice = null;
            Phase = RebaseWorkbenchPhase.Planning;
            SetPlanLocked(false);
            ReplayCurrentRow = null;
            await RefreshPlanAsync();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanForcePush))]
    private async Task ForcePushAsync()
    {
        // The repository is selected before the force-with-lease push dialog opens. A missing
        // callback only sets an error.
        var openPush = _dependencies.Callbacks?.OpenForceWithLeasePush;
        if (openPush is null)
        {
            Error = _localization.Get("RebaseWorkbenchPushUnavailable");
            return;
        }

        _dependencies.Callbacks?.SelectRepository?.Invoke(Repository);
        await openPush(Repository);
    }

    [RelayCommand]
    private void KeepPausedAndClose()
    {
        DismissOverlay();
    }

    private async Task<CommitDetailsModel?> LoadStoppedCommitAsync()
    {
        // Without a stopped sha, the already loaded commit details are used. A query failure sets
        // Error and returns null, which SplitAsync handles like a root commit.
        var id = _snapshot.Native.StoppedSha;
        if (string.IsNullOrEmpty(id))
        {
            return CommitDetails.Details;
        }

        try
        {
            return await _scheduler.RunAsync(
                RepositoryPath,
                GitWorkKind.LocalRead,
                token => _queries.GetCommitDetailsAsync(RepositoryPath, id, token),
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            return null;
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditPlan))]
    private async Task RefreshPlanAsync()
    {
        Error = null;
        Notice = null;
        // Refs are loaded before commits. AnnotatePlanAsync is started without being awaited, so
        // this method can finish before annotation does.
        await LoadRefsAsync(CancellationToken.None);
        await LoadCommitsAsync(CancellationToken.None);
        NotifyPlanCommands();
        AnnotatePlanAsync(CancellationToken.None);
    }

    [RelayCommand(CanExecute = nameof(CanEditPlan))]
    private void SwapBranchUpstream()
    {
        // Swaps the two values through locals so that neither assignment sees the other's new
        // value.
        var upstream = Upstream;
        var target = TargetBranch;
        TargetBranch = upstream;
        Upstream = target;
    }

    [RelayCommand(CanExecute = nameof(CanMoveSelected))]
    private void MoveUp()
    {
        MoveSelected(-1);
    }

    [RelayCommand(CanExecute = nameof(CanMoveSelected))]
    private void MoveDown()
    {
        MoveSelected(1);
    }

    [RelayCommand(CanExecute = nameof(CanMoveSelected))]
    private void MoveTop()
    {
        // Passing plus or minus Rows.Count relies on MoveSelected clamping the target to the first
        // or last index.
        MoveSelected(-Rows.Count);
    }

    [RelayCommand(CanExecute = nameof(CanMoveSelected))]
    private void MoveBottom()
    {
        MoveSelected(Rows.Count);
    }

    [RelayCommand(CanExecute = nameof(CanEditPlan))]
    private void ApplyPick()
    {
        ApplyAction(RebaseTodoAction.Pick);
    }

    [RelayCommand(CanExecute = nameof(CanEditPlan))]
    private void ApplyReword()
    {
        ApplyAction(RebaseTodoAction.Reword);
    }

    [RelayCommand(CanExecute = nameof(CanEditPlan))]
    private void ApplyEdit()
    {
        ApplyAction(RebaseTodoAction.Edit);
    }

    [RelayCommand(CanExecute = nameof(CanEditPlan))]
    private void ApplySquash()
    {
        ApplyAction(RebaseTodoAction.Squash);
    }

    [RelayCommand(CanExecute = nameof(CanEditPlan))]
    private void ApplyFixup()
    {
        ApplyAction(RebaseTodoAction.Fixup);
    }

    [RelayCommand(CanExecute = nameof(CanEditPlan))]
    private void ApplyDrop()
    {
        ApplyAction(RebaseTodoAction.Drop);
    }

    [RelayCommand(CanExecute = nameof(CanEditPlan))]
    private void AddCommit()
    {
        // The id is trimmed and empty input is ignored. A commit already in the plan, as judged by
        // SameCommit, is rejected with an error. AddCommitCoreAsync is started without being
        // awaited.
        var id = AddCommitId.Trim();
        if (id.Length == 0)
        {
            return;
        }

        if (Rows.Any(row => RebaseTodoTransformer.SameCommit(row.CommitId, id)))
        {
            Error = _localization.Get("RebaseWorkbenchAddDuplicate");
            return;
        }

        AddCommitCoreAsync(id);
    }

    /// <summary>
    /// Moving requires an editable plan, a non-merge selected row, and at least two rows.
    /// </summary>
    public bool CanMoveSelected =>
        CanEditPlan && SelectedRow is not null && !SelectedRow.IsMerge && Rows.Count > 1;

    private void MoveSelected(int delta)
    {
        if (SelectedRow is null || !CanEditPlan)
        {
            return;
        }

        if (SelectedRow.IsMerge)
        {
            Error = _localization.Get("RebaseWorkbenchCannotReorderMerge");
            return;
        }

        var from = Rows.IndexOf(SelectedRow);
        if (from < 0)
        {
            return;
        }

        // The target is clamped into range. For example, from 1 with delta -5 in 4 rows gives 0.
        // Only the destination row is checked for being a merge.
        var to = Math.Clamp(from + delta, 0, Rows.Count - 1);
        if (to == from)
        {
            return;
        }

        if (Rows[to].IsMerge)
        {
            Error = _localization.Get("RebaseWorkbenchCannotReorderMerge");
            return;
        }

        RelocateRow(from, to);
    }

    internal void ReorderRow(int from, int to)
    {
        // Used for direct index-based reordering. Out-of-range indexes, equal indexes or a locked
        // plan are ignored without an error.
        if (!CanEditPlan || from == to || from < 0 || to < 0 || from >= Rows.Count || to >= Rows.Count)
        {
            return;
        }

        if (Rows[from].IsMerge || Rows[to].IsMerge)
        {
            Error = _localization.Get("RebaseWorkbenchCannotReorderMerge");
            return;
        }

        RelocateRow(from, to);
    }

    /// <summary>
    /// Removing first shifts later rows down, so inserting at `to` leaves the row at final index
    /// `to`. For example, A B C D moved from 0 to 2 becomes B C A D. The selection follows the
    /// moved row.
    /// </summary>
    private void RelocateRow(int from, int to)
    {
        var row = Rows[from];
        Rows.RemoveAt(from);
        Rows.Insert(to, row);
        SelectedRow = row;
    }

    private void ApplyAction(RebaseTodoAction action)
    {
        if (!CanEditPlan)
        {
            return;
        }

        foreach (var row in SelectedRows())
        {
            // Merge rows accept only pick, reword or drop. Any other action sets an error for that
            // row but continues with the remaining selected rows.
            if (row.IsMerge && action != RebaseTodoAction.Pick && action != RebaseTodoAction.Reword && action != RebaseTodoAction.Drop)
            {
                Error = _localization.Get("RebaseWorkbenchMergeActionBlocked");
                continue;
            }

            var choice = row.ActionChoices.FirstOrDefault(item => item.Action == action);
            // Rows that offer no choice for this action are left unchanged.
            if (choice is not null)
            {
                row.SelectedAction = choice;
                row.DisabledReason = null;
            }
        }
    }

    private IEnumerable<RebasePlanRowViewModel> SelectedRows()
    {
        // Rows checked through IsSelected take precedence. Otherwise the single SelectedRow is
        // used, and otherwise the result is empty.
        var selected = Rows.Where(row => row.IsSelected).ToList();
        if (selected.Count > 0)
        {
            return selected;
        }

        if (SelectedRow is not null)
        {
            return [SelectedRow];
        }

        return Array.Empty<RebasePlanRowViewModel>();
    }
}
