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
    /// Loads the change statistics (+N −M) of one group's uncommitted files, holding one slot of
    /// <paramref name="semaphore"/> while it reads. It uses the same reference diff the file's diff
    /// panel uses — baseline → work tree when amending, HEAD → work tree otherwise.
    /// </summary>
    private async Task LoadGroupLineStatsAsync(RepositoryChangesGroupViewModel group, SemaphoreSlim semaphore, CancellationToken token)
    {
        // Waiting stays outside the try, so a wait cancelled here never reaches the finally
        // and never releases a slot it did not take. That cancellation also escapes to the
        // caller.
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
    }
}
