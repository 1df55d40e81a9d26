/*
 * Submodule, worktree, LFS and sparse-checkout commands for the refs view. Most follow one
 * pattern: check Repository and the relevant selection, gather input through dialogs, run one git
 * command through coordinator.RunSingleAsync against the repository path, then reload. LFS
 * commands refresh only the LFS region through RefreshLfsAsync. That method runs LoadLfsAsync on
 * the scheduler as a local read and compares _loadGeneration and the repository path to drop
 * results once the scope has changed. Sparse checkout starts reading the current sparse state from
 * the metadata cache while its dialog is open and passes it to the dialog when it arrives.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Threading;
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
    /// Works on every repository in the current scope, not only on Repository. An empty scope does
    /// nothing.
    /// </summary>
    [RelayCommand]
    private async Task UpdateSubmodulesAsync()
    {
        var targets = _scope.Targets;
        if (targets.Count == 0)
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("UpdateSubmodules"),
            async token =>
            {
                // Targets are updated one after another with init and recursion. The first failure
                // is returned at once and the remaining targets are skipped; otherwise the result
                // of the last target is returned.
                GitCommandResult? last = null;
                foreach (var target in targets)
                {
                    last = await commands.UpdateSubmodulesAsync(
                        target.RepositoryPath,
                        initialize: true,
                        recursive: true,
                        token);
                    if (!last.Succeeded)
                    {
                        return last;
                    }
                }

                // The NoOp fallback applies only if no command ran. With at least one target, last
                // always holds a result.
                return last ?? GitCommandResult.NoOp("Update submodules");
            },
            targets.Select(t => t.RepositoryPath).ToArray());
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task AddSubmoduleAsync()
    {
        if (Repository is null)
        {
            return;
        }

        // A null result means the dialog was cancelled. Otherwise its URL, path and branch go
        // unchanged to the add command.
        var result = await dialogs.ShowAsync<AddSubmoduleDialogResult>(
            new AddSubmoduleDialogViewModel(Localization));
        if (result is null)
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("AddSubmodule"),
            token => commands.AddSubmoduleAsync(
                Repository.RepositoryPath,
                result.Url,
                result.Path,
                result.Branch,
                token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task UpdateSelectedSubmoduleAsync()
    {
        if (Repository is null || SelectedSubmodule is null)
        {
            return;
        }

        // Updates only the selected submodule path, initialising it and recursing, with remote set
        // to false.
        await coordinator.RunSingleAsync(
            Localization.Get("UpdateSubmoduleOne"),
            token => commands.UpdateSubmoduleAsync(
                Repository.RepositoryPath,
                SelectedSubmodule.Path,
                initialize: true,
                recursive: true,
                remote: false,
                token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task SyncSelectedSubmoduleAsync()
    {
        if (Repository is null || SelectedSubmodule is null)
        {
            return;
        }

        // Syncs only the selected submodule path, recursively.
        await coordinator.RunSingleAsync(
            Localization.Get("SyncSubmodule"),
            token => commands.SyncSubmodulesAsync(
                Repository.RepositoryPath,
                [SelectedSubmodule.Path],
                recursive: true,
                token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task DeinitSelectedSubmoduleAsync()
    {
        if (Repository is null || SelectedSubmodule is null)
        {
            return;
        }

        // Keeps the submodule so the confirmation and the deinit use the same path even if the
        // selection changes.
        var submodule = SelectedSubmodule;
        // This confirmation always appears, whatever ConfirmDestructiveOperations says, because
        // deinit runs with force.
        if (!await dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("DeinitSubmodule"),
                Message = Localization.Format("DeinitSubmoduleConfirm", submodule.Path),
                Warning = Localization.Get("CleanWarning"),
                AffectedRepositories = [Repository.DisplayName],
                ConfirmLabel = Localization.Get("DeinitSubmodule"),
                IsDestructive = true
            }))
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("DeinitSubmodule"),
            token => commands.DeinitSubmoduleAsync(
                Repository.RepositoryPath,
                submodule.Path,
                force: true,
                token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task SetSelectedSubmoduleBranchAsync()
    {
        if (Repository is null || SelectedSubmodule is null)
        {
            return;
        }

        var submodule = SelectedSubmodule;
        // The branch name is checked by the same GitValidation rule as local branch names; cancel
        // returns null.
        var branch = await dialogs.PromptAsync(new PromptRequest
        {
            Title = Localization.Get("SetSubmoduleBranch"),
            Label = Localization.Get("SubmoduleBranch"),
            Validate = value => GitValidation.ValidateBranchName(value).Error
        });
        if (branch is null)
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("SetSubmoduleBranch"),
            token => commands.SetSubmoduleBranchAsync(
                Repository.RepositoryPath,
                submodule.Path,
                branch,
                token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private void OpenSubmoduleAsRepository()
    {
        if (Repository is null || SelectedSubmodule is null)
        {
            return;
        }

        // Runs no git command. It raises AddRepositoryPathRequested with the submodule's path
        // joined to the repository path. By Path.Combine rules, a rooted submodule path replaces
        // the repository path.
        AddRepositoryPathRequested?.Invoke(
            this,
            Path.Combine(Repository.RepositoryPath, SelectedSubmodule.Path));
    }

    [RelayCommand]
    private async Task CopySubmoduleUrlAsync()
    {
        // Copies only a non-empty URL; with no selection or no URL nothing happens.
        var url = SelectedSubmodule?.Url;
        if (!string.IsNullOrEmpty(url))
        {
            await shell.CopyTextAsync(url);
        }
    }

    [RelayCommand]
    private async Task AddWorktreeAsync()
    {
        if (Repository is null)
        {
            return;
        }

        // The default start commit is the tip of the current local branch. If there is none, it is
        // the head of the main worktree. If neither exists, null is passed to the dialog.
        var currentCommit = LocalBranches.FirstOrDefault(branch => branch.IsCurrent)?.TipCommitId
            ?? Worktrees.FirstOrDefault(worktree => worktree.IsMain)?.HeadCommitId;

        // The dialog gets the local branch names to choose from, and its result decides whether a
        // branch is created, checked out or detached.
        var result = await dialogs.ShowAsync<AddWorktreeDialogResult>(
            new AddWorktreeDialogViewModel(dialogs, LocalBranches.Select(branch => branch.Name).ToArray(), currentCommit, Localization));
        if (result is null)
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("WorktreeAdd"),
            token => commands.AddWorktreeAsync(
                Repository.RepositoryPath,
                result.WorktreePath,
                result.Branch,
                result.StartPoint,
                result.CreateBranch,
                result.Detach,
                token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task RemoveWorktreeAsync()
    {
        if (Repository is null || SelectedWorktree is null)
        {
            return;
        }

        var worktree = SelectedWorktree;
        // The main worktree is never removed; a message explains this instead.
        if (worktree.IsMain)
        {
            await dialogs.ShowMessageAsync(
                Localization.Get("WorktreeRemove"),
                Localization.Get("WorktreeMainCannotRemove"));
            return;
        }

        // Locked worktrees are also refused with a hint, because removal below runs without force.
        if (worktree.IsLocked)
        {
            await dialogs.ShowMessageAsync(
                Localization.Get("WorktreeRemove"),
                Localization.Get("WorktreeLockedHint"));
            return;
        }

        // This confirmation always appears, whatever ConfirmDestructiveOperations says.
        if (!await dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("WorktreeRemove"),
                Message = Localization.Format("WorktreeRemoveConfirm", worktree.Path),
                Warning = Localization.Get("CleanWarning"),
                AffectedRepositories = [Repository.DisplayName],
                ConfirmLabel = Localization.Get("WorktreeRemove"),
                IsDestructive = true
            }))
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("WorktreeRemove"),
            token => commands.RemoveWorktreeAsync(
                Repository.RepositoryPath,
                worktree.Path,
                force: false,
                token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task LockWorktreeAsync()
    {
        // Lock runs only for an unlocked worktree and unlock only for a locked one, so a repeated
        // click with the same selection does nothing.
        if (Repository is null || SelectedWorktree is null || SelectedWorktree.IsLocked)
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("WorktreeLock"),
            token => commands.LockWorktreeAsync(
                Repository.RepositoryPath,
                SelectedWorktree.Path,
                token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task UnlockWorktreeAsync()
    {
        if (Repository is null || SelectedWorktree is null || !SelectedWorktree.IsLocked)
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("WorktreeUnlock"),
            token => commands.UnlockWorktreeAsync(
                Repository.RepositoryPath,
                SelectedWorktree.Path,
                token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task MoveWorktreeAsync()
    {
        // The pattern excludes the main worktree and binds the selection to worktree.
        if (Repository is null || SelectedWorktree is not { IsMain: false } worktree)
        {
            return;
        }

        // A blank path fails validation, and the field label is shown as the error text.
        var newPath = await dialogs.PromptAsync(new PromptRequest
        {
            Title = Localization.Get("MoveWorktree"),
            Label = Localization.Get("WorktreePath"),
            InitialValue = worktree.Path,
            Validate = value => string.IsNullOrWhiteSpace(value) ? Localization.Get("WorktreePath") : null
        });
        // Cancelling the prompt or keeping the same path skips the move.
        if (newPath is null || newPath == worktree.Path)
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("MoveWorktree"),
            token => commands.MoveWorktreeAsync(Repository.RepositoryPath, worktree.Path, newPath, token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private async Task PruneWorktreesAsync()
    {
        if (Repository is null)
        {
            return;
        }

        // Prunes stale worktree records for the repository, then reloads the list.
        await coordinator.RunSingleAsync(
            Localization.Get("WorktreePrune"),
            token => commands.PruneWorktreesAsync(Repository.RepositoryPath, token),
            Repository.RepositoryPath);
        await ReloadLocalAsync();
    }

    [RelayCommand]
    private void OpenWorktreeInFileManager()
    {
        if (SelectedWorktree is not null)
        {
            // Opens the worktree folder in the file manager; no git command runs.
            shell.RevealInFileManager(SelectedWorktree.Path);
        }
    }

    [RelayCommand]
    private void AddWorktreeToWorkspace()
    {
        if (SelectedWorktree is not null)
        {
            // Asks the host, through AddRepositoryPathRequested, to add the worktree path as a
            // repository in the workspace.
            AddRepositoryPathRequested?.Invoke(this, SelectedWorktree.Path);
        }
    }

    [RelayCommand]
    private async Task RefreshLfsAsync()
    {
        if (Repository is null)
        {
            return;
        }

        // Captures the path and generation before any await, so the later checks can tell whether
        // SetScope or a reload has happened since.
        var repositoryPath = Repository.RepositoryPath;
        var generation = _loadGeneration;
        IsLfsLoading = true;
        try
        {
            // Runs with CancellationToken.None, so this refresh is not cancelled by scope changes.
            // Stale results are dropped by the generation and path checks instead.
            await scheduler.RunAsync(
                repositoryPath,
                GitWorkKind.LocalRead,
                token => LoadLfsAsync(repositoryPath, generation, token),
                CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // An error is shown only if the same repository and generation are still current;
            // otherwise it belongs to an earlier scope.
            if (generation == _loadGeneration
                && PathUtilities.PathComparer.Equals(repositoryPath, Repository?.RepositoryPath))
            {
                LfsStatusText = ex.Message;
            }
        }
        finally
        {
            // The same check in finally stops an older refresh from clearing IsLfsLoading while a
            // newer load is still running.
            if (generation == _loadGeneration
                && PathUtilities.PathComparer.Equals(repositoryPath, Repository?.RepositoryPath))
            {
                IsLfsLoading = false;
                OnPropertyChanged(nameof(ShowLfsEmpty));
            }
        }
    }

    [RelayCommand]
    private async Task TrackLfsPatternAsync()
    {
        // Track needs LFS to be installed, which LoadLfsAsync decides from the cached version
        // text.
        if (Repository is null || !LfsInstalled)
        {
            return;
        }

        var pattern = await dialogs.PromptAsync(new PromptRequest
        {
            Title = Localization.Get("LfsTrack"),
            Label = Localization.Get("LfsTrackPatternPrompt"),
            Validate = value => string.IsNullOrWhiteSpace(value) ? Localization.Get("LfsTrackPatternPrompt") : null
        });
        if (pattern is null)
        {
            return;
        }

        // Tracks the single pattern entered in the prompt.
        await coordinator.RunSingleAsync(
            Localization.Get("LfsTrack"),
            token => lfs.TrackAsync(Repository.RepositoryPath, [pattern], token),
            Repository.RepositoryPath);
        // Only the LFS region is reloaded afterwards, not the reference lists.
        await RefreshLfsAsync();
    }

    [RelayCommand]
    private async Task UntrackLfsPatternAsync()
    {
        if (Repository is null || SelectedLfsPattern is null)
        {
            return;
        }

        // Keeps the pattern text before the await, so a change of selection does not affect the
        // untrack.
        var pattern = SelectedLfsPattern.Pattern;
        await coordinator.RunSingleAsync(
            Localization.Get("LfsUntrack"),
            token => lfs.UntrackAsync(Repository.RepositoryPath, [pattern], token),
            Repository.RepositoryPath);
        await RefreshLfsAsync();
    }

    [RelayCommand]
    private async Task PullLfsAsync()
    {
        if (Repository is null || !LfsInstalled)
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("LfsPullAll"),
            token => lfs.PullAsync(Repository.RepositoryPath, token),
            Repository.RepositoryPath);
        await RefreshLfsAsync();
    }

    [RelayCommand]
    private async Task PruneLfsAsync()
    {
        if (Repository is null || !LfsInstalled)
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("LfsPrune"),
            token => lfs.PruneAsync(Repository.RepositoryPath, token),
            Repository.RepositoryPath);
        await RefreshLfsAsync();
    }

    [RelayCommand]
    private async Task OpenSparseCheckoutAsync()
    {
        if (Repository is null)
        {
            return;
        }

        // Keeps the repository for the whole flow, so every later step targets the same path even
        // if the scope changes.
        var repository = Repository;
        // The dialog opens showing the disabled state with no patterns.
        // ApplySparseStateWhenLoadedAsync later replaces that with the real state.
        var dialog = new SparseCheckoutDialogViewModel(
            SparseCheckoutState.Disabled,
            null,
            Localization);
        // Starts reading the sparse state before the dialog opens, so the query runs while the
        // user works in the dialog.
        var stateTask = metadata.GetOrRefreshAsync(
            repository.RepositoryPath,
            RepositoryMetadataField.SparseState,
            token => queries.GetSparseCheckoutStateAsync(repository.RepositoryPath, token),
            CancellationToken.None);
        // Fire and forget: the loaded state is pushed into the dialog whenever it arrives, even
        // while the dialog is open.
        _ = ApplySparseStateWhenLoadedAsync(dialog, stateTask);
        var result = await dialogs.ShowAsync<SparseCheckoutDialogResult>(dialog);
        if (result is null)
        {
            return;
        }

        SparseCheckoutState state;
        try
        {
            // Awaits the same task again after the dialog closes. If the state could not be read,
            // the message goes to Notice and nothing is changed.
            state = (await stateTask).Value;
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
            return;
        }

        // This confirmation always appears. The extra warning is shown only when the repository
        // has uncommitted changes.
        if (!await dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("SparseCheckout"),
                Message = Localization.Get("SparseCheckout") + "?" + Localization.Get("CleanWarning"),
                Warning = repository.IsDirty
                    ? Localization.Get("CleanWarning")
                    : null,
                AffectedRepositories = [repository.DisplayName],
                ConfirmLabel = Localization.Get("SparseCheckout"),
                IsDestructive = true
            }))
        {
            return;
        }

        await coordinator.RunSingleAsync(
            Localization.Get("SparseCheckout"),
            async token =>
            {
                // Disable ignores the patterns. Otherwise sparse checkout is first initialised in
                // the chosen cone mode if it was off, and then the patterns are set.
                if (result.Disable)
                {
                    return await commands.SparseCheckoutDisableAsync(
                        repository.RepositoryPath,
                        token);
                }

                // Uses the state read before the dialog opened. If init fails, its result is
                // returned and the set step is skipped.
                if (!state.IsEnabled)
                {
                    var inited = await commands.SparseCheckoutInitAsync(
                        repository.RepositoryPath,
                        result.Cone,
                        token);
                    if (!inited.Succeeded)
                    {
                        return inited;
                    }
                }

                return await commands.SparseCheckoutSetAsync(
                    repository.RepositoryPath,
                    result.Patterns,
                    result.Cone,
                    token);
            },
            repository.RepositoryPath);
        // Removes the cached sparse state so the next read queries git again instead of reusing
        // the state from before the change.
        metadata.Invalidate(
            repository.RepositoryPath,
            RepositoryMetadataField.SparseState);
        await ReloadLocalAsync();
    }

    /// <summary>
    /// Waits for the sparse state and posts it to the dialog on the UI thread. Failures are ignored
    /// here, because OpenSparseCheckoutAsync awaits the same task and reports the error in Notice
    /// if the dialog returns a result.
    /// </summary>
    private static async Task ApplySparseStateWhenLoadedAsync(
        SparseCheckoutDialogViewModel dialog,
        Task<RepositoryMetadataSnapshot<SparseCheckoutState>> stateTask)
    {
        try
        {
            var state = (await stateTask).Value;
            Dispatcher.UIThread.Post(() => dialog.ApplyLoadedState(state));
        }
        catch (Exception)
        {
        }
    }
}
