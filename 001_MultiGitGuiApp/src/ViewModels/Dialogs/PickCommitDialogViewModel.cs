/*
 * Dialog view model that lets the user pick one commit from a list and closes with that commit as
 * its result. Commits arrive through the constructor or later through ApplyLoadedCommits, which
 * preselects the first one. Accepting is enabled only while a commit is selected and no notice is
 * shown.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core.Models;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class PickCommitDialogViewModel : DialogViewModelBase<CommitInfo>
{
    public RangeObservableCollection<CommitInfo> Commits { get; } = new();

    public PickCommitDialogViewModel(ILocalizationService localization, string titleKey = "CommitAsFixup")
    {
        Localization = localization;
        Title = localization.Get(titleKey);
    }

    public PickCommitDialogViewModel(
        IReadOnlyList<CommitInfo> commits,
        ILocalizationService localization,
        string titleKey = "CommitAsFixup")
        : this(localization, titleKey)
    {
        ApplyLoadedCommits(commits);
    }

    public ILocalizationService Localization { get; }
    public string Title { get; }
    public bool CanAccept => SelectedCommit != null && Notice == null;

    public void ApplyLoadedCommits(IReadOnlyList<CommitInfo> commits)
    {
        Commits.Clear();
        Commits.AddRange(commits);
        // Preselecting the first commit lets the dialog be accepted at once; an empty list leaves
        // nothing selected and sets the no-commits notice, which keeps CanAccept false.
        SelectedCommit = commits.Count > 0 ? commits[0] : null;
        Notice = commits.Count == 0 ? Localization.Get("InteractiveRebaseNoCommits") : null;
        // CanAccept is computed and the Notice setter does not raise it, so its change and the
        // command's enabled state are raised by hand after both properties are updated.
        OnPropertyChanged(nameof(CanAccept));
        AcceptCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanAccept))]
    private void Accept()
    {
        if (SelectedCommit is { } commit)
            Close(commit);
    }

    [ObservableProperty]
    private string? _notice;

    [ObservableProperty]
    private CommitInfo? _selectedCommit;

    /// <summary>
    /// Generated hook for the SelectedCommit setter that refreshes the derived CanAccept flag and
    /// the Accept command whenever the selection changes.
    /// </summary>
    partial void OnSelectedCommitChanged(CommitInfo? value)
    {
        OnPropertyChanged(nameof(CanAccept));
        AcceptCommand.NotifyCanExecuteChanged();
    }
}
