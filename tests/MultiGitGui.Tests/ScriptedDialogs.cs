using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels.Dialogs;

namespace MultiGitGui.Tests;

/// <summary>
/// The user's side of the program's dialogs in tests: confirmations say yes, prompts answer from
/// <see cref="Prompts"/> (else <see cref="PromptAnswer"/>), and each shown dialog view model is
/// loaded as the window shows it, then handed to the next queued step (<see cref="Next{T}"/>) or the
/// answer set for its type (<see cref="Answer{T}"/>), which works it as a user would until it
/// closes itself.
/// </summary>
internal sealed class ScriptedDialogs : IDialogService
{
    private readonly Dictionary<Type, Func<object, Task>> _answers = [];
    private readonly Queue<Func<object, Task>> _steps = new();

    public Queue<string?> Prompts { get; } = new();

    public string PromptAnswer { get; set; } = string.Empty;

    /// <summary>The prompts asked, in order.</summary>
    public List<PromptRequest> PromptRequests { get; } = [];

    /// <summary>The folders the folder picker answers with; null once empty.</summary>
    public Queue<string> Folders { get; } = new();

    /// <summary>Messages shown (title: text), in order.</summary>
    public List<string> Messages { get; } = [];

    public bool HasOpenDialog => false;

    public void Answer<T>(Func<T, Task> answer) => _answers[typeof(T)] = vm => answer((T)vm);

    /// <summary>Queues the step for the next dialog view model shown.</summary>
    public void Next<T>(Func<T, Task> step) => _steps.Enqueue(viewModel => step((T)viewModel));

    public Task<bool> ConfirmAsync(ConfirmRequest request) => Task.FromResult(true);

    public Task<string?> PromptAsync(PromptRequest request)
    {
        PromptRequests.Add(request);
        return Task.FromResult(Prompts.TryDequeue(out var answer) ? answer : PromptAnswer);
    }

    public Task<PromptResult?> PromptWithOptionAsync(PromptRequest request) =>
        Task.FromResult<PromptResult?>(new PromptResult(PromptAnswer, false));

    public Task<string?> PickFolderAsync(string title, string? startPath = null) =>
        Task.FromResult(Folders.TryDequeue(out var folder) ? folder : null);

    public Task<string?> PickFileAsync(string title, string? startPath = null) => Task.FromResult<string?>(null);

    public Task ShowMessageAsync(string title, string message, bool isError = false)
    {
        Messages.Add($"{title}: {message}");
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
        {
            await lifecycle.OnShownAsync(CancellationToken.None);
        }

        await (_steps.TryDequeue(out var step) ? step : _answers[viewModel.GetType()])(viewModel);
        return (TResult?)await closed.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }
}
