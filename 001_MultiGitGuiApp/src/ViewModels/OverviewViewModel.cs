using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels;

/// <summary>
/// Drives the Overzicht screen, which lists every repository in the open scope as one
/// table. Rows flatten into repository roots plus expanded unpushed-commit children;
/// activating one raises an event for the shell to handle.
/// </summary>
public sealed partial class OverviewViewModel : ObservableObject, IDisposable
{
    private readonly IShellService _shell;
    private readonly IGitQueryService _queries;
    private readonly OverviewRowFlattener _rowFlattener;
    private bool _disposed;

    [ObservableProperty]
    private RepositoryStatusViewModel? _selectedRow;

    /// <summary>The focused or clicked flattened line — root or child.</summary>
    [ObservableProperty]
    private OverviewRowViewModel? _selectedSlot;

    /// <summary>
    /// Null until the first MarkRefreshed, which keeps the label hidden.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? _lastRefreshed;

    /// <summary>Caps concurrent unpushed-commit reads.</summary>
    private readonly SemaphoreSlim _unpushedGate = new(4);

    /// <summary>Cancelled when the screen is disposed, so in-flight unpushed-commit reads are dropped.</summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();

    public OverviewViewModel(
        IShellService shell,
        ILocalizationService localization,
        ISettingsStore settings,
        IGitQueryService queries)
    {
        _shell = shell;
        _queries = queries;
        Localization = localization;
        _rowFlattener = new OverviewRowFlattener(Rows, Slots, localization);
        Slots.CollectionChanged += OnSlotsChanged;
        Localization.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>The rows of the open scope, in discovery order (roots only).</summary>
    public RangeObservableCollection<RepositoryStatusViewModel> Rows { get; } = [];

    /// <summary>
    /// The same rows flattened into roots plus their expanded unpushed-commit children —
    /// what the table renders, in discovery order.
    /// </summary>
    public RangeObservableCollection<OverviewRowViewModel> Slots { get; } = [];

    public ILocalizationService Localization { get; }

    /// <summary>Raised when the user activates a repository row.</summary>
    public event EventHandler<RepositoryStatusViewModel>? RepositoryActivated;

    /// <summary>Raised when the user activates an unpushed-commit child.</summary>
    public event EventHandler<OverviewCommitRowViewModel>? UnpushedCommitActivated;

    /// <summary>Raised when the user asks to view the commit in Commit history.</summary>
    public event EventHandler<OverviewCommitRowViewModel>? UnpushedCommitHistoryRequested;

    /// <summary>Raised when the user asks to move a parent repository back to an unpushed commit.</summary>
    public event EventHandler<OverviewCommitResetRequest>? UnpushedCommitResetRequested;

    /// <summary>The localized "last refreshed" stamp, or <c>null</c> before the first one.</summary>
    public string? LastRefreshedLabel =>
        LastRefreshed is { } stamp
            ? Localization.Format("OverviewLastRefreshed", stamp.ToLocalTime().ToString("HH:mm:ss"))
            : null;

    /// <summary>The open scope holds no repositories.</summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>At least one row carries an LFS warning.</summary>
    public bool HasLfsBanner => Rows.Any(row => row.HasLfsWarning);

    /// <summary>The first row's LFS warning, the generic banner text, or <c>null</c> without a warning.</summary>
    public string? LfsBannerText
    {
        get
        {
            // Null either when no row warns or when the warning row carries no text; only the
            // second case gets the generic banner.
            var text = Rows.FirstOrDefault(row => row.HasLfsWarning)?.LfsWarning;
            if (text is null)
            {
                if (!HasLfsBanner)
                {
                    return null;
                }
                text = Localization.Get("LfsMissingBanner");
            }
            return text;
        }
    }

    /// <summary>The selected line is an unpushed-commit child — "View Commit History" applies.</summary>
    public bool CanViewUnpushedCommitHistory => SelectedSlot is OverviewCommitRowViewModel;

    /// <summary>The selected line is a commit child — the parent can reset onto it.</summary>
    public bool CanResetToUnpushedCommit => SelectedSlot is OverviewCommitRowViewModel;

    /// <summary>
    /// The selected line is a commit whose parent gives reset somewhere to point — a root
    /// commit has no parent to reset to.
    /// </summary>
    public bool CanResetToUnpushedCommitParent =>
        SelectedSlot is OverviewCommitRowViewModel { Commit.ParentIds.Length: > 0 };

    /// <inheritdoc />
    public void Dispose()
    {
        // Dispose may be called more than once; only the first call unsubscribes and cancels.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Localization.LanguageChanged -= OnLanguageChanged;
        Slots.CollectionChanged -= OnSlotsChanged;
        _rowFlattener.Dispose();
        // Cancelling ends waiting and in-flight reads, which then exit through the cancellation
        // catch without retrying.
        _lifetimeCancellation.Cancel();
        _lifetimeCancellation.Dispose();
    }

    partial void OnSelectedRowChanged(RepositoryStatusViewModel? value)
    {
        // Stops the SelectedRow and SelectedSlot handlers from looping, and keeps a selected
        // commit child selected when its own root becomes the row.
        if (ReferenceEquals(SelectedSlot?.Owner, value))
        {
            return;
        }
        SelectedSlot = _rowFlattener.FindRoot(value);
    }

    partial void OnSelectedSlotChanged(OverviewRowViewModel? value)
    {
        var owner = value?.Owner;
        // Same guard from the other side: the row is only reassigned when the owner really
        // differs.
        if (!ReferenceEquals(SelectedRow, owner))
        {
            SelectedRow = owner;
        }
        // These values derive from SelectedSlot, so their change notifications and the command
        // states must be raised by hand.
        OnPropertyChanged(nameof(CanViewUnpushedCommitHistory));
        ViewUnpushedCommitHistoryCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanResetToUnpushedCommit));
        OnPropertyChanged(nameof(CanResetToUnpushedCommitParent));
        ResetToUnpushedCommitCommand.NotifyCanExecuteChanged();
        ResetToUnpushedCommitParentCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Restores the parent selection when the selected line's child was collapsed away,
    /// by selecting the row that owns it.
    /// </summary>
    private void OnSlotsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A collapse removes child lines; the selection then falls back to the root of the child's
        // owner.
        if (SelectedSlot is { } slot && !Slots.Contains(slot))
        {
            SelectedSlot = _rowFlattener.FindRoot(slot.Owner);
        }
    }

    /// <summary>Replaces the rendered rows with those of a freshly opened <paramref name="scope"/>.</summary>
    public void SetScope(RepositoryScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // Cleared first, so the Slots changes raised by clearing Rows find no selected line to
        // move onto a row of the old scope.
        SelectedSlot = null;
        Rows.Clear();
        Rows.AddRange(scope.Repositories);
        // Null for an empty scope.
        SelectedRow = Rows.FirstOrDefault();
        // IsEmpty derives from Rows, so it needs its own notification.
        OnPropertyChanged(nameof(IsEmpty));
        RefreshWarnings();
    }

    /// <summary>Stamps the "last refreshed" line — after a full refresh.</summary>
    public void MarkRefreshed()
    {
        LastRefreshed = DateTimeOffset.Now;
        // The label derives from LastRefreshed, so it is raised separately; a stamp is shown as
        // local time, such as 14:05:09.
        OnPropertyChanged(nameof(LastRefreshedLabel));
    }

    /// <summary>Re-raises the banner properties — after a row's warning changes.</summary>
    public void RefreshWarnings()
    {
        OnPropertyChanged(nameof(HasLfsBanner));
        OnPropertyChanged(nameof(LfsBannerText));
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Flattened lines hold localized text, so they are rebuilt along with each row's own
        // strings.
        _rowFlattener.Refresh();
        foreach (var row in Rows)
        {
            row.RefreshLocalizedProperties();
        }
        RefreshWarnings();
    }

    /// <summary>
    /// A row wants a fresh unpushed-commit read when it is expanded, a read is still in
    /// flight, or its snapshot is ahead and the cached list is not fresh for it.
    /// </summary>
    internal static bool NeedsUnpushedRefresh(RepositoryStatusViewModel row)
    {
        // Expanded rows and rows with a read in flight always qualify; RefreshOneAsync sorts out
        // the rest.
        if (row.IsExpanded || row.IsUnpushedLoading)
        {
            return true;
        }

        // Such as a snapshot with Ahead 3 whose cached list was recorded against another snapshot.
        return row.Snapshot is { Ahead: > 0 } snapshot
            && !row.HasFreshUnpushed(snapshot);
    }

    /// <summary>
    /// Reloads unpushed commits for <paramref name="row"/>, or for every row in scope when
    /// none is given, wherever <see cref="NeedsUnpushedRefresh"/> asks for it.
    /// </summary>
    public Task RefreshUnpushedAsync(RepositoryStatusViewModel? row = null)
    {
        // A row outside the current scope yields no targets, so a row from a previous scope is
        // never read.
        var targets = row is null
            ? Rows.ToList()
            : Rows.Contains(row) ? [row] : new List<RepositoryStatusViewModel>(0);
        // The filter is materialized before any read starts, so every row is checked before some
        // read sets its loading flag.
        return Task.WhenAll(targets.Where(NeedsUnpushedRefresh).ToList().Select(RefreshOneAsync));
    }

    /// <summary>
    /// The batch path. Filters to the rows that still belong to this scope and still answer
    /// <see cref="NeedsUnpushedRefresh"/>.
    /// </summary>
    public Task RefreshUnpushedAsync(IReadOnlyList<RepositoryStatusViewModel> rows)
    {
        if (rows.Count == 0)
        {
            return Task.CompletedTask;
        }
        // The caller's list may hold rows from an earlier scope; only rows still in Rows that
        // still need a read are kept.
        var current = rows.Where(r => Rows.Contains(r) && NeedsUnpushedRefresh(r)).ToList();
        return current.Count == 0
            ? Task.CompletedTask
            : Task.WhenAll(current.Select(RefreshOneAsync));
    }

    private async Task RefreshOneAsync(RepositoryStatusViewModel row)
    {
        if (!NeedsUnpushedRefresh(row))
        {
            return;
        }
        // Loops only when the snapshot was replaced during a read; every other outcome breaks.
        while (true)
        {
            var snapshot = row.Snapshot;
            // A missing or faulted snapshot gives no basis for a list, so the cached one is
            // dropped.
            if (snapshot is null || snapshot.IsFaulted)
            {
                row.ClearUnpushedCommits();
                break;
            }
            // Without an upstream or any commits ahead, the answer is an empty list, with no read
            // needed.
            if (!snapshot.HasUpstream || snapshot.Ahead <= 0)
            {
                row.SetUnpushedCommits([]);
                break;
            }
            // A fresh but empty cached list is read again, since the snapshot says the row is
            // ahead.
            if (row.HasFreshUnpushed(snapshot) && row.UnpushedCommits.Count > 0)
            {
                break;
            }
            if (row.IsUnpushedLoading)
            {
                // Another pass already owns the loader.
                break;
            }
            // Set before the first await, so a concurrent pass over the same row sees it and stops
            // at the loader check.
            row.IsUnpushedLoading = true;
            try
            {
                // The inner try starts only after the wait succeeds, so the gate is released only
                // when a slot was actually taken; a wait cancelled by Dispose releases nothing.
                await _unpushedGate.WaitAsync(_lifetimeCancellation.Token);
                try
                {
                    var commits = await _queries.GetUnpushedCommitsAsync(
                        row.RepositoryPath, snapshot.Upstream, _lifetimeCancellation.Token);
                    if (!ReferenceEquals(row.Snapshot, snapshot))
                    {
                        // The snapshot changed during the read; re-read against the new one
                        // rather than caching a stale list.
                        row.IsUnpushedLoading = false;
                        // The loading flag was cleared just above so the next pass's own loader
                        // check does not mistake this pass for another one; leaving both try
                        // blocks releases the gate before the next pass waits again.
                        continue;
                    }
                    // Land the list and the snapshot record together on the UI thread.
                    UiThread.Post(() =>
                    {
                        row.SetUnpushedCommits(commits);
                        row.RecordUnpushedSnapshot(snapshot);
                    });
                    break;
                }
                finally
                {
                    _unpushedGate.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // The screen was disposed mid-read — no retry.
                break;
            }
            catch (Exception)
            {
                // Any other read failure leaves the row with no list rather than a stale one.
                UiThread.Post(row.ClearUnpushedCommits);
                break;
            }
            finally
            {
                // Runs on every exit from the try, whether break, continue or exception, so the
                // loader flag is posted back to false.
                UiThread.Post(() => row.IsUnpushedLoading = false);
            }
        }
    }

    /// <summary>
    /// Activates <paramref name="row"/>. The command argument is required — a <c>null</c>
    /// no-ops, so a row can never activate the wrong repository through a stale selection.
    /// </summary>
    [RelayCommand]
    private void Activate(RepositoryStatusViewModel? row)
    {
        if (row is not null)
        {
            RepositoryActivated?.Invoke(this, row);
        }
    }

    /// <summary>Activates an unpushed-commit child.</summary>
    [RelayCommand]
    private void ActivateUnpushedCommit(OverviewCommitRowViewModel? row)
    {
        if (row is not null)
        {
            UnpushedCommitActivated?.Invoke(this, row);
        }
    }

    /// <summary>View a selected commit child in its parent's normal Commit history.</summary>
    [RelayCommand(CanExecute = nameof(CanViewUnpushedCommitHistory))]
    private void ViewUnpushedCommitHistory()
    {
        if (SelectedSlot is OverviewCommitRowViewModel row)
        {
            UnpushedCommitHistoryRequested?.Invoke(this, row);
        }
    }

    /// <summary>Resets the selected commit's parent repository onto that commit.</summary>
    [RelayCommand(CanExecute = nameof(CanResetToUnpushedCommit))]
    private void ResetToUnpushedCommit() =>
        RequestUnpushedCommitReset(useParent: false);

    /// <summary>Moves the selected commit's parent repository onto the commit before it.</summary>
    [RelayCommand(CanExecute = nameof(CanResetToUnpushedCommitParent))]
    private void ResetToUnpushedCommitParent() =>
        RequestUnpushedCommitReset(useParent: true);

    private void RequestUnpushedCommitReset(bool useParent)
    {
        // The parent check is repeated because the command can run without its CanExecute being
        // queried again.
        if (SelectedSlot is OverviewCommitRowViewModel row
            && (!useParent || row.Commit.ParentIds.Length > 0))
        {
            UnpushedCommitResetRequested?.Invoke(this, new OverviewCommitResetRequest(row, useParent));
        }
    }

    /// <summary>Opens the row's folder in the platform file manager.</summary>
    [RelayCommand]
    private void OpenInFileManager(RepositoryStatusViewModel? row) =>
        _shell.RevealInFileManager((row ?? SelectedRow)?.RepositoryPath ?? string.Empty);

    /// <summary>Opens a terminal in the row's folder.</summary>
    [RelayCommand]
    private void OpenInTerminal(RepositoryStatusViewModel? row) =>
        _shell.OpenTerminal((row ?? SelectedRow)?.RepositoryPath ?? string.Empty);

    /// <summary>Copies the row's folder path to the system clipboard.</summary>
    [RelayCommand]
    private async Task CopyPathAsync(RepositoryStatusViewModel? row)
    {
        var path = (row ?? SelectedRow)?.RepositoryPath;
        // Unlike the folder and terminal commands, nothing is copied when there is no path.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        await _shell.CopyTextAsync(path);
    }
}
