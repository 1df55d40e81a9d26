/*
 * Commits the checked changes of several repositories in one batch, or discards them. A commit
 * first confirms leaving worktree edits and picks the target repositories. It then stops at the
 * first repository the rebase guard blocks, and when amending shows a preview confirmation and
 * requires a loaded baseline. Only then does one CommitRequest run through the coordinator with
 * per-repository inclusion paths. Discard gathers checked, non-conflicted files by repository,
 * optionally confirms, and discards each group, against the amend baseline revision when amending
 * and one is known. Both flows read the shared Groups, the Amend flag and the amend baseline
 * state.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Collections;

namespace MultiGitGui.App.ViewModels;

public sealed partial class ChangesViewModel : ObservableObject
{
    private async Task CommitCoreAsync()
    {
        if (!await ConfirmLeaveWorktreeEditsAsync())
        {
            return;
        }

        // Conflicted files never count as checked, so a repository whose only checked files are
        // conflicted contributes nothing.
        bool anyChecked = Groups.SelectMany(g => g.All)
            .Any(c => c.IsChecked && !c.IsConflicted);

        var targets = Groups.Where(g => HasCommittableChanges(g))
            .Select(g => g.Repository.ToTarget())
            .ToList();

        // With no checked file and neither Amend nor AllowEmpty, no repository qualifies, so the
        // list is emptied and the "nothing included" message is shown instead.
        if (!anyChecked && !Amend && !AllowEmpty)
        {
            targets = new List<BatchTarget>();
        }

        if (targets.Count == 0)
        {
            await _dialogs.ShowMessageAsync(
                Localization.Get("Commit"),
                Localization.Get("CommitNothingIncluded"));
            return;
        }

        // Every target is checked before anything is committed, so one blocked repository stops
        // the whole batch and no repository is committed on its own.
        foreach (var r in Groups.Where(g => targets.Any(t => t.RepositoryPath == g.Repository.RepositoryPath)))
        {
            string? guardMessage = _rebaseGuard?.GetLocalWriteBlockReason(r.Repository.RepositoryPath, r.Repository.Interrupt, true);
            if (guardMessage != null)
            {
                await _dialogs.ShowMessageAsync(
                    Localization.Get("Commit"),
                    guardMessage);
                return;
            }
        }

        if (Amend)
        {
            // The preview is loaded on demand so the confirmation can list each repository's
            // current head.
            if (AmendPreview.Count == 0)
            {
                await RefreshAmendPreviewAsync();
            }

            var publishedTargets = AmendPreview.Where(static i => i.IsPublished).ToList();
            // Several targets without KeepOriginalMessages means one message replaces every head
            // message, e.g. three targets formats AmendSameMessageConfirm with 3.
            string message = targets.Count > 1 && !KeepOriginalMessages
                ? Localization.Format("AmendSameMessageConfirm", targets.Count)
                : Localization.Get("AmendConfirmMessage");

            if (publishedTargets.Count > 0)
            {
                // Published heads put their warning in front of the base message and mark the
                // dialog destructive.
                message = Localization.Format("AmendPublishedConfirm", publishedTargets.Count) +
                          "\n\n" + message;
            }

            // Each affected line shows the first eight characters of the head id, or "?" when the
            // id is null or shorter than eight.
            bool confirmed = await _dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("AmendLastCommit"),
                Message = message,
                Warning = publishedTargets.Count > 0
                    ? Localization.Get("AmendPublishedWarningShort")
                    : null,
                AffectedRepositories = new ReadOnlyCollection<string>(AmendPreview
                    .Select(i => $"{i.RepositoryName}: {(i.HeadCommitId is { Length: >= 8 } oid ? oid[..8] : "?")} {i.HeadSummary}")
                    .ToList()),
                ConfirmLabel = Localization.Get("AmendLastCommit"),
                IsDestructive = publishedTargets.Count > 0
            });

            if (!confirmed)
            {
                return;
            }
        }

        if (Amend)
        {
            // Baselines are reloaded only when some target lacks a recorded revision.
            if (targets.Any(t => !_amendBaselineRevision.ContainsKey(t.RepositoryPath)))
            {
                await LoadAmendBaselineAsync();
            }

            // A target whose baseline still failed to load stops the commit and leaves the warning
            // text set.
            var unavailable = targets.Where(t => !_amendBaselineLoaded.Contains(t.RepositoryPath))
                .ToList();
            if (unavailable.Count > 0)
            {
                AmendWarningText = Localization.Get("AmendInspectFailed");
                await _dialogs.ShowMessageAsync(
                    Localization.Get("AmendLastCommit"),
                    Localization.Get("AmendInspectFailed"));
                return;
            }
        }

        var request = new CommitRequest
        {
            Message = CommitMessage,
            Amend = Amend,
            SignOff = SignOff,
            AllowEmpty = AllowEmpty,
            NoVerify = NoVerify,
            GpgSign = GpgSign,
            NoEdit = Amend && KeepOriginalMessages
        };

        IReadOnlyDictionary<string, IReadOnlyList<string>>? inclusion =
            GetCommitInclusionPathsByRepository();
        IReadOnlyDictionary<string, IReadOnlyList<FileChange>>? baselineTracked = null;
        // Baseline-tracked files are only gathered for an amend and stay null otherwise.
        if (Amend)
        {
            baselineTracked = GetBaselineTrackedByRepository();
        }

        bool allowPublished = _settings.Current.Ui.AllowAmendPublishedCommits;
        var summary = await _coordinator.RunAsync(
            Localization.Get("Commit"),
            targets.Count,
            async (progress, ct) => await _operations.CommitAsync(
                targets,
                request,
                inclusion,
                baselineTracked,
                progress,
                ct,
                allowPublished),
            showSummary: true);

        // One successful repository is enough to clear the message and amend flags. A null summary
        // or zero successes keeps the form as it was.
        if (summary != null && summary.SucceededCount > 0)
        {
            DiscardPreAmendUiSnapshot();
            CommitMessage = string.Empty;
            Amend = false;
            KeepOriginalMessages = false;
        }

        // Every path that reaches this point rebuilds, including runs where all repositories
        // failed.
        Rebuild();
    }

    /// <summary>
    /// A repository takes part in the commit when one of its files is checked (conflicted files
    /// never count), or for every repository when amending or allowing empty commits.
    /// </summary>
    private bool HasCommittableChanges(RepositoryChangesGroupViewModel group)
        => Amend || AllowEmpty || group.All.Any(c => c.IsChecked && !c.IsConflicted);

    private async Task DiscardSelectedCommandImpl()
    {
        var selected = Groups.SelectMany(g => g.All)
            .Where(c => c.IsChecked && !c.IsConflicted)
            .ToList();

        // Files are keyed by their repository view model, each group holding a read-only list of
        // the underlying changes.
        var groupsBeingDiscarded = selected.GroupBy(c => c.Repository)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<FileChange>)new ReadOnlyCollection<FileChange>(g.Select(c => c.Change).ToList()));

        if (groupsBeingDiscarded.Count == 0)
        {
            return;
        }

        // The count spans all repositories, e.g. two files in one and one in another gives 3 and
        // the DiscardFileCountMany text.
        int total = groupsBeingDiscarded.Sum(kvp => kvp.Value.Count);

        // With confirmation turned off in settings, the discard runs at once.
        if (_settings.Current.Ui.ConfirmDestructiveOperations)
        {
            bool confirmed = await _dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("DiscardFile"),
                Message = total == 1
                    ? Localization.Get("DiscardFileCountOne")
                    : Localization.Format("DiscardFileCountMany", total),
                Warning = Localization.Get("CleanWarning"),
                AffectedRepositories = new ReadOnlyCollection<string>(groupsBeingDiscarded.Keys.Select(k => k.DisplayName).ToList()),
                ConfirmLabel = Localization.Get("DiscardFile"),
                IsDestructive = true
            });

            if (!confirmed)
            {
                return;
            }
        }

        // While amending, a repository with a recorded baseline revision uses the overload that
        // takes that revision, and all others use the plain discard.
        await RunPerRepositoryAsync("Discard changes",
            groupsBeingDiscarded,
            async (repository, changes, token) =>
                Amend && _amendBaselineRevision.TryGetValue(repository, out string? baseline)
                    ? await _staging.DiscardAsync(repository, changes, baseline, token)
                    : await _staging.DiscardAsync(repository, changes, token),
            true);
    }
}
