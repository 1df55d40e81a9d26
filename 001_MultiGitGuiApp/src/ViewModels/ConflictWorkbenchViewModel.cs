/*
 * Shows one repository's unmerged files as a dialog, keeping the Conflicts list in step with the
 * repository's status snapshot. Every action (refresh, merge editor, take ours or theirs,
 * complete) ends with a targeted refresh of this repository's path followed by Rebuild, so the
 * list mirrors git's reported state rather than an assumed outcome. Completion is allowed only
 * while the list is empty, and it refreshes again before closing. CompleteAsyncWork unsubscribes
 * from the repository's change events, and internal test hooks, when set, take precedence over the
 * injected services.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels;

public sealed partial class ConflictWorkbenchViewModel
    : DialogViewModelBase<bool>, IAsyncDialogLifecycle
{
    private readonly ITargetedRefresh _targeted;
    private readonly ILocalizationService _localization;
    private readonly IDiffToolLauncher? _diffToolLauncher;
    private readonly StagingService? _staging;
    private readonly OperationCoordinator? _coordinator;
    private readonly IConflictWorkbenchContinuation? _continuation;
    private readonly IDialogService? _dialogs;
    /// <summary>
    /// Guards DetachRepository so the handler is removed only once, even if CompleteAsyncWork is
    /// called repeatedly.
    /// </summary>
    private bool _detached;

    public ConflictWorkbenchViewModel(
        RepositoryStatusViewModel repository,
        ITargetedRefresh targeted,
        ILocalizationService localization,
        IDiffToolLauncher? diffToolLauncher = null,
        // Optional so tests can pass null; the app DI supplies both.
        StagingService? staging = null,
        OperationCoordinator? coordinator = null,
        IConflictWorkbenchContinuation? continuation = null,
        IDialogService? dialogs = null)
    {
        Repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _targeted = targeted ?? throw new ArgumentNullException(nameof(targeted));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _diffToolLauncher = diffToolLauncher;
        _staging = staging;
        _coordinator = coordinator;
        _continuation = continuation;
        _dialogs = dialogs;
        // The subscription makes the list follow snapshot updates from any refresh, not only this
        // dialog's. The Rebuild call fills the list immediately, so the dialog opens already
        // populated.
        Repository.PropertyChanged += OnRepositoryChanged;
        Rebuild();
    }

    public RepositoryStatusViewModel Repository { get; }
    public ObservableCollection<FileChange> Conflicts { get; } = [];
    public string Title => _localization.Format("ConflictWorkbenchTitle", Repository.DisplayName);
    public string EmptyText => _localization.Get("ConflictWorkbenchEmpty");
    public string CompleteLabel => _localization.Get("ConflictComplete");
    public string RefreshLabel => _localization.Get("Refresh");
    public string TakeOursLabel => _localization.Get("ConflictTakeOurs");
    public string TakeTheirsLabel => _localization.Get("ConflictTakeTheirs");
    public bool HasConflicts => Conflicts.Count > 0;
    /// <summary>
    /// Gates CompleteCommand, so NotifyConflictState must run after every change to Conflicts or
    /// the button's enabled state goes stale.
    /// </summary>
    public bool CanComplete => Conflicts.Count == 0;

    [ObservableProperty]
    private FileChange? _selectedConflict;

    /// <summary>Raised when the workbench asks to be closed.</summary>
    public event EventHandler? RequestClose;

    /// <summary>Test hook. When set, production git and UI work are skipped.</summary>
    internal Func<RepositoryStatusViewModel, FileChange, Func<Task>, Task>? TestShowMergeEditor { get; set; }
    /// <summary>Test hook for accepting one side. When set, launcher-free simulation occurs.</summary>
    internal Func<string, string, ConflictSide, CancellationToken, Task<GitCommandResult>>? TestResolveConflict { get; set; }
    /// <summary>Test hook to avoid touching the shared coordinator in unit tests.</summary>
    internal Func<string, Func<CancellationToken, Task<GitCommandResult>>, IReadOnlyList<string>, Task<bool>>? TestRunSingle { get; set; }
    /// <summary>Test hook for terminal behavior after conflicts are gone.</summary>
    internal Func<RepositoryStatusViewModel, RepoStatusSnapshot, Task>? TestConfirmAndContinue { get; set; }
    internal Func<string, string, bool, Task>? TestShowMessage { get; set; }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await _targeted.RunAsync([Repository.RepositoryPath]);
        Rebuild();
    }

    [RelayCommand(CanExecute = nameof(CanComplete))]
    private async Task CompleteAsync()
    {
        // Refreshes first because the list may be stale. If conflicts still remain after Rebuild,
        // the dialog stays open and nothing else runs.
        await _targeted.RunAsync([Repository.RepositoryPath]);
        Rebuild();
        if (HasConflicts) return;

        // A conclusive refresh proved no unmerged files remain. Preserve the
        // sequencer before closing so terminal confirmation can be shown.
        var snapshotAtCompletion = Repository.Snapshot;
        RequestClose?.Invoke(this, EventArgs.Empty);
        Close(true);

        // A missing snapshot counts as RepositoryInterruptState.None. The continuation is invoked
        // only when Map yields a command for the captured interrupt state; otherwise the dialog
        // simply closes.
        if (SequencerCommand.Map(snapshotAtCompletion?.Interrupt
            ?? RepositoryInterruptState.None) is null)
            return;

        // Runs after Close(true), so any confirmation appears once the workbench is already
        // closed.
        if (TestConfirmAndContinue is not null)
            await TestConfirmAndContinue(Repository, snapshotAtCompletion).ConfigureAwait(false);
        else if (_continuation is not null)
            await _continuation.ConfirmAndContinueAsync(Repository, snapshotAtCompletion)
                .ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task OpenMergeEditorAsync(FileChange? change)
    {
        // An explicit command parameter wins over the current selection; with neither, the command
        // does nothing.
        var target = change ?? SelectedConflict;
        if (target is null) return;

        // Handed to the editor as its exit callback, so the list reflects whatever the user
        // resolved in the external tool.
        async Task RefreshAfterEditorExit()
        {
            await _targeted.RunAsync([Repository.RepositoryPath]);
            Rebuild();
        }

        try
        {
            // With neither the hook nor a launcher available, nothing is launched and no refresh
            // happens.
            if (TestShowMergeEditor is not null)
                await TestShowMergeEditor(Repository, target, RefreshAfterEditorExit)
                    .ConfigureAwait(false);
            else if (_diffToolLauncher is not null)
            {
                var failure = await _diffToolLauncher.LaunchMergeAsync(
                    Repository.RepositoryPath,
                    target.Path,
                    RefreshAfterEditorExit,
                    CancellationToken.None).ConfigureAwait(false);
                // A non-null result is a failure message, which is shown to the user; a null
                // result means the launch went ahead.
                if (failure is not null) await ReportOpenFailureAsync(failure).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            await ReportOpenFailureAsync(exception.Message).ConfigureAwait(false);
            // Refreshes even after a thrown failure, because git state may have changed before the
            // error. Errors from this refresh are swallowed.
            try
            {
                await _targeted.RunAsync([Repository.RepositoryPath]);
                Rebuild();
            }
            catch
            {
                // Keep the original local editor failure visible.
            }
        }
    }

    private async Task ReportOpenFailureAsync(string message)
    {
        // With neither the hook nor a dialog service, the message is not shown anywhere.
        if (TestShowMessage is not null)
            await TestShowMessage(_localization.Get("Error"), message, true).ConfigureAwait(false);
        else if (_dialogs is not null)
            await _dialogs.ShowMessageAsync(_localization.Get("Error"), message, true)
                .ConfigureAwait(false);
    }

    [RelayCommand]
    private Task TakeOursAsync(FileChange? change) =>
        TakeAsync(change, ConflictSide.Ours);

    [RelayCommand]
    private Task TakeTheirsAsync(FileChange? change) =>
        TakeAsync(change, ConflictSide.Theirs);

    private async Task TakeAsync(FileChange? change, ConflictSide side)
    {
        var target = change ?? SelectedConflict;
        if (target is null) return;

        var label = side == ConflictSide.Ours
            ? _localization.Get("ConflictTakeOurs")
            : _localization.Get("ConflictTakeTheirs");
        // The test path needs both hooks set; if only one is set, control falls through to the
        // services branch.
        if (TestRunSingle is not null && TestResolveConflict is not null)
        {
            await TestRunSingle(label, token =>
                    TestResolveConflict(Repository.RepositoryPath, target.Path, side, token),
                [Repository.RepositoryPath])
                .ConfigureAwait(false);
        }
        else if (_coordinator is not null && _staging is not null)
        {
            // Runs through the coordinator scoped to this repository's path, using the localized
            // side label as the operation name. The returned bool is ignored, and Rebuild below
            // reads whatever snapshot is current afterwards.
            await _coordinator.RunSingleAsync(label, token =>
                    _staging.ResolveConflictAsync(
                        Repository.RepositoryPath, target.Path, side, token),
                [Repository.RepositoryPath])
                .ConfigureAwait(false);
        }
        else
        {
            // Without staging and coordinator, no side is taken; this branch only refreshes so the
            // list is at least current.
            await _targeted.RunAsync([Repository.RepositoryPath]);
        }

        Rebuild();
    }

    /// <summary>
    /// Goes through RefreshCommand rather than RefreshAsync so the command's running state is
    /// tracked. The cancellation token is not used.
    /// </summary>
    public Task OnShownAsync(CancellationToken cancellationToken) =>
        RefreshCommand.ExecuteAsync(null);
    public void CancelAsyncWork() { }
    public void CompleteAsyncWork() => DetachRepository();

    public void Rebuild()
    {
        // The list is rebuilt from scratch in the snapshot's order. A null snapshot or null
        // Changes leaves it empty, which enables Complete until the next refresh.
        Conflicts.Clear();
        if (Repository.Snapshot?.Changes is { } changes)
            foreach (var change in changes)
                if (change.Area == ChangeArea.Conflicted)
                    Conflicts.Add(change);
        NotifyConflictState();
    }

    private void OnRepositoryChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // Under INotifyPropertyChanged, a null or empty name means all properties changed, so it
        // also triggers a rebuild; changes to any other named property are ignored.
        if (eventArgs.PropertyName is not (null or "" or nameof(RepositoryStatusViewModel.Snapshot))) return;
        Rebuild();
    }

    private void DetachRepository()
    {
        if (_detached) return;
        _detached = true;
        Repository.PropertyChanged -= OnRepositoryChanged;
    }

    private void NotifyConflictState()
    {
        OnPropertyChanged(nameof(HasConflicts));
        OnPropertyChanged(nameof(CanComplete));
        OnPropertyChanged(nameof(EmptyText));
        // Makes the commands re-query CanExecute, so Complete becomes enabled exactly when the
        // list turns empty and disabled when conflicts reappear.
        CompleteCommand.NotifyCanExecuteChanged();
        RefreshCommand.NotifyCanExecuteChanged();
    }
}
