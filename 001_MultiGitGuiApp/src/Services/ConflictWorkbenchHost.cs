using MultiGitGui.App.ViewModels;
using MultiGitGui.App.Views;
using MultiGitGui.Core;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.Services;

/// <devdoc>
///   Decides whether the conflict workbench should appear as a modal dialog or, when the
///   dialog service is not attached, as a separate top-level window.
///
///   At most one workbench window is open per repository.
/// </devdoc>
public sealed class ConflictWorkbenchHost
{
    private readonly ITargetedRefresh _targeted;
    private readonly ILocalizationService _localization;
    private readonly IDiffToolLauncher _diffToolLauncher;
    private readonly StagingService _staging;
    private readonly OperationCoordinator _coordinator;
    private readonly IConflictWorkbenchContinuation _continuation;
    private readonly IDialogService _dialogs;
    private readonly Func<ConflictWorkbenchViewModel, ConflictWorkbenchWindow>? _windowFactory;
    /// <summary>
    /// Keys use PathComparer, so paths that the comparer treats as equal share one window.
    /// </summary>
    private readonly Dictionary<string, ConflictWorkbenchWindow> _windows =
        new(PathUtilities.PathComparer);

    public ConflictWorkbenchHost(ITargetedRefresh targeted, ILocalizationService localization,
        IDiffToolLauncher diffToolLauncher, StagingService staging, OperationCoordinator coordinator,
        IConflictWorkbenchContinuation continuation, IDialogService dialogs,
        Func<ConflictWorkbenchViewModel, ConflictWorkbenchWindow>? windowFactory = null)
    {
        _targeted = targeted;
        _localization = localization;
        _diffToolLauncher = diffToolLauncher;
        _staging = staging;
        _coordinator = coordinator;
        _continuation = continuation;
        _dialogs = dialogs;
        _windowFactory = windowFactory;
    }

    /// <summary>Open workbench windows, keyed by repository path.</summary>
    public IReadOnlyDictionary<string, ConflictWorkbenchWindow> Windows => _windows;

    public int Count => _windows.Count;

    /// <summary>
    ///   Open the workbench for a repository: focus the existing window when one is already
    ///   showing this repository, otherwise create one and show it.
    /// </summary>
    public void Show(RepositoryStatusViewModel repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        var key = repository.RepositoryPath;
        // A repeat Show for the same path focuses and refreshes the open window rather than
        // opening a duplicate.
        if (_windows.TryGetValue(key, out var existing))
        {
            existing.Activate();
            if (existing.DataContext is ConflictWorkbenchViewModel existingViewModel)
            {
                RefreshQuietly(existingViewModel);
            }
            return;
        }

        var viewModel = new ConflictWorkbenchViewModel(repository, _targeted, _localization,
            _diffToolLauncher, _staging, _coordinator, _continuation, _dialogs);
        // The factory, when supplied, replaces direct construction of the window.
        var window = _windowFactory is not null ? _windowFactory(viewModel) : new ConflictWorkbenchWindow(viewModel);
        _windows[key] = window;
        // Removing the entry on close lets the next Show for this path create a fresh window.
        window.Closed += (_, _) => _windows.Remove(key);
        window.Show();
        // The window is shown first, and the refresh runs without being awaited.
        RefreshQuietly(viewModel);
    }

    /// <summary>
    ///   Open as a modal dialog when the dialog service is attached, otherwise fall back to a
    ///   separate top-level window.
    /// </summary>
    public Task ShowDialogAsync(RepositoryStatusViewModel repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        // A null dialog service counts as not attached and falls back to a top-level window.
        var isAttached = false;
        if (_dialogs is not null)
        {
            if (_dialogs is DialogService dialogService)
            {
                isAttached = dialogService.IsAttached;
            }
            else
            {
                // Other implementations: assume they are attached.
                isAttached = true;
            }
        }

        if (isAttached)
        {
            var viewModel = new ConflictWorkbenchViewModel(repository, _targeted, _localization,
                _diffToolLauncher, _staging, _coordinator, _continuation, _dialogs!);
            return _dialogs!.ShowAsync<bool>(viewModel);
        }

        // Not attached: fall back to a separate top-level window.
        Show(repository);
        // On the fallback path the returned task completes at once, not when the window closes.
        return Task.CompletedTask;
    }

    /// <summary>
    /// The task is discarded. RefreshAsync catches every exception, so a failed refresh never
    /// surfaces to the caller.
    /// </summary>
    private static void RefreshQuietly(ConflictWorkbenchViewModel viewModel)
        => _ = RefreshAsync(viewModel);

    private static async Task RefreshAsync(ConflictWorkbenchViewModel viewModel)
    {
        try
        {
            await viewModel.RefreshCommand.ExecuteAsync(null);
        }
        catch (Exception)
        {
            // Refresh failures are ignored.
        }
    }
}
