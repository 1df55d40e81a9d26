/*
 * Partial-method hooks react to property changes by re-evaluating whether the commit and refresh
 * commands can run, re-laying out the file list, and saving the list's visibility to settings;
 * discards are routed to the matching staging overload.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.App.ViewModels;

public sealed partial class ChangesViewModel : ObservableObject
{
    partial void OnAllowEmptyChanged(bool value) => NotifyCommitCanExecute();

    partial void OnIsBusyChanged(bool value)
    {
        NotifyCommitCanExecute();
        RefreshCommand.NotifyCanExecuteChanged();
    }

    partial void OnShowFileListChanged(bool value)
    {
        NotifyFileListLayout();
        // Saves only when the stored value differs, so a change that already matches settings
        // triggers no update.
        if (_settings.Current.Ui.ShowChangesList != value)
        {
            _settings.Update(s => s.Ui.ShowChangesList = value);
        }
    }

    partial void OnFileListWidthChanged(double value) => NotifyFileListLayout();

    // While amending, discards reset to the baseline revision recorded for the repository.
    private Task<GitCommandResult> DiscardChanges(string repository, IReadOnlyList<FileChange> changes, CancellationToken token)
    {
        // Without amend mode or a recorded baseline, discard uses the overload that takes no
        // revision.
        if (!Amend || !_amendBaselineRevision.TryGetValue(repository, out var baseline))
        {
            return _staging.DiscardAsync(repository, changes, token);
        }
        return _staging.DiscardAsync(repository, changes, baseline, token);
    }
}
