/*
 * Presents a yes/no confirmation built from a ConfirmRequest. It closes with true when accepted
 * and false when cancelled. Every display property reads straight from the request, so none of
 * them change after construction.
 */
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class ConfirmDialogViewModel : DialogViewModelBase<bool>
{
    private readonly ConfirmRequest _request;

    public ConfirmDialogViewModel(ConfirmRequest request, ILocalizationService localization)
    {
        _request = request;
        Localization = localization;
    }

    public ILocalizationService Localization { get; }

    public string Title => _request.Title;

    public string Message => _request.Message;

    public string? Warning => _request.Warning;

    public bool HasWarning => !string.IsNullOrEmpty(_request.Warning);

    public IReadOnlyList<string> AffectedRepositories => _request.AffectedRepositories;

    public bool HasAffectedRepositories => _request.AffectedRepositories.Count > 0;

    /// <summary>
    /// The localized "Ok" text is used only when the request leaves ConfirmLabel null; an empty
    /// label is shown as it is.
    /// </summary>
    public string ConfirmLabel => _request.ConfirmLabel ?? Localization.Get("Ok");

    public bool IsDestructive => _request.IsDestructive;

    [RelayCommand]
    private void Accept() => Close(true);

    protected override void Cancel() => Close(false);
}
