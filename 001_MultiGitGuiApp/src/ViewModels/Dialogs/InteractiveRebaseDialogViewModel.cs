using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class InteractiveRebaseDialogViewModel : AsyncGitDialogViewModelBase<RebaseRequest>
{
    private readonly IGitHistoryService _history;
    private readonly IRepositoryOperationScheduler _scheduler;
    private readonly IRepositoryStateService _state;
    private readonly string _repositoryPath;
    /// <summary>
    /// Source of the load in flight, or null when none is running.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Bumped by each BeginLoad, InvalidateLoadedCommits and Cancel; a load may finish or report
    /// errors only while its captured value still matches.
    /// </summary>
    private long _loadGeneration;
    /// <summary>
    /// Set from the cached repository status in OnShownAsync; while true, accepting requires
    /// Autostash.
    /// </summary>
    private bool _isDirty;

    [ObservableProperty]
    private InteractiveRebaseTodoRowViewModel? _selectedItem;

    [ObservableProperty]
    private bool _autosquash;

    [ObservableProperty]
    private bool _rebaseMerges;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _notice;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isPublished;

    public InteractiveRebaseDialogViewModel(
        IGitHistoryService history,
        IRepositoryOperationScheduler scheduler,
        IRepositoryStateService state,
        string repositoryPath,
        string repositoryName,
        ILocalizationService localization,
        IDialogService dialogs,
        string? presetUpstream = null)
        : base(localization, dialogs)
    {
        _history = history;
        _scheduler = scheduler;
        _state = state;
        _repositoryPath = repositoryPath;
        RepositoryName = repositoryName;
        // One shared list of action choices, passed to every row.
        ActionChoices =
        [
            new RebaseActionChoice(RebaseTodoAction.Pick, localization.Get("RebaseActionPick")),
            new RebaseActionChoice(RebaseTodoAction.Reword, localization.Get("RebaseActionReword")),
            new RebaseActionChoice(RebaseTodoAction.Edit, localization.Get("RebaseActionEdit")),
            new RebaseActionChoice(RebaseTodoAction.Squash, localization.Get("RebaseActionSquash")),
            new RebaseActionChoice(RebaseTodoAction.Fixup, localization.Get("RebaseActionFixup")),
            new RebaseActionChoice(RebaseTodoAction.Drop, localization.Get("RebaseActionDrop")),
        ];
        // Writing the backing field skips OnUpstreamChanged, so no validation or invalidation runs
        // during construction.
        if (presetUpstream is { Length: > 0 })
        {
            _upstream = presetUpstream;
        }
    }

    public string RepositoryName { get; }

    public RangeObservableCollection<InteractiveRebaseTodoRowViewModel> Items { get; } = new();

    public IReadOnlyList<RebaseActionChoice> ActionChoices { get; }

    [ObservableProperty]
    private string _upstream = string.Empty;

    [ObservableProperty]
    private string _todoPreview = string.Empty;

    [ObservableProperty]
    private bool _autostash = true;

    /// <summary>
    /// For example, a dirty tree with Autostash off gives false even when commits are loaded and
    /// the upstream is valid.
    /// </summary>
    public bool CanAccept =>
        !IsBusy && Error is null && Upstream.Trim().Length > 0 && Items.Count > 0 && (!IsDirtyWorkingTree || Autostash);

    public bool IsDirtyWorkingTree => _isDirty;

    public bool ShowDirtyWarning => _isDirty && !Autostash;

    public override Task OnShownAsync(CancellationToken cancellationToken)
    {
        // A null or faulted status leaves the tree treated as clean and IsPublished unchanged.
        var status = _state.TryGet(_repositoryPath);
        if (status is not null && !status.IsFaulted)
        {
            _isDirty = status.IsDirty;
            // True only when a tracking branch exists and no local commits are ahead of it.
            IsPublished = status.HasUpstream && status.Ahead == 0;
            OnPropertyChanged(nameof(IsDirtyWorkingTree));
            OnPropertyChanged(nameof(ShowDirtyWarning));
            if (_isDirty)
            {
                // A dirty tree forces Autostash on; if the value changes, OnAutostashChanged
                // refreshes the warning and the accept state.
                Autostash = true;
            }
        }

        RefreshCanAccept();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task LoadCommitsAsync()
    {
        // A blank upstream clears the error and loads nothing; an invalid revision sets Error and
        // also stops the load.
        Error = Upstream.Trim().Length == 0 ? null : GitValidation.ValidateRevision(Upstream).Error;
        if (Error is not null || Upstream.Trim().Length == 0)
        {
            RefreshCanAccept();
            return;
        }

        // Cancels any earlier load and captures this load's generation for the checks below.
        var cancellation = BeginLoad(out var generation);
        try
        {
            IsBusy = true;
            Notice = null;
            await LoadCommitsCoreAsync(cancellation.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // Failures from a load that has been superseded, invalidated or cancelled are dropped.
            if (IsCurrentLoad(cancellation, generation))
            {
                Notice = error.Message;
                Error = error.Message;
            }
        }
        finally
        {
            // If another load or an invalidation now owns the state, this leaves IsBusy and the
            // accept state to it.
            EndLoad(cancellation, generation);
        }
    }

    private async Task LoadCommitsCoreAsync(CancellationToken cancellationToken)
    {
        // Trimmed once before awaiting, so later edits do not change this query.
        var upstream = Upstream.Trim();
        // The range "upstream..HEAD", such as "main..HEAD", selects commits reachable from HEAD
        // but not from upstream; int.MaxValue removes the count limit.
        var commits = await _scheduler.RunAsync(
            _repositoryPath,
            GitWorkKind.LocalRead,
            token => _history.GetLogAsync(
                _repositoryPath,
                RepositoryName,
                new LogQuery
                {
                    Revision = upstream + "..HEAD",
                    Take = int.MaxValue
                },
                token),
            cancellationToken).ConfigureAwait(true);

        // Rows are built in the reverse of the order the history service returns.
        var rows = commits
            .Reverse()
            .Select(commit =>
            {
                // A commit with summary "Fix" and body "Details\n" gives "Fix\n\nDetails"; a blank
                // body gives just "Fix".
                var message = string.IsNullOrWhiteSpace(commit.Body)
                    ? commit.Summary
                    : commit.Summary + "\n\n" + commit.Body.TrimEnd();
                // Each row gets RefreshPreview as a callback, so editing a row's action rebuilds
                // the preview.
                return new InteractiveRebaseTodoRowViewModel(
                    commit.Id,
                    commit.Summary,
                    message,
                    ActionChoices,
                    RefreshPreview);
            })
            .ToList();

        // Rows are replaced in one AddRange after the clear, and the first row is selected.
        Items.Clear();
        Items.AddRange(rows);
        SelectedItem = Items.FirstOrDefault();
        RefreshPreview();
        // An empty range shows a localized notice instead of leaving the list silently empty.
        Notice = Items.Count == 0 ? Localization.Get("InteractiveRebaseNoCommits") : null;
    }

    private CancellationTokenSource BeginLoad(out long generation)
    {
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;
        generation = ++_loadGeneration;
        return cancellation;
    }

    /// <summary>
    /// A load is current only if its source is still the stored one, its generation is the latest
    /// and it has not been cancelled.
    /// </summary>
    private bool IsCurrentLoad(CancellationTokenSource cancellation, long generation)
        => cancellation is not null
            && ReferenceEquals(_loadCancellation, cancellation)
            && generation == _loadGeneration
            && !cancellation.IsCancellationRequested;

    /// <summary>
    /// Bumping the generation makes any running load's EndLoad and error handler do nothing; the
    /// source is cancelled but not disposed here.
    /// </summary>
    private void InvalidateLoadedCommits()
    {
        ++_loadGeneration;
        _loadCancellation?.Cancel();
        if (Items.Count > 0)
        {
            Items.Clear();
        }

        SelectedItem = null;
        TodoPreview = string.Empty;
        IsBusy = false;
    }

    private void EndLoad(CancellationTokenSource cancellation, long generation)
    {
        if (!IsCurrentLoad(cancellation, generation))
        {
            return;
        }

        // Cleared before disposing, so later BeginLoad or Cancel calls do not touch a disposed
        // source.
        _loadCancellation = null;
        IsBusy = false;
        cancellation.Dispose();
        RefreshCanAccept();
    }

    [RelayCommand]
    private void MoveUp()
    {
        if (SelectedItem is null)
        {
            return;
        }

        var index = Items.IndexOf(SelectedItem);
        // The first row cannot move up; -1 means the selection is no longer in Items.
        if (index <= 0)
        {
            return;
        }

        Items.Move(index, index - 1);
        RefreshPreview();
    }

    [RelayCommand]
    private void MoveDown()
    {
        if (SelectedItem is null)
        {
            return;
        }

        var index = Items.IndexOf(SelectedItem);
        // With three rows, index 2 is the last and stays put.
        if (index < 0 || index >= Items.Count - 1)
        {
            return;
        }

        Items.Move(index, index + 1);
        RefreshPreview();
    }

    [RelayCommand(CanExecute = nameof(CanAccept))]
    private void Accept()
    {
        // Checked again in case the command is invoked while CanAccept is stale.
        if (_isDirty && !Autostash)
        {
            Error = Localization.Get("InteractiveRebaseDirtyNeedsAutostash");
            RefreshCanAccept();
            return;
        }

        try
        {
            // Row conversion or the builders may throw ArgumentException; the message is shown and
            // the dialog stays open.
            var todoItems = Items.Select(i => i.ToItem()).ToList();
            var content = RebaseTodoBuilder.Build(todoItems);
            var messageFiles = RebaseTodoBuilder.BuildMessageFiles(todoItems);
            Close(new RebaseRequest
            {
                Upstream = Upstream.Trim(),
                Interactive = true,
                TodoContent = content,
                MessageFiles = messageFiles,
                Autosquash = Autosquash ? GitSwitch.Enable : GitSwitch.Disable,
                RebaseMerges = RebaseMerges ? GitSwitch.Enable : GitSwitch.Disable,
                Autostash = Autostash ? GitSwitch.Enable : GitSwitch.Disable
            });
        }
        catch (ArgumentException error)
        {
            Error = error.Message;
            RefreshCanAccept();
        }
    }
    /// <summary>
    /// Bumps the generation and detaches the source before cancelling, so a pending load's EndLoad
    /// finds itself stale and does not dispose the source again.
    /// </summary>
    protected override void Cancel()
    {
        CancelAsyncWork();
        ++_loadGeneration;
        var cancellation = _loadCancellation;
        _loadCancellation = null;
        cancellation?.Cancel();
        cancellation?.Dispose();
        IsBusy = false;
        base.Cancel();
    }

    private void RefreshPreview()
    {
        try
        {
            var items = Items.Select(i => i.ToItem()).ToList();
            // An empty list gives an empty preview without calling the builder; a successful build
            // clears Error.
            TodoPreview = items.Count == 0 ? string.Empty : RebaseTodoBuilder.Build(items);
            Error = null;
        }
        catch (ArgumentException error)
        {
            TodoPreview = string.Empty;
            Error = error.Message;
        }

        RefreshCanAccept();
    }

    /// <summary>
    /// Raises change notice for the bound property and re-queries the command's CanExecute, which
    /// both read CanAccept.
    /// </summary>
    private void RefreshCanAccept()
    {
        OnPropertyChanged(nameof(CanAccept));
        AcceptCommand.NotifyCanExecuteChanged();
    }

    partial void OnUpstreamChanged(string value)
    {
        // Any upstream edit discards loaded rows, so commits must be reloaded for the new range.
        Error = value.Trim().Length == 0 ? null : GitValidation.ValidateRevision(value).Error;
        InvalidateLoadedCommits();
        RefreshCanAccept();
    }

    partial void OnAutostashChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowDirtyWarning));
        RefreshCanAccept();
    }

    /// <summary>
    /// Busy and error changes both feed CanAccept, so each one re-evaluates it.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => RefreshCanAccept();

    partial void OnErrorChanged(string? value) => RefreshCanAccept();
}
