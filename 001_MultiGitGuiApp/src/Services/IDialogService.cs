using MultiGitGui.App.ViewModels.Dialogs;

namespace MultiGitGui.App.Services;

/// <summary>
/// Shows the app's modal dialogs and pickers. Every call completes when the user answers; a
/// cancelled dialog yields false, null or the result type's default.
/// </summary>
public interface IDialogService
{
    /// <summary>True while any dialog is open.</summary>
    bool HasOpenDialog { get; }

    Task<bool> ConfirmAsync(ConfirmRequest request);

    Task<string?> PromptAsync(PromptRequest request);

    Task<PromptResult?> PromptWithOptionAsync(PromptRequest request);

    Task<string?> PickFolderAsync(string title, string? startPath = null);

    Task<string?> PickFileAsync(string title, string? startPath = null);

    Task ShowMessageAsync(string title, string message, bool isError = false);

    Task ShowSummaryAsync(LastOperationRecord record);

    Task<UnsavedEditsChoice> PromptUnsavedEditsAsync();

    /// <summary>Shows a dialog view model and returns its result, or default when it is cancelled.</summary>
    Task<TResult?> ShowAsync<TResult>(object viewModel);

    /// <summary>Shows a dialog whose result type follows from its view model.</summary>
    Task<TResult?> ShowAsync<TResult>(DialogViewModelBase<TResult> viewModel) => ShowAsync<TResult>((object)viewModel);
}
