/*
 * Property-change handlers that keep dependent state in step: errors seed or clear their detail,
 * option flags are checked before plan commands refresh, and row selections drive the
 * commit-detail pane.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Git;

namespace MultiGitGui.App.ViewModels;

public sealed partial class RebaseWorkbenchViewModel : ObservableObject, IDialogViewModel, IAsyncDialogLifecycle
{
    partial void OnErrorChanged(string? value)
    {
        // A null error also clears its detail, while a new error fills the detail only when it is
        // empty.
        if (value is null)
        {
            ErrorDetail = null;
            return;
        }

        if (string.IsNullOrWhiteSpace(ErrorDetail))
            ErrorDetail = value;
    }

    partial void OnRootChanged(bool value)
    {
        // A true value is reset at once, and that reset re-enters this handler with false, which
        // refreshes the plan commands.
        if (value)
        {
            Root = false;
            return;
        }

        NotifyPlanCommands();
    }

    partial void OnAutosquashChanged(bool value)
    {
        if (value)
        {
            Autosquash = false;
            return;
        }

        NotifyPlanCommands();
    }

    partial void OnRebaseMergesChanged(bool value)
    {
        if (value)
        {
            RebaseMerges = false;
            return;
        }

        NotifyPlanCommands();
    }

    partial void OnReapplyCherryPicksChanged(bool value)
    {
        if (value && !SupportsReapplyCherryPicks)
            ReapplyCherryPicks = false;
    }

    partial void OnUpdateRefsChanged(bool value)
    {
        // When UpdateRefs is unsupported, the reset re-enters with false and reaches the reload
        // below.
        if (value && !SupportsUpdateRefs)
        {
            UpdateRefs = false;
            return;
        }

        LoadAffectedRefsAsync(CancellationToken.None);
    }

    partial void OnSelectedRowChanged(RebasePlanRowViewModel? value)
    {
        // Clearing the selection keeps the last loaded details.
        if (value is null)
            return;

        CommitDetails.LoadAsync(RepositoryPath, value.CommitId);
    }

    partial void OnSelectedDetailRowChanged(RebaseCommitFileRow? value)
    {
        CommitDetails.SelectedFile = value?.CommitFile;
        // Raised by hand because the selection is held by CommitDetails.
        OnPropertyChanged(nameof(SelectedDetailFile));
        CompareInDiffToolCommand.NotifyCanExecuteChanged();
    }
}
