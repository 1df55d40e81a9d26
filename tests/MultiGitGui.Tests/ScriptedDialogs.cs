using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels.Dialogs;

namespace MultiGitGui.Tests;

/// <summary>
/// The user's side of the program's dialogs in tests: prompts answer from a queue, confirmations
/// say yes, and a dialog view model is handed to the answer the test set for its type, which works
/// it as a user would (its own properties and commands) until it closes itself.
/// </summary>
internal sealed class ScriptedDialogs : IDialogService
{
    private readonly Dictionary<Type, Func<object, Task>> _answers = [];

    public Queue<string?> Prompts { get; } = new();

    /// <summary>Messages shown (title: text), in order.</summary>
    public List<string> Messages { get; } = [];

    public bool HasOpenDialog => false;

    public void Answer<T>(Func<T, Task> answer) => _answers[typeof(T)] = vm => answer((T)vm);

    public Task<bool> ConfirmAsync(ConfirmRequest request) => Task.FromResult(true);

    public Task<string?> PromptAsync(PromptRequest request) => Task.FromResult(Prompts.Dequeue());

    public Task<PromptResult?> PromptWithOptionAsync(PromptRequest request) => throw new NotSupportedException();

    public Task<string?> PickFolderAsync(string title, string? startPath = null) => Task.FromResult<string?>(null);

    public Task<string?> PickFileAsync(string title, string? startPath = null) => Task.FromResult<string?>(null);

    public Task ShowMessageAsync(string title, string message, bool isError = false)
    {
        Messages.Add($"{title}: {message}");
        return Task.CompletedTask;
    }

    public Task ShowSummaryAsync(LastOperationRecord record) => Task.CompletedTask;

    public Task<UnsavedEditsChoice> PromptUnsavedEditsAsync() => throw new NotSupportedException();

    public async Task<TResult?> ShowAsync<TResult>(object viewModel)
    {
        var dialog = (IDialogViewModel)viewModel;
        var closed = new TaskCompletionSource<object?>();
        dialog.Completed = result => closed.TrySetResult(result);
        if (viewModel is IAsyncDialogLifecycle lifecycle)
        {
            await lifecycle.OnShownAsync(CancellationToken.None);
        }

        await _answers[viewModel.GetType()](viewModel);
        return (TResult?)await closed.Task;
    }
}
