/*
 * Dialog state for adding reviewers or CCs to a fixed set of Gerrit changes. Typing a query of at
 * least two non-blank characters starts a debounced account search, and picking a result or a
 * recent reviewer adds an entry to SelectedReviewers. Each change to that selection rebuilds the
 * Preview batch plan and re-checks whether Confirm can run. Confirming records the picks into the
 * recent-reviewer list, which is saved in settings per Gerrit base URL, then closes with a freshly
 * planned batch.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Gerrit;
using MultiGitGui.Core.Gerrit.Batch;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs.Gerrit;

public sealed partial class GerritReviewerDialogViewModel : AsyncGitDialogViewModelBase<GerritBatchPlan>, IDisposable
{
    /// <summary>
    /// Keyed by account id, this holds the recent-reviewer form of each account added during this
    /// dialog, so Confirm can record its nick and not only its display name. Removing a reviewer
    /// leaves its entry here, but only ids still in SelectedReviewers are looked up.
    /// </summary>
    private readonly Dictionary<int, GerritRecentReviewer> _recentSnapshots = new();
    private readonly IReadOnlyList<GerritChangeSnapshot> _snapshots;
    private readonly IGerritGatewayFactory _gatewayFactory;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Cancelled whenever a new search starts, results are reset or the dialog is disposed, so a
    /// stale search cannot fill the list.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    private bool _disposed;
    /// <summary>
    /// Set only after a search has filled SearchResults, which keeps the empty state hidden while
    /// typing or waiting out the debounce.
    /// </summary>
    private bool _searchSettled;
    /// <summary>
    /// Raised while ClearSearchAfterPick resets the properties, so their change handlers neither
    /// start a search nor add a reviewer again.
    /// </summary>
    private bool _suppressSearch;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private GerritAccountInfo? _selectedSearchResult;

    [ObservableProperty]
    private bool _isSearchDropDownOpen;

    [ObservableProperty]
    private GerritBatchPlan _preview = null!;

    [ObservableProperty]
    private string? _errorMessage;

    public RangeObservableCollection<GerritAccountInfo> SearchResults { get; } = [];

    public RangeObservableCollection<GerritReviewerEntry> SelectedReviewers { get; } = [];

    public RangeObservableCollection<GerritRecentReviewer> RecentReviewers { get; } = [];

    public GerritReviewerDialogViewModel(
        IReadOnlyList<GerritChangeSnapshot> snapshots,
        IGerritGatewayFactory gatewayFactory,
        ILocalizationService localization,
        IDialogService dialogs,
        ISettingsStore settings)
        : base(localization, dialogs)
    {
        _snapshots = snapshots;
        _gatewayFactory = gatewayFactory;
        _settings = settings;
        RebuildPreview();
        LoadRecentReviewers();
    }

    public string TargetCountText => Loc.Format("GerritTargetCount", _snapshots.Count);

    /// <summary>
    /// This is computed, so every place that changes one of its inputs must call
    /// NotifySearchEmptyState for the view to update.
    /// </summary>
    public bool ShowSearchEmptyState =>
        IsLongEnoughQuery(SearchText) &&
        _searchSettled &&
        !IsRefreshing &&
        string.IsNullOrEmpty(ErrorMessage) &&
        SearchResults.Count == 0;

    protected override void OnRefreshingChanged(bool isRefreshing)
    {
        base.OnRefreshingChanged(isRefreshing);
        NotifySearchEmptyState();
    }

    private void NotifySearchEmptyState() => OnPropertyChanged(nameof(ShowSearchEmptyState));

    /// <summary>
    /// For example, "a " trims to length 1 and is rejected, while " ab" trims to "ab" and passes.
    /// </summary>
    private static bool IsLongEnoughQuery(string? query) =>
        !string.IsNullOrWhiteSpace(query) && query.Trim().Length >= 2;

    private void ResetSearchResults()
    {
        _searchCts?.Cancel();
        _searchSettled = false;
        SearchResults.Clear();
        IsSearchDropDownOpen = false;
        NotifySearchEmptyState();
    }

    private void ClearSearchAfterPick()
    {
        // Clearing SelectedSearchResult and SearchText below fires their change handlers, which
        // this flag turns into no-ops.
        _suppressSearch = true;
        try
        {
            SelectedSearchResult = null;
            SearchText = string.Empty;
            ResetSearchResults();
        }
        finally
        {
            _suppressSearch = false;
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        if (_suppressSearch)
        {
            return;
        }

        if (!IsLongEnoughQuery(value))
        {
            ResetSearchResults();
            return;
        }

        // The search runs fire-and-forget; SearchAsync catches its own exceptions, and each new
        // call cancels the previous one.
        _ = SearchAsync(value);
    }

    partial void OnSelectedSearchResultChanged(GerritAccountInfo? value)
    {
        // Null arrives when the selection is cleared, for example by ClearSearchAfterPick.
        if (_suppressSearch || value is null)
        {
            return;
        }

        AddReviewer(value);
        ClearSearchAfterPick();
    }

    partial void OnErrorMessageChanged(string? value) => NotifySearchEmptyState();

    private async Task SearchAsync(string query)
    {
        if (!IsLongEnoughQuery(query))
        {
            ResetSearchResults();
            return;
        }

        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = new CancellationTokenSource();
        CancellationToken ct;
        // The linked token is cancelled when either the dialog lifetime ends or a newer search
        // replaces _searchCts.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(LifetimeToken, _searchCts.Token);
        ct = linked.Token;

        try
        {
            // This is a 250 ms debounce: a keystroke within that window cancels the delay, and the
            // resulting OperationCanceledException exits silently.
            await Task.Delay(250, ct);
            IsRefreshing = true;
            WorkTotal = 1;
            WorkCompleted = 0;
            ErrorMessage = null;

            // With no configured gateway the method returns without touching the results, and the
            // finally block still clears IsRefreshing.
            var gateway = _gatewayFactory.CreateIfConfigured();
            if (gateway is null)
            {
                return;
            }

            var results = await gateway.SearchAccountsAsync(query.Trim(), ct);
            // A newer search may have cancelled this one while the request was in flight, so its
            // results are discarded.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            SearchResults.Clear();
            // Accounts with id 0 are dropped, since selection and de-duplication key on the
            // account id.
            SearchResults.AddRange(results.Where(a => a.AccountId != 0));
            WorkCompleted = 1;
            _searchSettled = true;
            IsSearchDropDownOpen = SearchResults.Count > 0;
            NotifySearchEmptyState();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The exception message is passed through the redactor before it is shown.
            ErrorMessage = Core.Git.SecretRedactor.Redact(ex.Message);
            IsSearchDropDownOpen = false;
            NotifySearchEmptyState();
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    [RelayCommand]
    private void AddReviewer(GerritAccountInfo account)
    {
        // Duplicates by account id are ignored, so picking someone twice keeps the first entry and
        // its current state.
        if (SelectedReviewers.Any(r => r.AccountId == account.AccountId))
        {
            return;
        }

        _recentSnapshots[account.AccountId] = GerritRecentReviewerRules.FromAccount(account);
        SelectedReviewers.Add(new GerritReviewerEntry
        {
            AccountId = account.AccountId,
            DisplayName = GerritAccountFormatter.Format(account),
            State = "REVIEWER",
        });
        RebuildPreview();
    }

    [RelayCommand]
    private void AddRecentReviewer(GerritRecentReviewer recent)
    {
        if (SelectedReviewers.Any(r => r.AccountId == recent.AccountId))
        {
            return;
        }

        _recentSnapshots[recent.AccountId] = recent;
        SelectedReviewers.Add(new GerritReviewerEntry
        {
            AccountId = recent.AccountId,
            DisplayName = recent.DisplayName,
            State = "REVIEWER",
        });
        RebuildPreview();
    }

    [RelayCommand]
    private void RemoveRecentReviewer(GerritRecentReviewer recent)
    {
        // The match is by account id, so an instance that differs from the listed object but
        // shares its id still removes it.
        var target = RecentReviewers.FirstOrDefault(r => r.AccountId == recent.AccountId);
        if (target is null)
        {
            return;
        }

        RecentReviewers.Remove(target);
        // Removing a recent reviewer is saved at once, without waiting for Confirm.
        PersistRecentReviewers();
    }

    [RelayCommand]
    private void RemoveReviewer(GerritReviewerEntry entry)
    {
        SelectedReviewers.Remove(entry);
        RebuildPreview();
    }

    [RelayCommand]
    private void ToggleState(GerritReviewerEntry entry)
    {
        var idx = SelectedReviewers.IndexOf(entry);
        if (idx < 0)
        {
            return;
        }

        // The value flips between REVIEWER and CC; any other state becomes REVIEWER.
        var next = entry.State == "REVIEWER"
            ? "CC"
            : "REVIEWER";
        // Entries are replaced with a copy through the indexer, so the collection reports a
        // replace and the view refreshes that row.
        SelectedReviewers[idx] = entry with { State = next };
        RebuildPreview();
    }

    private void RebuildPreview()
    {
        // With no reviewers, the planner is not called; every change is shown as skipped with a
        // localized reason.
        if (SelectedReviewers.Count == 0)
        {
            Preview = new GerritBatchPlan
            {
                Kind = GerritBatchKind.Reviewer,
                Changes = _snapshots.Select(s => new GerritPlannedChange
                {
                    Number = s.Number,
                    Project = s.Project,
                    Subject = s.Subject,
                    CurrentRevision = s.CurrentRevision,
                    Status = s.Status,
                    Reviewers = [],
                    IsSkipped = true,
                    SkipReason = Loc.Get("GerritNoReviewers"),
                }).ToList(),
            };
            // CanConfirm depends on the reviewer count, so the command is re-evaluated on every
            // rebuild.
            ConfirmCommand.NotifyCanExecuteChanged();
            return;
        }

        var draft = new GerritReviewerDraft
        {
            Reviewers = SelectedReviewers.ToList(),
        };
        Preview = GerritBatchPlanner.PlanReviewer(_snapshots, draft);
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    public bool CanConfirm => SelectedReviewers.Count > 0;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        // Recent reviewers are recorded before the plan is built, and the plan comes from the
        // current selection rather than from Preview.
        PersistRecordedSelection();
        var draft = new GerritReviewerDraft
        {
            Reviewers = SelectedReviewers.ToList(),
        };
        var plan = GerritBatchPlanner.PlanReviewer(_snapshots, draft);
        Close(plan);
    }

    [RelayCommand]
    private void CancelDialog() => Close(null);

    /// <summary>
    /// Repeated calls do nothing after the first one.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = null;
    }

    protected override void Cancel()
    {
        // Disposing first stops any pending search before the base class handles cancellation.
        Dispose();
        base.Cancel();
    }

    private void LoadRecentReviewers()
    {
        var gerrit = _settings.Current.Gerrit;
        // Recent reviewers for several server URLs share one settings list, and only those for the
        // current BaseUrl are shown.
        var loaded = GerritRecentReviewerRules.AccountsForUrl(
            gerrit.RecentReviewers,
            gerrit.BaseUrl);
        // The list is cut down by TrimToTwoRows using the content font size and 532 as its inputs.
        var trimmed = GerritRecentReviewerRules.TrimToTwoRows(
            loaded,
            _settings.Current.Ui.ContentFontSize,
            532d);

        RecentReviewers.Clear();
        RecentReviewers.AddRange(trimmed);
        // Settings are written back only when trimming changed the account ids or their order,
        // which avoids a save on every open.
        if (!SameAccounts(loaded, trimmed))
        {
            PersistRecentReviewers();
        }
    }

    private void PersistRecordedSelection()
    {
        var chosen = SelectedReviewers.Select(ToRecentSnapshot);
        // Record merges the chosen reviewers into the current recent list, and the result is
        // trimmed again before saving.
        var updated = GerritRecentReviewerRules.Record(RecentReviewers, chosen);
        var trimmed = GerritRecentReviewerRules.TrimToTwoRows(
            updated,
            _settings.Current.Ui.ContentFontSize,
            532d);
        RecentReviewers.Clear();
        RecentReviewers.AddRange(trimmed);
        PersistRecentReviewers();
    }

    private void PersistRecentReviewers()
    {
        // ReplaceUrl swaps in the entries for the current BaseUrl and passes those of other URLs
        // to it.
        _settings.Update(s =>
            s.Gerrit.RecentReviewers = GerritRecentReviewerRules.ReplaceUrl(
                s.Gerrit.RecentReviewers,
                s.Gerrit.BaseUrl,
                RecentReviewers.ToList()));
    }

    /// <summary>
    /// A cached entry supplies the nick, and its display name is used when the entry's own is
    /// blank; without a cache hit, the display name serves as both nick and display name.
    /// </summary>
    private GerritRecentReviewer ToRecentSnapshot(GerritReviewerEntry entry) =>
        _recentSnapshots.TryGetValue(entry.AccountId, out var cached)
            ? new GerritRecentReviewer
            {
                AccountId = entry.AccountId,
                Nick = cached.Nick,
                DisplayName = string.IsNullOrWhiteSpace(entry.DisplayName)
                    ? cached.DisplayName
                    : entry.DisplayName,
            }
            : new GerritRecentReviewer
            {
                AccountId = entry.AccountId,
                Nick = entry.DisplayName,
                DisplayName = entry.DisplayName,
            };

    /// <summary>
    /// The comparison is order-sensitive by account id: ids [1, 2] against [2, 1] return false, and
    /// lists of different lengths return false at once.
    /// </summary>
    private static bool SameAccounts(
        IReadOnlyList<GerritRecentReviewer> left,
        IReadOnlyList<GerritRecentReviewer> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        for (var i = 0; i < left.Count; i++)
        {
            if (left[i].AccountId != right[i].AccountId)
            {
                return false;
            }
        }

        return true;
    }
}
