/*
 * Routes every dialog request to one swappable IDialogService, so callers keep a single reference
 * while the window hosting dialogs changes. Each member forwards directly to the current target,
 * so results and HasOpenDialog reflect whichever target was set last.
 */
using System.Threading.Tasks;
using MultiGitGui.App.ViewModels.Dialogs;

namespace MultiGitGui.App.Services.Gerrit;

/// <summary>
/// Forwards every <see cref="IDialogService"/> call to whichever host is
/// currently active.
/// </summary>
public sealed class GerritDialogRouter : IDialogService
{
    /// <summary>
    /// Replaced in place, so a call already forwarded keeps running against the target that was
    /// current when it started.
    /// </summary>
    private IDialogService _target;

    /// <summary>
    /// The main service stays the target until SetTarget replaces it.
    /// </summary>
    public GerritDialogRouter(IDialogService mainDialogService) => _target = mainDialogService;

    /// <summary>
    /// Swaps the active dialog service target; future calls are forwarded to this.
    /// </summary>
    public void SetTarget(IDialogService target) => _target = target;

    public Task<bool> ConfirmAsync(ConfirmRequest request) => _target.ConfirmAsync(request);
    public Task<string?> PromptAsync(PromptRequest request) => _target.PromptAsync(request);
    public Task<PromptResult?> PromptWithOptionAsync(PromptRequest request) => _target.PromptWithOptionAsync(request);
    public Task<string?> PickFolderAsync(string title, string? startPath = null) => _target.PickFolderAsync(title, startPath);
    public Task<string?> PickFileAsync(string title, string? startPath = null) => _target.PickFileAsync(title, startPath);
    public Task ShowMessageAsync(string title, string message, bool isError = false) => _target.ShowMessageAsync(title, message, isError);
    public Task ShowSummaryAsync(LastOperationRecord record) => _target.ShowSummaryAsync(record);
    public Task<UnsavedEditsChoice> PromptUnsavedEditsAsync() => _target.PromptUnsavedEditsAsync();
    /// <summary>
    /// Reports only the current target's dialogs, not any still open on a previously set target.
    /// </summary>
    public bool HasOpenDialog => _target.HasOpenDialog;
    public Task<TResult?> ShowAsync<TResult>(object viewModel) => _target.ShowAsync<TResult>(viewModel);
}
