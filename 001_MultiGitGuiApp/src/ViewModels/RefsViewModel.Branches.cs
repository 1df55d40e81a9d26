/*
 * Branch commands for the refs view. Each command first checks that a Repository is loaded and,
 * where it needs one, that a local or remote branch is selected. It then collects input or
 * confirmation through dialogs and hands the git work to the coordinator. That work is either a
 * single command against the repository path or a one-target operation that ends with a summary.
 * Every command except the interactive rebase, which only opens the rebase workbench, finishes
 * with ReloadLocalAsync so the lists show the result. Checkout, remote checkout and rebase first
 * call EnsureLocalWritesAllowedAsync, which stops them while the rebase workbench reports a block
 * reason.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels;

public sealed partial class RefsViewModel : ObservableObject
{
    /// <summary>
    /// Checks out the selected local branch without force. It goes through the multi-target
    /// operations path with a single target, so the coordinator shows a summary afterwards.
    /// </summary>
    [RelayCommand]
    private async Task CheckoutBranchAsync()
    {
        // With no repository or no selected local branch, the command does nothing.
        if (Repository is null || SelectedLocalBranch is null)
        {
            return;
        }

        // When local writes are blocked, EnsureLocalWritesAllowedAsync has already shown the
        // reason to the user, so the command just returns.
        if (!await EnsureLocalWritesAllowedAsync())
        {
            return;
        }

        await coordinator.RunAsync(
            Localization.Get("Checkout"),
            targetCount: 1,
            async (progress, token) =>
            {
                // The lambda reads Repository and SelectedLocalBranch at the moment it runs, not
                // when the command started.
                var targets = new[] { Repository.ToTarget() };
                return await operations.CheckoutAsync(
                    targets,
                    SelectedLocalBranch.Name,
                    [],
                    force: false,
                    progress,
                    token);
            },
            showSummary: true);
        // The reload runs after the operation whatever its outcome, so the current-branch marker
        // follows what git did.
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task CreateBranchAsync()
    {
        if (Repository is null)
        {
            return;
        }

        // A null answer means the prompt was cancelled. Each keystroke is checked by
        // GitValidation, and a non-null Error blocks confirming.
        var name = await dialogs.PromptAsync(new PromptRequest
        {
            Title = Localization.Get("CreateBranch"),
            Label = Localization.Get("ColBranch"),
            Validate = value => GitValidation.ValidateBranchName(value).Error
        });
        if (name is null)
        {
            return;
        }

        // Passes no start point and asks for checkout in the same call, so the new branch also
        // becomes the current one.
        await coordinator.RunSingleAsync(
            Localization.Get("CreateBranch"),
            token => commands.CreateBranchAsync(
                Repository.RepositoryPath,
                name,
                startPoint: null,
                checkout: true,
                token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task DeleteBranchAsync()
    {
        if (Repository is null || SelectedLocalBranch is null)
        {
            return;
        }

        // Keeps the branch that was selected, so both delete attempts and both dialogs use the
        // same branch even if the selection changes during the awaits.
        var branch = SelectedLocalBranch;

        // The first confirmation appears only when ConfirmDestructiveOperations is on. Because of
        // short-circuiting, with the setting off no dialog is shown and the delete goes ahead.
        if (_settings.Current.Ui.ConfirmDestructiveOperations
            && !await dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("DeleteBranch"),
                Message = branch.Name,
                AffectedRepositories = [Repository.DisplayName],
                ConfirmLabel = Localization.Get("Delete"),
                IsDestructive = true
            }))
        {
            return;
        }

        // Set inside the coordinator lambda and read after it completes, to decide whether a
        // forced delete should be offered.
        var unmerged = false;
        await coordinator.RunSingleAsync(
            Localization.Get("DeleteBranch"),
            async token =>
            {
                // A non-forced delete that git rejects is recognised as the unmerged case by
                // finding "not fully merged" in standard error, ignoring case. That failure is
                // replaced with a NoOp result and only the flag records it. Any other failure is
                // returned unchanged.
                var result = await commands.DeleteBranchAsync(Repository.RepositoryPath, branch.Name, force: false, token);
                if (!result.Succeeded && result.StandardError.Contains("not fully merged", StringComparison.OrdinalIgnoreCase))
                {
                    unmerged = true;
                    return GitCommandResult.NoOp(Localization.Get("DeleteBranch"));
                }

                return result;
            },
            Repository.RepositoryPath);

        // The second confirmation, with its warning, is shown whenever the branch was unmerged,
        // regardless of ConfirmDestructiveOperations. Only an explicit confirm runs the forced
        // delete.
        if (unmerged && await dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("DeleteBranch"),
                Message = branch.Name,
                Warning = Localization.Get("CleanWarning"),
                AffectedRepositories = [Repository.DisplayName],
                ConfirmLabel = Localization.Get("Delete"),
                IsDestructive = true
            }))
        {
            await coordinator.RunSingleAsync(
                Localization.Get("DeleteBranch"),
                token => commands.DeleteBranchAsync(Repository.RepositoryPath, branch.Name, force: true, token),
                Repository.RepositoryPath);
        }

        // The reload runs whether the branch was deleted, kept as unmerged, or force-deleted.
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task RenameBranchAsync()
    {
        if (Repository is null || SelectedLocalBranch is null)
        {
            return;
        }

        // Keeps the selected branch so the rename uses the old name it had before the prompt.
        var branch = SelectedLocalBranch;
        var name = await dialogs.PromptAsync(new PromptRequest
        {
            Title = Localization.Get("RenameBranch"),
            Label = Localization.Get("ColBranch"),
            InitialValue = branch.Name,
            Validate = value => GitValidation.ValidateBranchName(value).Error
        });
        // Cancelling the prompt or leaving the name unchanged skips the git call and the reload.
        if (name is null || name == branch.Name)
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("RenameBranch"),
            token => commands.RenameBranchAsync(Repository.RepositoryPath, branch.Name, name, token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task SetUpstreamAsync()
    {
        if (Repository is null || SelectedLocalBranch is null)
        {
            return;
        }

        var branch = SelectedLocalBranch;
        // This prompt has no validator and starts from the current upstream, which may be null.
        var upstream = await dialogs.PromptAsync(new PromptRequest
        {
            Title = Localization.Get("SetUpstream"),
            Label = Localization.Get("ColUpstream"),
            InitialValue = branch.Upstream,
            Watermark = "origin/main",
            Hint = Localization.Get("SetUpstream")
        });
        if (upstream is null)
        {
            return;
        }

        // An empty answer is passed as null rather than as an empty string; any other text is
        // passed as typed.
        await coordinator.RunSingleAsync(
            Localization.Get("SetUpstream"),
            token => commands.SetUpstreamAsync(Repository.RepositoryPath, branch.Name, upstream.Length == 0 ? null : upstream, token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task MergeBranchAsync()
    {
        if (Repository is null)
        {
            return;
        }

        // SelectedBranchName prefers the selected remote branch over the selected local one.
        var revision = SelectedBranchName();
        if (string.IsNullOrEmpty(revision))
        {
            return;
        }

        // The merge confirmation always appears; unlike delete, it does not depend on
        // ConfirmDestructiveOperations.
        if (!await dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("Merge"),
                Message = revision,
                AffectedRepositories = [Repository.DisplayName],
                ConfirmLabel = Localization.Get("Merge")
            }))
        {
            return;
        }

        // Merges the chosen revision into the current branch of this one repository through the
        // operations service, with a summary at the end.
        await coordinator.RunAsync(
            Localization.Get("Merge"),
            targetCount: 1,
            async (progress, token) =>
            {
                var targets = new[] { Repository.ToTarget() };
                return await operations.MergeAsync(
                    targets,
                    new MergeRequest { Revision = revision },
                    progress,
                    token);
            },
            showSummary: true);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task RebaseOntoBranch()
    {
        if (Repository is null)
        {
            return;
        }

        // The upstream is the selected remote branch if there is one, otherwise the selected local
        // branch.
        var upstream = SelectedBranchName();
        if (string.IsNullOrEmpty(upstream))
        {
            return;
        }

        if (!await EnsureLocalWritesAllowedAsync())
        {
            return;
        }

        // The dialog is built for this one repository with the chosen upstream. It returns a
        // prepared rebase, or null if cancelled.
        var dialog = new RebaseDialogViewModel(
            queries,
            scheduler,
            state,
            [Repository.ToTarget()],
            upstream,
            Localization,
            dialogs);
        var result = await dialogs.ShowAsync<PreparedRebaseResult>(dialog);
        if (result is null)
        {
            return;
        }

        // The progress count is twice the number of targets the dialog returned; for example, one
        // selected repository gives 2. RebaseFlowService runs the prepared rebase and calls back
        // into operations.RebaseAsync with the prepared targets.
        await coordinator.RunAsync(
            Localization.Get("Rebase"),
            targetCount: result.SelectedTargets.Count * 2,
            async (progress, token) => await rebaseFlow.RunPreparedAsync(
                result,
                pathToName: null,
                progress,
                token,
                prepared => operations.RebaseAsync(
                    prepared,
                    result.Request,
                    progress,
                    token)),
            showSummary: true);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private void InteractiveRebaseOntoBranch()
    {
        if (Repository is null)
        {
            return;
        }

        var upstream = SelectedBranchName();
        if (string.IsNullOrEmpty(upstream))
        {
            return;
        }

        // Only opens the rebase workbench in interactive mode with autosquash off. No git command
        // runs here and nothing is reloaded.
        rebaseWorkbench.Show(
            Repository,
            RebaseWorkbenchOpenRequest.Interactive(
                upstream,
                autosquash: false));
        _ = history;
        _ = state;
    }

    [RelayCommand]
    private async Task CheckoutRemoteBranchAsync()
    {
        if (Repository is null || SelectedRemoteBranch is null)
        {
            return;
        }

        if (!await EnsureLocalWritesAllowedAsync())
        {
            return;
        }

        // Git accepts the short branch name when a remote-tracking branch with
        // that name produces one unambiguous remote (e.g. "origin/main" ->
        // "main").
        var shortName = ShortRemoteBranchName(SelectedRemoteBranch);
        // Checks out by the short name without force, in the same way as a local checkout.
        await coordinator.RunAsync(
            Localization.Get("Checkout"),
            targetCount: 1,
            async (progress, token) => await operations.CheckoutAsync(
                [Repository.ToTarget()],
                shortName,
                [],
                force: false,
                progress,
                token),
            showSummary: true);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task DeleteRemoteBranchAsync()
    {
        // The pattern requires a selected remote branch with a non-empty RemoteName. It binds that
        // name to remote and the branch to selected.
        if (Repository is null || SelectedRemoteBranch is not { RemoteName: { Length: > 0 } remote } selected)
        {
            return;
        }

        // The short name is what the delete command receives, and the confirmation shows it as
        // "remote/shortName".
        var shortName = ShortRemoteBranchName(selected);
        if (!await dialogs.ConfirmAsync(new ConfirmRequest
        {
            Title = Localization.Get("DeleteBranch"),
            Message = remote + "/" + shortName,
            Warning = Localization.Get("PushForceWithLeaseWarning"),
            AffectedRepositories = [Repository.DisplayName],
            ConfirmLabel = Localization.Get("Delete"),
            IsDestructive = true
        }))
        {
            return;
        }

        // Deletes the branch on the remote named by the branch's RemoteName, then reloads so the
        // remote-tracking list updates.
        await coordinator.RunSingleAsync(
            Localization.Get("DeleteBranch"),
            token => commands.DeleteRemoteBranchAsync(Repository.RepositoryPath, remote, shortName, token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }
}
