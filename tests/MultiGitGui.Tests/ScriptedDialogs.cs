using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels.Dialogs;

namespace MultiGitGui.Tests;

/// <summary>
/// The dialog service a user drives: confirmations are accepted, prompts answered with
/// <see cref="PromptAnswer"/>, and each shown dialog view model is loaded as the window shows it,
/// then handed to the next scripted step, which works it through its commands until it closes.
/// </summary>
internal sealed class ScriptedDialogs : IDialogService
{
    private readonly Queue<Func<object, Task>> _steps = new();

    public string PromptAnswer { get; set; } = string.Empty;

    public List<string> Messages { get; } = [];

    public bool HasOpenDialog => false;

    /// <summary>Queues the step for the next dialog view model shown.</summary>
    public void Next<T>(Func<T, Task> step) => _steps.Enqueue(viewModel => step((T)viewModel));

    public Task<bool> ConfirmAsync(ConfirmRequest request) => Task.FromResult(true);

    public Task<string?> PromptAsync(PromptRequest request) => Task.FromResult<string?>(PromptAnswer);

    public Task<PromptResult?> PromptWithOptionAsync(PromptRequest request) =>
        Task.FromResult<PromptResult?>(new PromptResult(PromptAnswer, false));

    public Task<string?> PickFolderAsync(string title, string? startPath = null) => Task.FromResult<string?>(null);

    public Task<string?> PickFileAsync(string title, string? startPath = null) => Task.FromResult<string?>(null);

    public Task ShowMessageAsync(string title, string message, bool isError = false)
    {
        Messages.Add(message);
        return Task.CompletedTask;
    }

    public Task ShowSummaryAsync(LastOperationRecord record) => Task.CompletedTask;

    public Task<UnsavedEditsChoice> PromptUnsavedEditsAsync() => Task.FromResult(UnsavedEditsChoice.Cancel);

    public async Task<TResult?> ShowAsync<TResult>(object viewModel)
    {
        var dialog = (IDialogViewModel)viewModel;
        var closed = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        dialog.Completed = result => closed.TrySetResult(result);
        if (viewModel is IAsyncDialogLifecycle lifecycle)
            await lifecycle.OnShownAsync(CancellationToken.None);
        await _steps.Dequeue()(viewModel);
        return (TResult?)await closed.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }
}
