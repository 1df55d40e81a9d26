/*
 * Shows modal dialogs inside the attached main window by swapping view models into its dialog
 * host, and wraps the platform folder and file pickers. Every dialog goes through ShowAsync. It
 * saves the currently shown dialog and the focused element on stacks, then awaits a completion
 * source that the view model's Completed callback resolves. On close it either restores the parent
 * dialog through a background dispatcher post or animates the dialog layer away. Attach must run
 * first; until then ShowAsync returns default and the pickers return null.
 */
using Avalonia.Input;
using Avalonia.Platform.Storage;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.App.Views;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;
using Avalonia.Threading;

namespace MultiGitGui.App.Services;

public sealed class DialogService : IDialogService
{
    private ILocalizationService loc;
    private IOperationLog log;
    private IShellService shell;

    /// <summary>
    /// Parent dialog view models displaced by nested dialogs. One is pushed only when a dialog was
    /// already showing, so a non-empty stack at close means returning to a parent rather than
    /// emptying the layer.
    /// </summary>
    private readonly Stack<object> _stack = new();
    /// <summary>
    /// Focused elements captured on every ShowAsync call, including the first, so closing the
    /// outermost dialog can put focus back in the main window.
    /// </summary>
    private readonly Stack<IInputElement?> _focusStack = new();
    /// <summary>
    /// Completion sources of dialogs still being awaited, kept so ForceCloseAll can resolve them
    /// all with null.
    /// </summary>
    private readonly Stack<TaskCompletionSource<object?>> _completionStack = new();
    private MainWindow? _window;
    /// <summary>
    /// Bumped when a dialog opens and when the layer fully closes; a posted parent restore compares
    /// it with the value it captured and skips itself if either happened in between.
    /// </summary>
    private long _restoreEpoch;
    /// <summary>
    /// A parent restore that has been posted but has not yet run; the next ShowAsync runs it at
    /// once instead.
    /// </summary>
    private Action? _pendingRestore;

    public DialogService(ILocalizationService localization, IOperationLog log, IShellService shell)
    {
        this.loc = localization;
        this.log = log;
        this.shell = shell;
    }

    public bool IsAttached => _window is not null;

    /// <summary>
    /// Replaces the window used by every other member, hooks Escape to cancel the top dialog, and
    /// hooks window close to cancel everything.
    /// </summary>
    public void Attach(MainWindow window)
    {
        _window = window;
        window.EscapePressed += (_, _) => CancelTopMost();
        window.Closed += (_, _) => ForceCloseAll();
    }

    public async Task<bool> ConfirmAsync(ConfirmRequest request)
    {
        return await ShowAsync<bool>(new ConfirmDialogViewModel(request, loc));
    }

    public async Task<string?> PromptAsync(PromptRequest request)
    {
        // The prompt's option is dropped here; a cancelled or unshown prompt yields null.
        return (await ShowAsync<PromptResult?>(new PromptDialogViewModel(request, loc)))?.Value;
    }

    public Task<PromptResult?> PromptWithOptionAsync(PromptRequest request)
    {
        return ShowAsync<PromptResult?>(new PromptDialogViewModel(request, loc));
    }

