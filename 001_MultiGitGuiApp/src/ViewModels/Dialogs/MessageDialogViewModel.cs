/*
 * Shows a title and a message, marked as an error or not, and closes with true.
 */
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class MessageDialogViewModel : DialogViewModelBase<bool>
{
    private readonly string _title;
    private readonly string _message;
    private readonly bool _isError;

    public MessageDialogViewModel(string title, string message, bool isError, ILocalizationService localization)
    {
        _title = title;
        _message = message;
        _isError = isError;
        Localization = localization;
    }

    public ILocalizationService Localization { get; }

    public string Title => _title;

    public string Message => _message;

    public bool IsError => _isError;

    [RelayCommand]
    private void Accept() => Close(true);

    /// <summary>
    /// Cancel also reports true, so the result cannot tell dismissal from acknowledgement; it only
    /// signals that the dialog closed.
    /// </summary>
    protected override void Cancel() => Close(true);
}
