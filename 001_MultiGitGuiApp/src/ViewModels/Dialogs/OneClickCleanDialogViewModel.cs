/*
 * Confirms a one-click clean over the listed repositories, showing localized texts and offering
 * one RemoveUntracked option. Accepting closes with a OneClickCleanChoice carrying that option.
 * Cancelling closes with null, so a caller can tell a refusal apart from a run that keeps
 * untracked files.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class OneClickCleanDialogViewModel : DialogViewModelBase<OneClickCleanChoice>
{
    [ObservableProperty]
    private bool removeUntracked;

    public OneClickCleanDialogViewModel(
        IReadOnlyList<string> affectedRepositories,
        ILocalizationService localization)
    {
        AffectedRepositories = affectedRepositories;
        Localization = localization;
    }

    public ILocalizationService Localization { get; }
    public IReadOnlyList<string> AffectedRepositories { get; }
    /// <summary>
    /// Lets the view show the repository list only when at least one repository is affected.
    /// </summary>
    public bool HasAffectedRepositories => AffectedRepositories.Count > 0;
    public string Title => Localization.Get("OneClickCleanTitle");
    public string Warning => Localization.Get("OneClickCleanWarning");
    public string ConfirmLabel => Localization.Get("OneClickCleanRun");

    [RelayCommand]
    private void Accept() => Close(new OneClickCleanChoice(RemoveUntracked));

    protected override void Cancel() => Close(null);
}

public sealed record OneClickCleanChoice(bool RemoveUntracked);