    /// <summary>
    /// Returns null when no window is attached or the platform cannot pick folders. Otherwise it
    /// returns the local path of the first chosen folder, or null when nothing is picked or the
    /// item has no local path.
    /// </summary>
    public async Task<string?> PickFolderAsync(string title, string? startPath = null)
    {
        IStorageProvider? provider = _window?.StorageProvider;
        if (provider is null || !provider.CanPickFolder)
        {
            return null;
        }

        IReadOnlyList<IStorageFolder> picked = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await TryGetFolderAsync(provider, startPath)
        });
        return picked.Count == 0 ? null : picked[0].TryGetLocalPath();
    }

    public async Task<string?> PickFileAsync(string title, string? startPath = null)
    {
        IStorageProvider? provider = _window?.StorageProvider;
        if (provider is null)
        {
            return null;
        }

        IReadOnlyList<IStorageFile> picked = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await TryGetFolderAsync(provider, startPath)
        });
        return picked.Count == 0 ? null : picked[0].TryGetLocalPath();
    }

    public Task ShowMessageAsync(string title, string message, bool isError = false)
    {
        return ShowAsync<bool>(new MessageDialogViewModel(title, message, isError, loc));
    }

    public Task ShowSummaryAsync(LastOperationRecord record)
    {
        // OpenInOutputPanel is handed to the summary so it can switch to the output panel filtered
        // by a repository name.
        return ShowAsync<bool>(new SummaryDialogViewModel(record, loc, shell, OpenInOutputPanel));
    }

    public async Task<UnsavedEditsChoice> PromptUnsavedEditsAsync()
    {
        return await ShowAsync<UnsavedEditsChoice>(new UnsavedEditsDialogViewModel(loc));
    }

    /// <summary>
    /// Does nothing unless the window's DataContext is the main view model; the tab is shown before
    /// its filter is set.
    /// </summary>
    private void OpenInOutputPanel(string repositoryName)
    {
        if (_window?.DataContext is not ViewModels.MainWindowViewModel vm)
        {
            return;
        }

        vm.ShowOutputPanelTabCommand.Execute(null);
        vm.Output.FilterText = repositoryName;
    }

    /// <summary>
    /// Returns default without showing anything when no window is attached or the view model is not
    /// an IDialogViewModel. A result of another type also becomes default, so a confirm completed
    /// with null gives false.
    /// </summary>
    public async Task<TResult?> ShowAsync<TResult>(object viewModel)
    {
        if (_window is null || viewModel is not IDialogViewModel dialog)
        {
            return default;
        }

        // RunContinuationsAsynchronously keeps the rest of ShowAsync from running inline inside
        // the view model's Completed call.
        TaskCompletionSource<object?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _completionStack.Push(completion);
        dialog.Completed = result => completion.TrySetResult(result);

        // A parent restore still queued from a nested close is applied now and its posted copy is
        // skipped, so the new dialog stacks on the parent rather than on the closed dialog.
        Interlocked.Increment(ref _restoreEpoch);
        Action? pendingRestore = _pendingRestore;
        _pendingRestore = null;
        pendingRestore?.Invoke();
        // For the first dialog this is null and is not pushed, while the focused element is always
        // pushed, so the two stacks can differ by one.
        object? previous = _window.DialogHost.DialogContent;
        IInputElement? previousFocus = _window.FocusManager!.GetFocusedElement();
        if (previous is not null)
        {
            _stack.Push(previous);
        }
        _focusStack.Push(previousFocus);
        bool didPush = false;

        try
        {
            await _window.PushDialogBackdropAsync();
            didPush = true;
        }
        catch (Exception exception)
        {
            // A failed backdrop capture is only logged and still counts as pushed, so the matching
            // pop runs on close.
            didPush = true;
            try { log.Error($"Dialog backdrop capture failed: {exception.Message}"); } catch { }
        }

        // The window may have closed during the backdrop await; the entries pushed above are then
        // undone and default is returned without showing anything.
        if (_window.IsClosed)
        {
            if (didPush) try { _window.PopDialogBackdrop(); } catch { }
            _completionStack.TryPop(out _);
            if (_stack.Count > 0) { _stack.Pop(); }
            _focusStack.TryPop(out _);
            dialog.Completed = null;
            return default;
        }
        // Content goes in before the layer becomes visible, so the layer never appears empty.
        _window.DialogHost.DialogContent = viewModel;
        _window.DialogLayer.IsVisible = true;
        _window.SetDialogModalState(true);
        _window.ResetDialogPlacement();
        _window.AnimateDialogIn();
        _window.FocusPreferredDialogControl();

        if (viewModel is IAsyncDialogLifecycle lifecycle)
        {
            StartLifecycle(lifecycle, completion.Task);
        }

        // The catch-all tries in the cleanup below let window teardown proceed even when backdrop
        // or stack calls fail.
        try
        {
            _window.DialogFrame.FreezeBackdrop();
            object? result = await completion.Task;
            return result is TResult cast ? cast : default;
        }
        finally
        {
            // Detaching Completed stops a late callback from reaching this finished source; the
            // source is popped only if it is still on top.
            dialog.Completed = null;
            if (_completionStack.Count > 0 && ReferenceEquals(_completionStack.Peek(), completion)) { _completionStack.Pop(); }
            if (_window.IsClosed)
            {
                if (didPush) try { _window.PopDialogBackdrop(); } catch { }
                if (_stack.Count > 0) { try { _stack.Pop(); } catch { } _focusStack.TryPop(out _); }
                else _focusStack.TryPop(out _);
            }
            else if (_stack.Count > 0)
            {
                // Parent restore is deferred to a Background post while the backdrop is popped
                // now. For example, A shows B and B closes, so A's restore is posted. If C opens
                // before the post runs, ShowAsync bumps the epoch and runs the restore inline, so
                // C stacks on A, and the post then sees the changed epoch and returns.
                object parentViewModel = _stack.Pop();
                IInputElement? focusToRestore = _focusStack.Pop();
                if (didPush) { _window.PopDialogBackdrop(); }
                long epoch = _restoreEpoch;
                Action restore = () =>
                {
                    _pendingRestore = null;
                    _window!.DialogHost.DialogContent = parentViewModel;
                    _window.ResetDialogPlacement();
                    MainWindow.FocusElement(focusToRestore);
                };
                _pendingRestore = restore;
                Dispatcher.UIThread.Post(() =>
                {
                    if (_window is null || _window.IsClosed || _restoreEpoch != epoch)
                    {
                        return;
                    }
                    restore();
                }, DispatcherPriority.Background);
            }
            else
            {
                // The epoch bump cancels any posted restore; the exit animation is awaited before
                // the content is cleared and the layer hidden.
                IInputElement? restoredFocus = _focusStack.Count > 0 ? _focusStack.Pop() : null;
                Interlocked.Increment(ref _restoreEpoch);
                _pendingRestore = null;
                await _window.AnimateDialogOutAsync();
                _window.DialogFrame.UnfreezeBackdrop();
                _window.DialogHost.DialogContent = null;
                _window.DialogLayer.IsVisible = false;
                _window.SetDialogModalState(false);
                _window.ResetDialogAnimationState();
                if (didPush) { _window.PopDialogBackdrop(); }
                MainWindow.FocusElement(restoredFocus);
            }
        }
    }

    public void CancelTopMost()
    {
        if (_window?.DialogHost.DialogContent is IDialogViewModel dialog)
        {
            dialog.RequestCancel();
        }
    }

    /// <summary>
    /// Cancels the visible dialog and all stacked ones, then resolves every pending completion with
    /// null, so awaiting callers return default whatever the view models do with the cancel.
    /// </summary>
    public void ForceCloseAll()
    {
        if (_window?.DialogHost.DialogContent is IDialogViewModel active)
        {
            active.RequestCancel();
        }
        foreach (IDialogViewModel dialog in _stack.OfType<IDialogViewModel>().ToArray())
        {
            dialog.RequestCancel();
        }
        foreach (TaskCompletionSource<object?> completion in _completionStack)
        {
            completion.TrySetResult(null);
        }
    }

    /// <summary>
    /// Runs OnShownAsync on the UI thread with a token that is cancelled if the dialog completes
    /// first. Cancellation is swallowed and other failures, including synchronous throws, are
    /// logged.
    /// </summary>
    private void StartLifecycle(IAsyncDialogLifecycle dialog, Task completion)
    {
        Dispatcher.UIThread.Post(async () =>
        {
            using CancellationTokenSource cancellation = new();
            Task shown;
            try
            {
                shown = dialog.OnShownAsync(cancellation.Token);
            }
            catch (Exception exception)
            {
                log.Error($"Dialog load failed: {exception.Message}");
                return;
            }
            Task first = await Task.WhenAny(shown, completion);
            if (!ReferenceEquals(first, shown))
            {
                cancellation.Cancel();
            }
            try { await shown; }
            catch (OperationCanceledException) { }
            catch (Exception exception) { log.Error($"Dialog load failed: {exception.Message}"); }
        });
    }

    /// <summary>
    /// Stays true across nested dialogs and turns false only when the outermost dialog closes.
    /// </summary>
    public bool HasOpenDialog => _window?.DialogLayer.IsVisible == true;

    /// <summary>
    /// Blank paths give null. An existing directory is used as is; any other path falls back to its
    /// parent directory. Any exception yields null, so a bad start path only loses the suggested
    /// location.
    /// </summary>
    private static async Task<IStorageFolder?> TryGetFolderAsync(IStorageProvider provider, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            string? candidate = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
            return candidate is { Length: > 0 } ? await provider.TryGetFolderFromPathAsync(candidate) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
