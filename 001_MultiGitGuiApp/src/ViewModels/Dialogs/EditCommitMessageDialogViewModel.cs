using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>
/// Editor for an existing commit's message with a one-step Reset back to the original message.
/// Accept closes the dialog with the edited message.
/// </summary>
public sealed partial class EditCommitMessageDialogViewModel : DialogViewModelBase<string>
{
    /// <summary>
    /// Reset target and the baseline for CanReset; it is never changed after construction.
    /// </summary>
    private readonly string _original;

    public EditCommitMessageDialogViewModel(
        ILocalizationService localization,
        string shortId,
        string original,
        string current)
    {
        Localization = localization;
        ShortId = shortId;
        _original = original;
        // The field is assigned directly rather than through Message, so construction raises no
        // change notifications; when current equals original, Reset starts disabled.
        _message = current;
    }

    public ILocalizationService Localization { get; }

    /// <summary>Abbreviated identifier of the commit being edited.</summary>
    public string ShortId { get; }

    /// <summary>
    /// The editable commit message body.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AcceptCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetCommand))]
    private string _message;

    /// <summary>
    /// Accept stays disabled while the message is empty.
    /// </summary>
    public bool CanAccept => !string.IsNullOrWhiteSpace(Message);

    /// <summary>
    /// Reset is only meaningful once the body diverges from the original.
    /// </summary>
    public bool CanReset => !string.Equals(Message, _original, StringComparison.Ordinal);

    /// <summary>
    /// Restores the original message without closing the dialog.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReset))]
    private void Reset() => Message = _original;

    /// <summary>
    /// Closes the dialog with the current message.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAccept))]
    private void Accept() => Close(Message);
}
