/*
 * Collects one text value and an optional checkbox for a PromptRequest. The request's validator is
 * rerun on every Value change, and its outcome gates Accept. The result carries the trimmed text
 * and the checkbox state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class PromptDialogViewModel : DialogViewModelBase<PromptResult>
{
    private readonly PromptRequest _request;

    public PromptDialogViewModel(PromptRequest request, ILocalizationService localization)
    {
        _request = request;
        Localization = localization;
        // The backing fields are set directly, so OnValueChanged does not fire here. The explicit
        // Validate call below sets the initial Error and CanAccept.
        _value = request.InitialValue ?? string.Empty;
        // The option starts checked only when there is a label to show it.
        _optionChecked = request.OptionInitiallyChecked && !string.IsNullOrEmpty(request.OptionLabel);
        Validate();
    }

    public ILocalizationService Localization { get; }

    public string Title => _request.Title;

    public string Label => _request.Label;

    public string Watermark => _request.Watermark;

    public string? Hint => _request.Hint;

    public bool HasHint => !string.IsNullOrEmpty(_request.Hint);

    public string? OptionLabel => _request.OptionLabel;

    public string? OptionHint => _request.OptionHint;

    public bool HasOption => !string.IsNullOrEmpty(_request.OptionLabel);

    public bool HasOptionHint => HasOption && !string.IsNullOrEmpty(_request.OptionHint);

    public bool CanAccept => Error is null;

    [ObservableProperty]
    private bool _optionChecked;

    [ObservableProperty]
    private string _value;

    [ObservableProperty]
    private string? _error;

    private void Validate()
    {
        // A request without a validator yields null here, so any value, even an empty one, can be
        // accepted.
        Error = _request.Validate?.Invoke(Value);
        OnPropertyChanged(nameof(CanAccept));
        AcceptCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanAccept))]
    private void Accept() => Close(new PromptResult(Value.Trim(), OptionChecked));

    partial void OnValueChanged(string value) => Validate();
}
