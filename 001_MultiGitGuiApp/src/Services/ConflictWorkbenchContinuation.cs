/*
 * Resumes an interrupted repository operation after the user confirms it. ConfirmAndContinueAsync
 * does nothing while the rebase guard is babysitting the repository. It then maps the snapshot's
 * interrupt state to a sequencer operation and stops if none maps. Next it picks a label and asks
 * for confirmation naming the repository. Only after a yes does it rewrite the message file in the
 * git directory, when one is known, and ask the controller to continue.
 */
using MultiGitGui.App.ViewModels;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.Services;

/// <devdoc>
///   Continuation glue for the conflict resolution workbench. It asks the user to confirm,
///   then hands off to
///   <see cref="RepositoryOperationsController.ResolveSingleInterruptedAsync"/> to resume the
///   interrupted rebase, merge, revert, cherry-pick or apply.
/// </devdoc>
public sealed class ConflictWorkbenchContinuation : IConflictWorkbenchContinuation
{
    private readonly IDialogService _dialogs;
    private readonly ILocalizationService _localization;
    private readonly RepositoryOperationsController _controller;
    private readonly IRebaseSessionGuard _rebaseGuard;

    public ConflictWorkbenchContinuation(IDialogService dialogs, ILocalizationService localization,
        RepositoryOperationsController controller, IRebaseSessionGuard rebaseGuard)
    {
        _dialogs = dialogs;
        _localization = localization;
        _controller = controller;
        _rebaseGuard = rebaseGuard;
    }

    public async Task ConfirmAndContinueAsync(RepositoryStatusViewModel repository,
        RepoStatusSnapshot? snapshot)
    {
        if (_rebaseGuard.IsBabysitting(repository.RepositoryPath))
        {
            // The loop owns this repository; prompting here would mean racing it.
            return;
        }

        // A null snapshot counts as no interrupt, so Map receives RepositoryInterruptState.None; a
        // null result ends the method before any prompt is shown.
        var operation = SequencerCommand.Map(snapshot?.Interrupt ?? RepositoryInterruptState.None);
        if (operation is null)
        {
            return;
        }

        var label = repository.InterruptLabel ?? string.Empty;
        // When the view model has no interrupt label, a localized name per operation is used
        // instead; an operation outside the five listed leaves the label empty, so the prompt is
        // formatted with an empty string.
        if (string.IsNullOrEmpty(label))
        {
            label = operation switch
            {
                SequencerOperation.Rebase => _localization.Get("InterruptRebase"),
                SequencerOperation.CherryPick => _localization.Get("InterruptCherryPick"),
                SequencerOperation.Merge => _localization.Get("InterruptMerge"),
                SequencerOperation.Revert => _localization.Get("InterruptRevert"),
                SequencerOperation.ApplyMailbox => _localization.Get("InterruptApply"),
                _ => string.Empty
            };
        }

        var confirmed = await _dialogs.ConfirmAsync(new ConfirmRequest
        {
            Title = _localization.Get("ConflictContinueTitle"),
            Message = _localization.Format("ConflictContinuePrompt", label),
            AffectedRepositories = [repository.DisplayName],
            ConfirmLabel = _localization.Get("Continue")
        });
        if (!confirmed)
        {
            return;
        }

        // The rewrite runs before the continue call and is skipped when the snapshot is null or
        // carries no git directory.
        var gitDir = snapshot?.GitDir;
        if (!string.IsNullOrEmpty(gitDir))
        {
            SequencerConflictSection.TryRewriteMessageFile(gitDir);
        }

        await _controller.ResolveSingleInterruptedAsync(repository, SequencerAction.Continue);
    }
}
