using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

/// <summary>
/// Stage / unstage / discard, built on the command and query services. Whatever the user
/// stages here lands on the repository's index. Every command ends with a refresh, whether
/// it succeeded or not, so the published status follows what git left on disk.
/// </summary>
/// <example>
/// <code>
/// var result = await staging.StageAsync(repoPath, [changeInWorkTreeOnly], ct);
/// if (!result.Succeeded) { /* branch on result.FailureKind */ }
/// </code>
/// </example>
public sealed class StagingService(
    IGitCommandService commands,
    IGitQueryService queries,
    IRepositoryOperationScheduler scheduler,
    IRepositoryStateService state)
{
    /// <summary>Stages the given paths, including untracked ones.</summary>
    /// <example>
    /// <code>
    /// await staging.StageAsync(repoPath, selectedChanges, ct);
    /// </code>
    /// </example>
    public Task<GitCommandResult> StageAsync(
        string repositoryPath,
        IReadOnlyList<FileChange> changes,
        CancellationToken cancellationToken) =>
        RunAsync(repositoryPath, token => commands.StageAsync(repositoryPath, PathsOf(changes), token), cancellationToken);

    /// <summary>Unstages the given index entries back to HEAD.</summary>
    /// <example>
    /// <code>
    /// await staging.UnstageAsync(repoPath, stagedChanges, ct);
    /// </code>
    /// </example>
    public Task<GitCommandResult> UnstageAsync(
        string repositoryPath,
        IReadOnlyList<FileChange> changes,
        CancellationToken cancellationToken) =>
        RunAsync(repositoryPath, token => commands.UnstageAsync(repositoryPath, PathsOf(changes), token), cancellationToken);

    /// <summary>
    /// Discards the whole change: restores tracked paths from HEAD
    /// and deletes untracked ones outright.
    /// </summary>
    /// <remarks>Destructive; the caller is expected to confirm first.</remarks>
    /// <example>
    /// <code>
    /// await staging.DiscardAsync(repoPath, [changeToDiscard], ct);
    /// </code>
    /// </example>
    public Task<GitCommandResult> DiscardAsync(
        string repositoryPath,
        IReadOnlyList<FileChange> changes,
        CancellationToken cancellationToken) =>
        RunAsync(repositoryPath, async token =>
        {
            // The split is by Kind alone: a change whose Kind is Untracked is deleted, never
            // restored, whatever its Area says.
            var untracked = changes.Where(c => c.Kind == ChangeKind.Untracked).ToList();
            var tracked = changes.Where(c => c.Kind != ChangeKind.Untracked).ToList();

            // One call for the tracked paths, falling back to one per path only when that call fails.
            GitCommandResult? result = null;
            if (tracked.Count > 0)
            {
                var trackedPaths = PathsOf(tracked);
                result = await commands.RestoreFromHeadAsync(repositoryPath, trackedPaths, token);
                if (!result.Succeeded)
                {
                    // Per-path so the paths that do exist at HEAD are still restored. A path that
                    // cannot be restored has no content to restore and is unstaged instead --
                    // restoring it would only fail again and strand the whole discard.
                    var failedAdded = new List<string>();
                    foreach (var change in tracked)
                    {
                        var single = await commands.RestoreFromHeadAsync(repositoryPath, [change.Path], token);
                        if (single.Succeeded)
                        {
                            // After the loop, result holds the outcome of the last path tried, not
                            // an aggregate; a later success can hide an earlier failure in the
                            // returned value.
                            result = single;
                        }
                        else
                        {
                            failedAdded.Add(change.Path);
                            result = single;
                        }
                    }

                    if (failedAdded.Count > 0)
                    {
                        // All paths that failed are unstaged in a single call; if that call fails
                        // the discard stops here and nothing is deleted, untracked paths included.
                        var unstaged = await commands.UnstageAsync(repositoryPath, failedAdded, token);
                        if (!unstaged.Succeeded)
                        {
                            return unstaged;
                        }

                        // Re-queued as untracked so the deletion step below removes the work-tree
                        // copy; the index entry is already gone, so nothing else would clear it.
                        untracked.AddRange(failedAdded.Select(p => new FileChange { Path = p, Kind = ChangeKind.Untracked, Area = ChangeArea.Untracked }));
                        result = unstaged;
                    }
                }
            }

            if (untracked.Count > 0)
            {
                // Deletion runs last so paths re-queued by the fallback above are covered too; its
                // result replaces any earlier one as the value returned.
                result = await commands.RemoveUntrackedAsync(repositoryPath, PathsOf(untracked), token);
            }

            // Reached with result null only when changes is empty, so an empty list is a no-op
            // that still triggers the refresh in RunAsync.
            return result ?? GitCommandResult.NoOp("Discard changes");
        }, cancellationToken);

    /// <summary>
    /// Baseline-anchored discard: restores tracked paths from <paramref name="baselineRevision" />
    /// (not HEAD) and deletes untracked ones outright.
    /// </summary>
    /// <example>
    /// <code>
    /// await staging.DiscardAsync(repoPath, changes, baselineSha, ct);
    /// </code>
    /// </example>
    public Task<GitCommandResult> DiscardAsync(
        string repositoryPath,
        IReadOnlyList<FileChange> changes,
        string? baselineRevision,
        CancellationToken cancellationToken)
    {
        // No baseline: fall back to the HEAD-anchored path.
        if (string.IsNullOrEmpty(baselineRevision))
        {
            // The HEAD-anchored overload has its own RunAsync, so this branch must not be wrapped
            // again or the write would be scheduled twice.
            return DiscardAsync(repositoryPath, changes, cancellationToken);
        }

        return RunAsync(repositoryPath, async token =>
        {
            // Identical structure to the HEAD-anchored overload, but restore from the baseline
            // revision rather than HEAD.
            var untracked = changes.Where(c => c.Kind == ChangeKind.Untracked).ToList();
            var tracked = changes.Where(c => c.Kind != ChangeKind.Untracked).ToList();

            GitCommandResult? result = null;
            if (tracked.Count > 0)
            {
                var trackedPaths = PathsOf(tracked);
                // The baseline is passed through unchecked; an unknown revision makes every path
                // fail, and the discard stops with that failure before anything is deleted.
                result = await commands.RestoreFromRevisionAsync(repositoryPath, baselineRevision, trackedPaths, token);
                if (!result.Succeeded)
                {
                    var failedAdded = new List<string>();
                    foreach (var change in tracked)
                    {
                        var single = await commands.RestoreFromRevisionAsync(repositoryPath, baselineRevision, [change.Path], token);
                        if (single.Succeeded)
                        {
                            result = single;
                        }
                        else
                        {
                            if (!IsEmptyIndexError(single.FailureSummary))
                            {
                                return single;
                            }

                            failedAdded.Add(change.Path);
                            result = single;
                        }
                    }

                    if (failedAdded.Count > 0)
                    {
                        // These paths have nothing to restore from. Unstaging is the right
                        // move, but it can fail with a pathspec mismatch; treat that specific
                        // failure as already unstaged and delete the worktree copy.
                        var unstaged = await commands.UnstageAsync(repositoryPath, failedAdded, token);
                        // Unlike the HEAD-anchored overload, a pathspec-mismatch failure from the
                        // unstage is tolerated here, and the paths still go on to be deleted from
                        // the work tree.
                        if (!unstaged.Succeeded && !IsEmptyIndexError(unstaged.FailureSummary))
                        {
                            return unstaged;
                        }

                        untracked.AddRange(failedAdded.Select(p => new FileChange { Path = p, Kind = ChangeKind.Untracked, Area = ChangeArea.Untracked }));
                        // The returned value may be a tolerated failure here, although the
                        // deletion step below overwrites it whenever there is anything to delete.
                        result = unstaged;
                    }
                }
            }

            if (untracked.Count > 0)
            {
                result = await commands.RemoveUntrackedAsync(repositoryPath, PathsOf(untracked), token);
            }

            return result ?? GitCommandResult.NoOp("Discard changes");
        }, cancellationToken);
    }

    /// <summary>
    /// Resets the real index to match the given inclusion set: restores the staged state,
    /// then stages exactly <paramref name="paths" />.
    /// </summary>
    public Task<GitCommandResult> AlignIndexToInclusionAsync(
        string repositoryPath,
        IReadOnlyList<string> paths,
        CancellationToken cancellationToken) =>
        RunAsync(repositoryPath, async token =>
        {
            // A pathspec-mismatch failure here means there is nothing to restore; treat it as
            // already-restored instead of aborting the align.
            var restored = await commands.RestoreStagedAsync(repositoryPath, token);
            // Restoring the whole index first means staged entries outside paths are dropped; the
            // order matters, since staging first would be undone by the restore.
            if (!restored.Succeeded && !IsEmptyIndexError(restored.FailureSummary))
            {
                return restored;
            }

            // An empty path set leaves the index matching HEAD after the restore.
            if (paths.Count > 0)
            {
                var staged = await commands.StagePathsAsync(repositoryPath, paths, token);
                if (!staged.Succeeded)
                {
                    return staged;
                }
            }

            // Success is reported as a no-op result even when paths were staged, so callers cannot
            // tell an empty align from a full one by this value.
            return GitCommandResult.NoOp("Align index");
        }, cancellationToken);

    /// <summary>True when the failure summary reports a pathspec that did not match.</summary>
    internal static bool IsEmptyIndexError(string? summary)
    {
        // A null, empty or blank summary is never treated as this error, so a failure with no text
        // is always propagated.
        if (string.IsNullOrWhiteSpace(summary))
        {
            return false;
        }

        // Both phrases must appear, in any case; "error: pathspec 'a.txt' did not match any
        // file(s)" matches, while a message holding only one of them does not.
        return summary.IndexOf("pathspec", StringComparison.OrdinalIgnoreCase) >= 0
            && summary.IndexOf("did not match", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Stages every change in the work tree.</summary>
    /// <example>
    /// <code>
    /// await staging.StageAllAsync(repoPath, ct);
    /// </code>
    /// </example>
    public Task<GitCommandResult> StageAllAsync(string repositoryPath, CancellationToken cancellationToken) =>
        RunAsync(repositoryPath, token => commands.StageAllAsync(repositoryPath, token), cancellationToken);

    /// <summary>
    /// The staged (HEAD-to-index) or, when <paramref name="staged" /> is false, the
    /// HEAD-to-work-tree side of <paramref name="path" />'s change, for the hunk-level apply.
    /// </summary>
    /// <example>
    /// <code>
    /// var staged = await staging.GetPatchSourceAsync(repoPath, "src/Foo.cs", staged: true, ct);
    /// </code>
    /// </example>
    public Task<DiffDocument> GetPatchSourceAsync(
        string repositoryPath,
        string path,
        bool staged,
        CancellationToken cancellationToken) =>
        scheduler.RunAsync(repositoryPath, GitWorkKind.LocalRead, token => queries.GetDiffAsync(
            repositoryPath,
            new DiffRequest
            {
                Scope = staged ? DiffScope.HeadToIndex : DiffScope.HeadToWorkingTree,
                Paths = [path],
                DisableRenameDetection = true,
                IncludeUntracked = !staged,
                ContextLines = 3,
            },
            token), cancellationToken);

    /// <summary>
    /// The HEAD-to-worktree view of <paramref name="path" />'s change, tracked paths only.
    /// A plain local read with no status refresh at the end.
    /// </summary>
    /// <example>
    /// <code>
    /// var worktree = await staging.GetHeadWorkTreePatchSourceAsync(repoPath, "src/Foo.cs", ct);
    /// </code>
    /// </example>
    public Task<DiffDocument> GetHeadWorkTreePatchSourceAsync(
        string repositoryPath,
        string path,
        CancellationToken cancellationToken) =>
        scheduler.RunAsync(repositoryPath, GitWorkKind.LocalRead, token => queries.GetDiffAsync(
            repositoryPath,
            new DiffRequest
            {
                Scope = DiffScope.HeadToWorkingTree,
                Paths = [path],
                DisableRenameDetection = true,
                IncludeUntracked = false,
                ContextLines = 3,
            },
            token), cancellationToken);

    /// <summary>
    /// The baseline-anchored delta view of <paramref name="path" />'s change: diffs
    /// <paramref name="baseline" /> against the path's current on-disk content (tracked paths
    /// only). Unlike <see cref="GetHeadWorkTreePatchSourceAsync" />, the comparison starts
    /// from the baseline revision rather than HEAD.
    /// </summary>
    /// <example>
    /// <code>
    /// var delta = await staging.GetBaselineWorkTreePatchSourceAsync(repoPath, "src/Foo.cs", baselineSha, ct);
    /// </code>
    /// </example>
    public Task<DiffDocument> GetBaselineWorkTreePatchSourceAsync(
        string repositoryPath,
        string path,
        string baseline,
        CancellationToken cancellationToken) =>
        scheduler.RunAsync(repositoryPath, GitWorkKind.LocalRead, token => queries.GetDiffAsync(
            repositoryPath,
            new DiffRequest
            {
                Scope = DiffScope.HeadToWorkingTree,
                FromRevision = baseline,
                Paths = [path],
                DisableRenameDetection = true,
                IncludeUntracked = false,
                ContextLines = 3,
            },
            token), cancellationToken);

    /// <summary>Stages the listed hunks of one file into the index.</summary>
    /// <example>
    /// <code>
    /// await staging.StageHunksAsync(repoPath, diffFile, selectedHunks, ct);
    /// </code>
    /// </example>
    public Task<GitCommandResult> StageHunksAsync(
        string repositoryPath,
        DiffFile file,
        IReadOnlyList<DiffHunk> hunks,
        CancellationToken cancellationToken) =>
        ApplySelectionAsync(repositoryPath, file, hunks, PatchBuilder.ApplyTarget.Index, PatchBuilder.ApplyDirection.Forward, cancellationToken);

    /// <summary>Removes the listed hunks of one file from the index, leaving the work tree alone.</summary>
    /// <example>
    /// <code>
    /// await staging.UnstageHunksAsync(repoPath, diffFile, selectedHunks, ct);
    /// </code>
    /// </example>
    public Task<GitCommandResult> UnstageHunksAsync(
        string repositoryPath,
        DiffFile file,
        IReadOnlyList<DiffHunk> hunks,
        CancellationToken cancellationToken) =>
        ApplySelectionAsync(repositoryPath, file, hunks, PatchBuilder.ApplyTarget.Index, PatchBuilder.ApplyDirection.Reverse, cancellationToken);

    /// <summary>Reverts the listed hunks in the work tree, discarding those edits (risky).</summary>
    /// <example>
    /// <code>
    /// await staging.DiscardHunksAsync(repoPath, diffFile, selectedHunks, ct);
    /// </code>
    /// </example>
    public Task<GitCommandResult> DiscardHunksAsync(
        string repositoryPath,
        DiffFile file,
        IReadOnlyList<DiffHunk> hunks,
        CancellationToken cancellationToken) =>
        ApplySelectionAsync(repositoryPath, file, hunks, PatchBuilder.ApplyTarget.WorkingTree, PatchBuilder.ApplyDirection.Reverse, cancellationToken);

    /// <summary>Stages only the changes on the chosen <paramref name="lineIndexes" /> of one hunk.</summary>
    /// <example>
    /// <code>
    /// await staging.StageLinesAsync(repoPath, diffFile, hunk, new HashSet&lt;int&gt; { 0, 2 }, ct);
    /// </code>
    /// </example>
    public Task<GitCommandResult> StageLinesAsync(
        string repositoryPath,
        DiffFile file,
        DiffHunk hunk,
        ISet<int> lineIndexes,
        CancellationToken cancellationToken) =>
        ApplyPartialAsync(repositoryPath, file, hunk, lineIndexes, PatchBuilder.ApplyTarget.Index, PatchBuilder.ApplyDirection.Forward, cancellationToken);

    /// <summary>Unstages only the changes on the chosen <paramref name="lineIndexes" /> of one hunk.</summary>
    /// <example>
    /// <code>
    /// await staging.UnstageLinesAsync(repoPath, diffFile, hunk, new HashSet&lt;int&gt; { 0 }, ct);
    /// </code>
    /// </example>
    public Task<GitCommandResult> UnstageLinesAsync(
        string repositoryPath,
        DiffFile file,
        DiffHunk hunk,
        ISet<int> lineIndexes,
        CancellationToken cancellationToken) =>
        ApplyPartialAsync(repositoryPath, file, hunk, lineIndexes, PatchBuilder.ApplyTarget.Index, PatchBuilder.ApplyDirection.Reverse, cancellationToken);

    /// <summary>Reverts only the chosen <paramref name="lineIndexes" /> of one hunk in the work tree (risky).</summary>
    /// <example>
    /// <code>
    /// await staging.DiscardLinesAsync(repoPath, diffFile, hunk, new HashSet&lt;int&gt; { 0 }, ct);
    /// </code>
    /// </example>
    public Task<GitCommandResult> DiscardLinesAsync(
        string repositoryPath,
        DiffFile file,
        DiffHunk hunk,
        ISet<int> lineIndexes,
        CancellationToken cancellationToken) =>
        ApplyPartialAsync(repositoryPath, file, hunk, lineIndexes, PatchBuilder.ApplyTarget.WorkingTree, PatchBuilder.ApplyDirection.Reverse, cancellationToken);

    /// <summary>Resolves a merge conflict by taking one side.</summary>
    /// <example>
    /// <code>
    /// await staging.ResolveConflictAsync(repoPath, "src/merge.cs", side, ct);
    /// </code>
    /// </example>
    public Task<GitCommandResult> ResolveConflictAsync(
        string repositoryPath,
        string path,
        ConflictSide side,
        CancellationToken cancellationToken) =>
        RunAsync(repositoryPath, token => commands.ResolveConflictAsync(repositoryPath, path, side, token), cancellationToken);

    /// <summary>
    /// Appends ready-made <c>.gitignore</c> pattern lines for the given change, skipping any
    /// pattern the file already contains, then refreshes the repository state so the views
    /// notice the new ignore.
    /// </summary>
    /// <param name="repositoryPath">The repository whose root holds <c>.gitignore</c>.</param>
    /// <param name="patterns">Pattern lines as <see cref="FileChange.IgnorePatterns" /> lists them.</param>
    /// <param name="cancellationToken">Cancels the file write.</param>
    public async Task<GitCommandResult> AddToGitignoreAsync(
        string repositoryPath,
        IReadOnlyList<string> patterns,
        CancellationToken cancellationToken)
    {
        // Backslashes become slashes because .gitignore patterns use forward slashes; "bin\Debug "
        // becomes "bin/Debug". Blank entries are dropped and duplicates collapse by exact
        // case-sensitive match.
        var wanted = patterns
            .Select(p => p.Replace('\\', '/').Trim())
            .Where(p => p.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (wanted.Count == 0)
        {
            return GitCommandResult.NoOp("Add to .gitignore");
        }

        var file = Path.Combine(repositoryPath, ".gitignore");
        try
        {
            var existing = File.Exists(file)
                ? await File.ReadAllLinesAsync(file, cancellationToken)
                : Array.Empty<string>();

            // Existing lines are trimmed before the compare, so a pattern already present with
            // surrounding spaces is not appended again; comments and negations are compared as
            // plain text.
            var known = new HashSet<string>(existing.Select(l => l.Trim()), StringComparer.Ordinal);
            var toAdd = wanted.Where(p => !known.Contains(p)).ToList();
            if (toAdd.Count == 0)
            {
                return GitCommandResult.NoOp("Add to .gitignore");
            }

            // A file without a trailing newline would otherwise splice its last pattern onto
            // the first one appended, silently corrupting both.
            var lead = existing.Length > 0 && existing[^1].Length > 0
                ? Environment.NewLine
                : string.Empty;
            // Patterns are joined with the platform newline and the block always ends with one, so
            // the next append starts on a fresh line.
            var block = lead + string.Join(Environment.NewLine, toAdd) + Environment.NewLine;
            // UTF-8 without a byte-order mark, so creating the file does not put a BOM in front of
            // the first pattern.
            await File.AppendAllTextAsync(file, block, new System.Text.UTF8Encoding(false), cancellationToken);

            // The refresh runs only after a write that added lines; the no-op returns above skip
            // it. This path does not go through the scheduler.
            await state.RefreshAsync(repositoryPath, false, cancellationToken);
            // A successful append is reported as a no-op result, the same as when nothing needed
            // adding.
            return GitCommandResult.NoOp("Add to .gitignore");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures become a failure result; cancellation and other
            // exceptions propagate to the caller.
            return GitCommandResult.Synthetic("Add to .gitignore", GitFailureKind.Other,
                "Could not update .gitignore: " + ex.Message);
        }
    }

    private Task<GitCommandResult> ApplySelectionAsync(
        string repositoryPath,
        DiffFile file,
        IReadOnlyList<DiffHunk> hunks,
        PatchBuilder.ApplyTarget target,
        PatchBuilder.ApplyDirection direction,
        CancellationToken cancellationToken)
    {
        // An empty selection returns before scheduling, so no refresh runs.
        if (hunks.Count == 0)
        {
            return Task.FromResult(GitCommandResult.NoOp("Apply patch"));
        }

        // Binary files are refused before any git call because hunk patches apply only to text
        // diffs; no refresh runs for this refusal.
        if (file.IsBinary)
        {
            return Task.FromResult(GitCommandResult.Synthetic(
                "Apply patch", GitFailureKind.Other,
                "A binary file cannot be staged by hunk. Use the whole-file action instead."));
        }

        // The patch is built outside the scheduled work, from the DiffFile as the caller holds it;
        // if the file changed since that diff was read, the apply fails inside git rather than
        // here.
        var patch = PatchBuilder.BuildPatch(file, hunks);
        return RunAsync(repositoryPath, token => commands.ApplyPatchAsync(repositoryPath, patch, target, direction, token), cancellationToken);
    }

    private Task<GitCommandResult> ApplyPartialAsync(
        string repositoryPath,
        DiffFile file,
        DiffHunk hunk,
        ISet<int> lineIndexes,
        PatchBuilder.ApplyTarget target,
        PatchBuilder.ApplyDirection direction,
        CancellationToken cancellationToken)
    {
        if (file.IsBinary)
        {
            return Task.FromResult(GitCommandResult.Synthetic(
                "Apply patch", GitFailureKind.Other,
                "A binary file cannot be staged line by line. Use the whole-file action instead."));
        }

        // Direction goes into the builder as well as the apply, because which unselected lines
        // become context depends on whether the patch is applied forward or reversed.
        var patch = PatchBuilder.BuildPartialPatch(file, hunk, lineIndexes, direction);
        // A null patch means the chosen lines carry no change to apply, including an empty
        // lineIndexes set; this returns a no-op with no refresh.
        if (patch is null)
        {
            return Task.FromResult(GitCommandResult.NoOp("Apply patch"));
        }

        return RunAsync(repositoryPath, token => commands.ApplyPatchAsync(repositoryPath, patch, target, direction, token), cancellationToken);
    }

    private Task<GitCommandResult> RunAsync(
        string repositoryPath,
        Func<CancellationToken, Task<GitCommandResult>> action,
        CancellationToken cancellationToken) =>
        scheduler.RunAsync(repositoryPath, GitWorkKind.LocalWrite, async token =>
        {
            // Exceptions from the command itself are not caught, so a throwing command skips the
            // refresh and propagates.
            var result = await action(token);

            // Refresh unconditionally, even when the command reported failure: git may have
            // mutated the index or work tree before failing (e.g. a partially applied
            // patch), which would otherwise leave the published status stale.
            try
            {
                // Status is read inside the same scheduled LocalWrite work, so no other write can
                // run between the command and the read that gets published.
                var status = await queries.GetStatusAsync(repositoryPath, false, token);
                state.Publish(repositoryPath, status);
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                // The command itself has already finished; a failed follow-up refresh only
                // means the published status stays as last known.
            }

            return result;
        }, cancellationToken);

    /// <summary>
    /// Duplicates collapse by ordinal, case-sensitive match, so two changes for the same path, for
    /// example a staged and an unstaged entry, are sent once.
    /// </summary>
    private static IReadOnlyList<string> PathsOf(IReadOnlyList<FileChange> changes) =>
        changes.Select(c => c.Path).Distinct(StringComparer.Ordinal).ToList();
}
