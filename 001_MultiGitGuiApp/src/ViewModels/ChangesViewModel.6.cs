using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using System.Threading;
using System.IO;

namespace MultiGitGui.App.ViewModels;

public sealed partial class ChangesViewModel : ObservableObject
{
    /// <summary>
    /// Loads the change statistics (+N −M) for the visible uncommitted files.
    /// For each repository it uses the same reference diff the file's diff panel uses —
    /// baseline → work tree when amending, HEAD → work tree otherwise.
    /// </summary>
    private async Task LoadChangeStatisticsAsync(IReadOnlyList<RepositoryChangesGroupViewModel> visibleGroups, CancellationToken outer)
    {
        // Cancels on either the caller's token or the current enrichment source. With no
        // enrichment source, only the caller's token applies.
        using var link = CancellationTokenSource.CreateLinkedTokenSource(outer, _enrichmentCts?.Token ?? CancellationToken.None);
        var token = link.Token;
        // Captured once, so the finally releases the same limiter that was waited on even if the
        // field is reassigned meanwhile.
        var semaphore = _enrichmentLimiter;
        Func<RepositoryChangesGroupViewModel, Task> loadGroup = async group =>
        {
            // Waiting stays outside the try, so a wait cancelled here never reaches the finally
            // and never releases a slot it did not take. That cancellation also escapes to the
            // caller and stops the remaining groups.
            await semaphore.WaitAsync(token);
            try
            {
                token.ThrowIfCancellationRequested();
                // Snapshots, so the numstat loop and the failure fallback below walk the same
                // rows.
                var tracked = group.Tracked.ToList();
                var conflicts = group.Conflicts.ToList();
                // --numstat names post-paths, so a row can miss for renames. Fall back to the
                // pre-path and finally to "stats unknown" rather than showing an invented +0 −0.
                if (tracked.Count > 0)
                {
                    try
                    {
                        // An amend without a recorded baseline for this repository falls back to
                        // HEAD, matching the diff panel's choice.
                        var numstat = Amend && _amendBaselineRevision.TryGetValue(group.Repository.RepositoryPath, out var baseline)
                            ? await _queries.GetWorkTreeNumstatAsync(group.Repository.RepositoryPath, baseline, token)
                            : await _queries.GetHeadWorkTreeNumstatAsync(group.Repository.RepositoryPath, token);

                        token.ThrowIfCancellationRequested();
                        foreach (var item in tracked)
                        {
                            token.ThrowIfCancellationRequested();
                            if (numstat.TryGetValue(item.Path, out var stats))
                            {
                                item.Additions = stats.Additions;
                                item.Deletions = stats.Deletions;
                                item.IsBinary = stats.IsBinary;
                                item.IsStatsUnknown = false;
                            }
                            else if (!string.IsNullOrEmpty(item.Change.OriginalPath)
                                     && numstat.TryGetValue(item.Change.OriginalPath!, out var oldName))
                            {
                                item.Additions = oldName.Additions;
                                item.Deletions = oldName.Deletions;
                                item.IsBinary = oldName.IsBinary;
                                item.IsStatsUnknown = false;
                            }
                            else
                            {
                                item.IsStatsUnknown = true;
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch
                    {
                        // The tallies are extra information; a parse/IO failure must degrade to
                        // "stats unknown" on this group's rows, never fail the whole refresh.
                        if (token.IsCancellationRequested) { return; }
                        // Stops at the first sign of cancellation so a superseded refresh does not
                        // overwrite rows. The return still runs the finally.
                        foreach (var item in tracked) { if (token.IsCancellationRequested) { return; } item.IsStatsUnknown = true; }
                    }
                }

                if (conflicts.Count > 0)
                {
                    // Conflict stats are HEAD → work tree.
                    try
                    {
                        // A separate read from the tracked one, and always against HEAD even when
                        // amending.
                        var conflictNumstat = await _queries.GetHeadWorkTreeNumstatAsync(group.Repository.RepositoryPath, token);

                        token.ThrowIfCancellationRequested();
                        foreach (var item in conflicts)
                        {
                            token.ThrowIfCancellationRequested();
                            if (conflictNumstat.TryGetValue(item.Path, out var stats))
                            {
                                item.Additions = stats.Additions;
                                item.Deletions = stats.Deletions;
                                item.IsBinary = stats.IsBinary;
                                item.IsStatsUnknown = false;
                            }
                            else
                            {
                                // No HEAD entry for an unresolved-conflict row (the HEAD side is
                                // absent) — never claim +0 −0 here.
                                item.IsStatsUnknown = true;
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch
                    {
                        if (token.IsCancellationRequested) { return; }
                        foreach (var item in conflicts) { if (token.IsCancellationRequested) { return; } item.IsStatsUnknown = true; }
                    }
                }

                foreach (var untrackedItem in group.Untracked)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // A negative count means no count was produced.
                        var (count, isBinary) = LineStatsText.CountUntracked(Path.Combine(group.Repository.RepositoryPath, untrackedItem.Path), 2_000_000);
                        if (count < 0)
                        {
                            // No count available: never present it as +0 −0.
                            untrackedItem.IsStatsUnknown = true;
                        }
                        else
                        {
                            untrackedItem.Additions = count;
                            // Untracked content has no old side, so every line counts as an
                            // addition.
                            untrackedItem.Deletions = 0;
                            untrackedItem.IsBinary = isBinary;
                            untrackedItem.IsStatsUnknown = false;
                        }
                    }
                    catch
                    {
                        // A failure on one file marks only that file; the loop goes on with the
                        // rest.
                        if (token.IsCancellationRequested) { return; }
                        untrackedItem.IsStatsUnknown = true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Superseded by a newer refresh/scope change — intentionally silent.
            }
            finally
            {
                semaphore.Release();
            }
        };

        // Groups are awaited one after another, so this call holds at most one limiter slot at a
        // time.
        foreach (var group in visibleGroups)
        {
            await loadGroup(group);
        }
    }

    private async Task ApplySelectedChangeLinesAsync(
        bool staged,
        FileChangeViewModel change,
        Func<string, DiffFile, DiffHunk, ISet<int>, CancellationToken, Task<GitCommandResult>> applyLines,
        string operationName,
        (DiffFile File, DiffHunk Hunk, HashSet<int> Lines)? lineSelection = null,
        Func<string, DiffFile, IReadOnlyList<DiffHunk>, CancellationToken, Task<GitCommandResult>>? applyHunks = null,
        (DiffFile File, IReadOnlyList<DiffHunk> Hunks)? hunkSelection = null)
    {
        await RunOperationAsync(
            operationName,
            async token =>
            {
                // Builds the same reference diff the panel shows, so the selected hunks can be
                // matched against it. The amend baseline applies only to tracked, unstaged files.
                var document = staged
                    ? await _staging.GetPatchSourceAsync(change.Repository.RepositoryPath, change.Path, true, token)
                    : Amend && change.IsTracked && _amendBaselineRevision.TryGetValue(change.Repository.RepositoryPath, out var baseline)
                        ? await _staging.GetBaselineWorkTreePatchSourceAsync(change.Repository.RepositoryPath, change.Path, baseline, token)
                        : await _staging.GetHeadWorkTreePatchSourceAsync(change.Repository.RepositoryPath, change.Path, token);
                // Prefers the entry for this path and otherwise takes the first file in the
                // document.
                var file = document.Files.FirstOrDefault(f => f.Path == change.Path) ?? document.Files.FirstOrDefault();
                // An empty patch source means nothing to apply, which is reported as a no-op
                // rather than a failure.
                if (file is null) { return GitCommandResult.NoOp(operationName); }

                if (lineSelection is { } selection)
                {
                    // Maps the hunk shown earlier onto the freshly read diff. A null result means
                    // the file no longer matches what was shown.
                    var hunk = MatchHunk(file, selection.Hunk);
                    if (hunk is null) { return GitCommandResult.Synthetic(operationName, GitFailureKind.BadPath, "The file changed since the diff was shown. Refresh and try again."); }
                    return await applyLines(change.Repository.RepositoryPath, file, hunk, selection.Lines, token);
                }

                // Without a line selection, callers must pass both hunkSelection and applyHunks.
                // Hunks that no longer match are dropped, so only the matching ones get applied.
                var hunks = hunkSelection!.Value.Hunks.Select(h => MatchHunk(file, h)).Where(h => h is not null).Select(h => h!).ToList();
                // The failure is reported only when none of the chosen hunks still match.
                if (hunks.Count == 0) { return GitCommandResult.Synthetic(operationName, GitFailureKind.BadPath, "The file changed since the diff was shown. Refresh and try again."); }
                return await applyHunks!(change.Repository.RepositoryPath, file, hunks, token);
            });
    }
}
