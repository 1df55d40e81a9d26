/*
 * Shows one commit's details in a dialog and decides whether, and how, that commit may be
 * rewritten. Loading and file selection are delegated to DetailsPane, and its change notifications
 * are re-raised here. After the details load, an eligibility check runs through the repository
 * scheduler as a local read; it sets the IsHead, IsRoot, IsPublished and IsReachable flags and the
 * reason that gates every rewrite command. Each rewrite command repeats that check before acting.
 * Rewording HEAD amends it in place, while every other rewrite closes the dialog and hands a
 * rebase request to the workbench.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using static MultiGitGui.Core.PathUtilities;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class CommitDetailsDialogViewModel : DialogViewModelBase<object>, IAsyncDialogLifecycle
{
    private readonly IGitQueryService _queries;
    private readonly IGitProcessRunner _runner;
    private readonly IGitRebaseCommands _rebase;
    private readonly IRepositoryOperationScheduler _scheduler;
    private readonly IRebaseSessionGuard _guard;
    private readonly ITargetedRefresh _targeted;
    private readonly ILocalizationService _localization;
    private readonly IDiffToolLauncher _diffTool;
    private readonly Action<RepositoryStatusViewModel, RebaseWorkbenchOpenRequest> _openWorkbench;
    /// <summary>
    /// Cancelled by CancelLifetime; the save and eligibility work started after the dialog is shown
    /// run under this token, so closing the dialog abandons them.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Makes CancelLifetime run its body at most once, even though both cancel and complete call
    /// it.
    /// </summary>
    private bool _completed;

    public CommitDetailsDialogViewModel(
        RepositoryStatusViewModel repository,
        CommitInfo commit,
        IGitQueryService queries,
        IGitProcessRunner runner,
        IGitRebaseCommands rebase,
        IRepositoryOperationScheduler scheduler,
        ILocalizationService localization,
        IDiffToolLauncher? diffTool = null,
        RebaseWorkbenchHost? workbench = null,
        IRebaseSessionGuard? guard = null,
        ITargetedRefresh? targeted = null,
        Action<RepositoryStatusViewModel, RebaseWorkbenchOpenRequest>? openWorkbench = null)
    {
        // Only the repository and commit are null-checked; the services are stored as given, and
        // the optional ones stay null when omitted.
        Repository = repository ?? throw new ArgumentNullException(nameof(repository));
        Commit = commit ?? throw new ArgumentNullException(nameof(commit));
        _queries = queries;
        _runner = runner;
        _rebase = rebase;
        _scheduler = scheduler;
        _localization = localization;
        _diffTool = diffTool;
        _guard = guard;
        _targeted = targeted;
        // The default opener forwards to the workbench host passed in and throws only when a
        // non-HEAD rewrite is actually routed without one.
        _openWorkbench = openWorkbench ?? ((repo, request) =>
        {
            if (workbench is null)
                throw new InvalidOperationException("A Rebase workbench host is required to rewrite an ancestor.");
            workbench.Show(repo, request);
        });
        Localization = localization;
        DetailsPane = new CommitDetailsViewModel(queries, scheduler, null);
        // Re-publishes the pane's state so bindings on this view model update. A Details change
        // also refreshes the editable message and the rewrite flags, because FullMessage, the
        // merge check and the eligibility lookup all read Details.
        DetailsPane.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(CommitDetailsViewModel.Details) or nameof(CommitDetailsViewModel.IsLoading)
                or nameof(CommitDetailsViewModel.ShowNoFiles) or nameof(CommitDetailsViewModel.SelectedFile))
            {
                if (e.PropertyName == nameof(CommitDetailsViewModel.Details))
                {
                    SyncEditableMessage();
                    NotifyRewriteCommands();
                }
                if (e.PropertyName == nameof(CommitDetailsViewModel.SelectedFile))
                    CompareInDiffToolCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(e.PropertyName);
                OnPropertyChanged(nameof(ShowNoFiles));
                OnPropertyChanged(nameof(SelectedFile));
                OnPropertyChanged(nameof(FullMessage));
                OnPropertyChanged(nameof(IsLoading));
            }
        };
    }

    public ILocalizationService Localization { get; }
    public RepositoryStatusViewModel Repository { get; }
    public CommitInfo Commit { get; }
    public CommitDetailsViewModel DetailsPane { get; }
    public RangeObservableCollection<CommitFileChange> Files => DetailsPane.Files;
    public CommitDetails? Details => DetailsPane.Details;
    public bool IsLoading => DetailsPane.IsLoading;
    public bool ShowNoFiles => DetailsPane.ShowNoFiles;
    public CommitFileChange? SelectedFile
    {
        get => DetailsPane.SelectedFile;
        set => DetailsPane.SelectedFile = value;
    }

    public string? FullMessage => FormatMessage(Details?.Commit ?? Commit);

    /// <summary>
    /// Used as the compare command's CanExecute; SelectedFile changes reach it through the pane
    /// handler above.
    /// </summary>
    private bool CanCompareInDiffTool => _diffTool is not null && SelectedFile is not null;

    [RelayCommand(CanExecute = nameof(CanCompareInDiffTool))]
    private async Task CompareInDiffToolAsync()
    {
        // The conditions are checked again at run time, and Details is also required because the
        // commit id and parents come from the loaded commit.
        if (_diffTool is null || SelectedFile is not { } file || Details is not { } details) return;
        var changeCommit = details.Commit;
        // Only the first parent is compared. For a root commit, parent is null and the left side
        // is labelled as empty.
        var parent = changeCommit.ParentIds.Length > 0 ? changeCommit.ParentIds[0] : null;
        var error = await _diffTool.LaunchFileDiffAsync(
            Repository.RepositoryPath,
            parent,
            changeCommit.Id,
            file.OriginalPath ?? file.Path,
            file.Path,
            parent is null ? _localization.Get("DiffToolSideEmpty") : _localization.Get("DiffToolSideParent"),
            changeCommit.ShortId);
        // Launch failures come back as a message and are shown through Error, not thrown.
        if (error is not null) Error = error;
    }

    /// <summary>
    /// Rewriting needs no blocking reason, no save in progress and no open message edit.
    /// </summary>
    public bool CanRewrite => string.IsNullOrEmpty(RewriteUnavailableReason) && !IsWorking && !IsEditingMessage;
    /// <summary>
    /// While HEAD's message is being edited, CanRewrite is false, so this second branch keeps the
    /// edit command enabled.
    /// </summary>
    public bool CanEditMessage => CanRewrite || (IsEditingMessage && IsHead && string.IsNullOrEmpty(RewriteUnavailableReason));
    /// <summary>
    /// Merge commits cannot be edited or split; the loaded commit is preferred over the one passed
    /// in.
    /// </summary>
    public bool CanEditContent => CanRewrite && !(Details?.Commit.IsMerge ?? Commit.IsMerge);
    public bool CanSplit => CanEditContent;
    public bool CanSaveMessage =>
        IsEditingMessage && IsHead && !IsWorking && string.IsNullOrEmpty(RewriteUnavailableReason) &&
        !string.IsNullOrWhiteSpace(EditableMessage);

    public RebaseWorkbenchOpenRequest? LastWorkbenchRequest { get; private set; }

    public Task OnShownAsync(CancellationToken cancellationToken) => LoadAsync(cancellationToken);

    public void CancelAsyncWork() => CancelLifetime();

    public void CompleteAsyncWork() => CancelLifetime();

    /// <summary>
    /// Cancelling and completing the dialog both end here; the second call returns at once.
    /// </summary>
    private void CancelLifetime()
    {
        if (_completed) return;
        _completed = true;
        _lifetime.Cancel();
        DetailsPane.Clear();
    }

    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        Error = null;
        // Work stops when either the dialog lifetime or the caller's token is cancelled.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, cancellationToken);
        var token = linked.Token;
        // The pane load takes no token, so cancellation is checked only after it returns.
        await DetailsPane.LoadAsync(Repository.RepositoryPath, Commit.Id);
        if (token.IsCancellationRequested) return;
        // Eligibility runs after the details load because ResolveEligibilityAsync prefers the
        // loaded commit's id and parents.
        await RefreshEligibilityAsync(token);
        SyncEditableMessage();
        NotifyRewriteCommands();
    }

    [RelayCommand(CanExecute = nameof(CanEditMessage))]
    private async Task EditMessageAsync()
    {
        // The repository may have changed while the dialog was open, so eligibility is re-checked
        // first.
        if (!await EnsureWritableAsync()) return;
        // Only HEAD can be reworded in place; any other commit is reworded through the workbench.
        if (IsHead)
        {
            IsEditingMessage = true;
            SyncEditableMessage();
            NotifyRewriteCommands();
            return;
        }
        RouteToWorkbench(RebaseTodoAction.Reword, armSplit: false);
    }

    [RelayCommand(CanExecute = nameof(CanSaveMessage))]
    private async Task SaveMessageAsync()
    {
        if (!await EnsureWritableAsync()) return;
        // A commit that stopped being HEAD during the re-check is skipped without an error,
        // because amending only rewrites HEAD.
        if (!IsHead) return;
        IsWorking = true;
        Error = null;
        try
        {
            var result = await _scheduler.RunAsync(Repository.RepositoryPath, GitWorkKind.LocalWrite, token =>
                _rebase.AmendMessageOnlyAsync(Repository.RepositoryPath, EditableMessage, token),
                _lifetime.Token);
            if (!result.Succeeded)
            {
                Error = result.FailureSummary;
                return;
            }
            IsEditingMessage = false;
            // The amend creates a new commit id, so the pane reloads HEAD instead of Commit, which
            // still holds the old id.
            await DetailsPane.LoadAsync(Repository.RepositoryPath, "HEAD");
            await RefreshEligibilityAsync(_lifetime.Token);
            // A targeted refresh runs only when that service was supplied.
            if (_targeted != null) await _targeted.RunAsync([Repository.RepositoryPath], _lifetime.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            // IsWorking has no command notifications of its own, so the rewrite commands are
            // re-notified here after success, failure or cancellation.
            IsWorking = false;
            NotifyRewriteCommands();
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditContent))]
    private async Task EditContentAsync()
    {
        if (!await EnsureWritableAsync()) return;
        RouteToWorkbench(RebaseTodoAction.Edit, armSplit: false);
    }

    [RelayCommand(CanExecute = nameof(CanSplit))]
    private async Task SplitAsync()
    {
        if (!await EnsureWritableAsync()) return;
        RouteToWorkbench(RebaseTodoAction.Edit, armSplit: true);
    }

    /// <summary>
    /// Returns true only when no reason blocks rewriting. A failed check stores the exception
    /// message as the reason and so returns false, while a cancelled check leaves the previous
    /// answer unchanged.
    /// </summary>
    private async Task<bool> EnsureWritableAsync()
    {
        await RefreshEligibilityAsync(_lifetime.Token);
        NotifyRewriteCommands();
        return string.IsNullOrEmpty(RewriteUnavailableReason);
    }

    private void RouteToWorkbench(RebaseTodoAction action, bool armSplit)
    {
        var commit = Details?.Commit ?? Commit;
        var isRootCommit = commit.ParentIds.Length == 0;
        // A root commit has no parent to rebase onto. Otherwise "^" names its first parent, so for
        // id abc123 the upstream is "abc123^" and the rebase starts just below the commit.
        var upstream = isRootCommit
            ? null
            : commit.Id + "^";
        LastWorkbenchRequest = RebaseWorkbenchOpenRequest.ForCommit(commit.Id, action, isRootCommit, upstream, armSplit);
        // The dialog closes with a null result before the workbench opens.
        Close(null);
        _openWorkbench(Repository, LastWorkbenchRequest);
    }

    internal async Task RefreshEligibilityAsync(CancellationToken cancellationToken)
    {
        try
        {
            var eligibility = await _scheduler.RunAsync(
                Repository.RepositoryPath,
                GitWorkKind.LocalRead,
                token => ResolveEligibilityAsync(token),
                cancellationToken);
            // All flags are taken from one snapshot, so they always agree with the reason.
            IsHead = eligibility.IsHead;
            IsRoot = eligibility.IsRoot;
            IsPublished = eligibility.IsPublished;
            IsReachable = eligibility.IsReachable;
            RewriteUnavailableReason = eligibility.Reason;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            RewriteUnavailableReason = ex.Message;
            Error = ex.Message;
        }
    }

    private readonly record struct RewriteEligibility(
        bool IsHead, bool IsRoot, bool IsPublished, bool IsReachable, string? Reason);

    /// <summary>
    /// Checks run in order and the first failure returns. Unresolvable commit: not reachable. No
    /// HEAD, faulted status or another work tree: drifted. Not in HEAD's history: not reachable.
    /// Contained in the upstream: published. Blocked by the rebase guard. Otherwise rewritable.
    /// </summary>
    private async Task<RewriteEligibility> ResolveEligibilityAsync(CancellationToken cancellationToken)
    {
        var repositoryPath = Repository.RepositoryPath;
        var commitReference = Details?.Commit.Id ?? Commit.Id;
        var resolved = await _queries.ResolveRevisionAsync(repositoryPath, commitReference, cancellationToken);
        if (resolved is null) return new RewriteEligibility(false, false, false, false, _localization.Get("CommitDetailsNotReachable"));

        var head = await _queries.ResolveRevisionAsync(repositoryPath, "HEAD", cancellationToken);
        if (head is null) return new RewriteEligibility(false, false, false, false, _localization.Get("CommitDetailsDrifted"));

        var status = await _queries.GetStatusAsync(repositoryPath, isBackgroundRefresh: false, cancellationToken);
        // A status that reports a different work tree path than the repository path counts as
        // drift.
        if (status.IsFaulted || (!string.IsNullOrEmpty(status.WorkTreePath) && !PathComparer.Equals(status.WorkTreePath, repositoryPath)))
            return new RewriteEligibility(false, false, false, false, _localization.Get("CommitDetailsDrifted"));

        // Any non-zero exit, including a git error, counts as not being an ancestor.
        if (!await IsAncestorAsync(repositoryPath, resolved, head, cancellationToken))
            return new RewriteEligibility(
                string.Equals(resolved, head, StringComparison.OrdinalIgnoreCase),
                (Details?.Commit ?? Commit).ParentIds.Length == 0, false, false,
                _localization.Get("CommitDetailsNotReachable"));

        var isHead = string.Equals(resolved, head, StringComparison.OrdinalIgnoreCase);
        var isRoot = (Details?.Commit ?? Commit).ParentIds.Length == 0;
        var upstream = status.Upstream;
        var published = false;
        // Without an upstream, or when it cannot be resolved, the commit counts as unpublished.
        if (!string.IsNullOrWhiteSpace(upstream))
        {
            var upstreamId = await _queries.ResolveRevisionAsync(repositoryPath, upstream, cancellationToken);
            if (upstreamId is not null)
                published = await IsAncestorAsync(repositoryPath, resolved, upstreamId, cancellationToken);
        }

        // Published commits stay reachable but are blocked from rewriting.
        if (published)
            return new RewriteEligibility(isHead, isRoot, true, true, _localization.Get("CommitDetailsPublished"));

        // While the guard blocks local writes, only HEAD may be rewritten, and only when the guard
        // allows a commit. The reason comes from the guard, or from a localized fallback.
        if (_guard?.BlocksLocalWrites(repositoryPath) == true)
        {
            if (!isHead || !_guard.AllowsCommit(repositoryPath))
                return new RewriteEligibility(
                    isHead, isRoot, false, true,
                    _guard.GetLocalWriteBlockReason(repositoryPath, status.Interrupt) ??
                    _localization.Get("RebaseWorkbenchWriteBlocked"));
        }
        // A null reason enables rewriting.
        return new RewriteEligibility(isHead, isRoot, false, true, null);
    }

    private async Task<bool> IsAncestorAsync(string repositoryPath, string ancestor, string descendant, CancellationToken cancellationToken)
    {
        var result = await _runner.RunAsync(new GitCommandRequest
        {
            WorkingDirectory = repositoryPath,
            Arguments = ["merge-base", "--is-ancestor", ancestor, descendant],
            IsBackgroundRead = true,
            Log = false,
            Label = "Test commit ancestry",
        }, cancellationToken);
        // git merge-base --is-ancestor exits with 0 when the first commit is in the second's
        // history, and a commit counts as its own ancestor.
        return result.ExitCode == 0;
    }

    private void SyncEditableMessage()
    {
        // A message being edited is left alone, so reloads never overwrite the user's text.
        if (!IsEditingMessage)
            EditableMessage = FullMessage!;
    }

    /// <summary>
    /// The Can* properties are computed, so both their property changes and each command's
    /// CanExecute must be raised by hand.
    /// </summary>
    private void NotifyRewriteCommands()
    {
        OnPropertyChanged(nameof(CanRewrite));
        OnPropertyChanged(nameof(CanEditMessage));
        OnPropertyChanged(nameof(CanEditContent));
        OnPropertyChanged(nameof(CanSplit));
        OnPropertyChanged(nameof(CanSaveMessage));
        EditMessageCommand.NotifyCanExecuteChanged();
        SaveMessageCommand.NotifyCanExecuteChanged();
        EditContentCommand.NotifyCanExecuteChanged();
        SplitCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// For example, summary "Fix" and body "More\n\n" give "Fix\n\nMore\n"; a blank body yields the
    /// summary alone.
    /// </summary>
    private static string FormatMessage(CommitInfo commit) => string.IsNullOrWhiteSpace(commit.Body)
        ? commit.Summary
        : commit.Summary + "\n\n" + commit.Body.TrimEnd() + "\n";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveMessageCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditMessageCommand))]
    private string _editableMessage = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditMessageCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveMessageCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditContentCommand))]
    [NotifyCanExecuteChangedFor(nameof(SplitCommand))]
    private bool _isEditingMessage;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditMessageCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditContentCommand))]
    [NotifyCanExecuteChangedFor(nameof(SplitCommand))]
    private bool _isHead;

    [ObservableProperty]
    private bool _isRoot;

    [ObservableProperty]
    private bool _isPublished;

    /// <summary>
    /// Starts true, so the commit counts as reachable until the first eligibility check says
    /// otherwise.
    /// </summary>
    [ObservableProperty]
    private bool _isReachable = true;

    /// <summary>
    /// Null or empty means rewriting is allowed; any other text is the message that explains the
    /// block.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditMessageCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditContentCommand))]
    [NotifyCanExecuteChangedFor(nameof(SplitCommand))]
    private string? _rewriteUnavailableReason;

    [ObservableProperty]
    private string? _error;

    /// <summary>
    /// Set only while a message save runs; it blocks the other rewrite commands through CanRewrite.
    /// </summary>
    [ObservableProperty]
    private bool _isWorking;
}
