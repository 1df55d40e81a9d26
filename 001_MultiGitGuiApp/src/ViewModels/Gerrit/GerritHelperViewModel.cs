/*
 * Backs the Gerrit helper view. It runs change queries one page at a time, shows the detail of one
 * selected change, lets the user tick up to 100 changes for batch operations, and cherry-picks a
 * change either into a local repository or onto another Gerrit branch. A refresh turns the
 * selected tab (toolbar preset, saved query or custom text) into a preset and query, fetches a
 * page of 100 through the query service, and rebuilds the rows while carrying over ticks. Batch
 * and single-row commands turn changes into snapshots, get a plan from a dialog or a planner, run
 * it through the operation coordinator, and then re-query only the affected changes. Settings
 * supply the connection, saved queries, detail width and auto-refresh options, and several flags
 * stop change handlers from refetching or writing settings back while lists or settings are being
 * rebuilt.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.App.Services.Gerrit;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.App.ViewModels.Dialogs.Gerrit;
using MultiGitGui.Core;
using MultiGitGui.Core.Gerrit;
using MultiGitGui.Core.Gerrit.Batch;
using MultiGitGui.Core.Gerrit.Query;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Gerrit.Security;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Localization;

using MultiGitGui.Core.Services;

namespace MultiGitGui.App.ViewModels.Gerrit;

public sealed partial class GerritHelperViewModel : ObservableObject, IDisposable
{
    private readonly ISettingsStore _settings;
    private readonly IGerritCredentialStore _credentials;
    private readonly GerritQueryService _queryService;
    private readonly GerritOperationCoordinator _coordinator;
    private readonly IDialogService _dialogs;
    private readonly DialogViewModelFactory _dialogFactory;
    private readonly ILocalizationService _localization;
    private readonly IShellService _shell;
    private readonly WorkspaceSidebarViewModel _sidebar;
    private readonly IWorkspaceStore _workspace;
    private readonly IGitCommandService _commands;
    private readonly IGitQueryService _queries;
    private readonly OperationCoordinator _gitOperations;
    private readonly IGerritGatewayFactory _gatewayFactory;
    private readonly IRepositoryMetadataSnapshotCache _metadata;
    private readonly ToastService _toasts;
    /// <summary>
    /// Replaced on every list refresh. Cancelling it makes the previous page request return early,
    /// so an older reply cannot overwrite newer results.
    /// </summary>
    private CancellationTokenSource? _queryCts;
    /// <summary>
    /// Same pattern for detail loads, used together with _detailGeneration.
    /// </summary>
    private CancellationTokenSource? _detailCts;
    private DispatcherTimer? _autoRefreshTimer;
    /// <summary>
    /// Incremented by each detail load. A load writes SelectedDetail, errors or the loading flag
    /// only while its number is still the latest, so when the selection changes quickly only the
    /// last change's detail is kept.
    /// </summary>
    private int _detailGeneration;
    /// <summary>
    /// Holds 0 or 1 and is set with Interlocked, so at most one timer-started refresh runs at a
    /// time. It is reset in the finally block of RefreshFromTimerAsync.
    /// </summary>
    private int _refreshInFlight;
    /// <summary>
    /// Together with _hiddenInTray, IsAutoRefreshEnabled and _disposed, decides whether the
    /// auto-refresh timer runs; see ConfigureAutoRefreshTimer.
    /// </summary>
    private bool _workspaceActive;
    private bool _hiddenInTray;
    /// <summary>
    /// While true, the auto-refresh change handlers skip writing to settings. It is set while
    /// values are loaded from settings so that loading does not write them straight back.
    /// </summary>
    private bool _suppressPersist;
    private bool _disposed;
    /// <summary>
    /// Capabilities are probed once per connection. OpenConnectionSettingsAsync clears this so that
    /// a changed server is probed again.
    /// </summary>
    private bool _capabilitiesProbed;
    /// <summary>
    /// True only while the constructor runs. The query text, open-only filter and tab change
    /// handlers skip their refresh while it is set.
    /// </summary>
    private bool _initializing;
    /// <summary>
    /// While true, a tab selection changes without starting a refetch. Callers set it around
    /// RebuildQueryList when the displayed results should stay.
    /// </summary>
    private bool _suppressSelectionRefresh;

    [ObservableProperty]
    private GerritPreset _preset;

    [ObservableProperty]
    private string _customQuery;

    /// <summary>
    /// Zero-based page index. Each page holds 100 changes, so page 2 starts at result 200.
    /// </summary>
    [ObservableProperty]
    private int _currentPage;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// The row shown in the detail panel. Changing it clears SelectedDetail and starts a detail
    /// load.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleBatchCheckOnSelectedCommand))]
    private GerritChangeRowViewModel? _selectedChange;

    [ObservableProperty]
    private GerritChangeInfo? _selectedDetail;

    [ObservableProperty]
    private bool _isDetailLoading;

    [ObservableProperty]
    private double _detailWidth;

    [ObservableProperty]
    private bool _isAutoRefreshEnabled;

    [ObservableProperty]
    private bool _isGerritConnected;

    [ObservableProperty]
    private bool _hasMore;

    [ObservableProperty]
    private bool _hasCompleteConfiguration;

    /// <summary>
    /// The selected tab. Choosing a tab normally resets to page 0 and refetches; see
    /// OnSelectedQueryItemChanged.
    /// </summary>
    [ObservableProperty]
    private GerritQueryListItem? _selectedQueryItem;

    [ObservableProperty]
    private bool _onlyOpenChanges = true;

    [ObservableProperty]
    private bool _isAttentionSupported = true;

    [ObservableProperty]
    private ObservableCollection<GerritChangeRowViewModel> _changes = new();

    [ObservableProperty]
    private int _autoRefreshIntervalSeconds = 60;

    /// <summary>
    /// Change numbers ticked on the current page. Row tick changes edit this set in place, which
    /// does not raise the generated change notification, so OnRowSelectionChanged raises it by
    /// hand. When the whole set is replaced, OnSelectedForBatchChanged runs instead.
    /// </summary>
    [ObservableProperty]
    private HashSet<int> _selectedForBatch = new();

    [ObservableProperty]
    private bool _showDetailPanel = true;

    [ObservableProperty]
    private ObservableCollection<GerritQueryListItem> _queryListItems = new();

    public GerritHelperViewModel(
        ISettingsStore settings,
        IGerritCredentialStore credentials,
        GerritQueryService queryService,
        GerritOperationCoordinator coordinator,
        IDialogService dialogs,
        DialogViewModelFactory dialogFactory,
        ILocalizationService localization,
        IShellService shell,
        WorkspaceSidebarViewModel sidebar,
        IWorkspaceStore workspace,
        IGitCommandService commands,
        IGitQueryService queries,
        OperationCoordinator gitOperations,
        IGerritGatewayFactory gatewayFactory,
        IRepositoryMetadataSnapshotCache metadata,
        ToastService toasts)
    {
        _settings = settings;
        _credentials = credentials;
        _queryService = queryService;
        _coordinator = coordinator;
        _dialogs = dialogs;
        _dialogFactory = dialogFactory;
        _localization = localization;
        _shell = shell;
        _sidebar = sidebar;
        _workspace = workspace;
        _commands = commands;
        _queries = queries;
        _gitOperations = gitOperations;
        _gatewayFactory = gatewayFactory;
        _metadata = metadata;
        _toasts = toasts;

        // Suppresses the refreshes that the assignments below and the first tab selection would
        // otherwise start. It is cleared at the end of the constructor.
        _initializing = true;
        CustomQuery = string.Empty;
        OnlyOpenChanges = true;
        CurrentPage = 0;

        DetailWidth = settings.Current.Gerrit.DetailWidth;

        // Loading values from settings must not persist the same values back through the change
        // handlers.
        _suppressPersist = true;
        IsAutoRefreshEnabled = settings.Current.Gerrit.AutoRefreshEnabled;
        AutoRefreshIntervalSeconds = settings.Current.Gerrit.AutoRefreshIntervalSeconds;
        _suppressPersist = false;

        // Builds the tab list from presets and saved queries and selects the created-by-me tab. No
        // query runs yet because _initializing is set.
        RebuildQueryList(GerritQueryListItem.ForPreset(GerritPreset.CreatedByMe, PresetDisplayName(GerritPreset.CreatedByMe)));

        _settings.Changed += OnSettingsChanged;
        _localization.LanguageChanged += OnLanguageChanged;

        // Works out from the stored URL, user name and credential whether the view is usable
        // before any refresh runs.
        RefreshConfigurationState();

        _initializing = false;
    }

    /// <summary>Navigates the workspace to the repository that owns a cherry-picked change.</summary>
    public Action<string>? RevealRepositoryRequested { get; set; }

    public IReadOnlyList<GerritPreset> AvailablePresets => GerritPresetQueries.ToolbarPresets;

    /// <summary>True when the Custom tab is selected and its query text box should be shown.</summary>
    public bool IsCustomQueryVisible => SelectedQueryItem?.IsCustomQuery ?? false;

    public bool HasBatchSelection => SelectedForBatch.Count > 0;

    public int SelectedBatchCount => SelectedForBatch.Count;

    /// <summary>
    /// Exposed for bindings. NotifyBatchCommandsChanged raises its change notification because
    /// CanBatch is computed.
    /// </summary>
    public bool CanExecuteBatch => CanBatch;

    public bool ShowDetailExpandRail => !ShowDetailPanel;

    public bool CanResizeDetailPanel => ShowDetailPanel && HasCompleteConfiguration;

    /// <summary>Shown only when the server does not support attention features.</summary>
    public bool ShowAttentionUnsupportedHint => !IsAttentionSupported &&
        SelectedQueryItem is { IsSaved: false } && GerritPresetQueries.RequiresAttention(SelectedQueryItem.Preset);

    public bool CanGoNext => HasMore;

    public bool CanGoPrevious => CurrentPage > 0;

    /// <summary>
    /// CurrentPage is zero-based, so page 0 shows as 1. The "more" suffix is added only while the
    /// server reports further results.
    /// </summary>
    public string PageDisplay =>
        _localization.Format("GerritPageDisplay", CurrentPage + 1) +
        (HasMore ? " " + _localization.Get("GerritPageMore") : "");

    public string DetailLabelsSummary => SelectedDetail is not null ? BuildDetailLabels(SelectedDetail) : "";

    public IReadOnlyList<GerritLabelVoteGroup> DetailVoteGroups =>
        SelectedDetail is not null ? GerritLabelSummarizer.GroupVotes(SelectedDetail.Labels) : Array.Empty<GerritLabelVoteGroup>();

    public bool HasDetailVotes => DetailVoteGroups.Count > 0;

    /// <summary>
    /// Joins each message as author, date and text, with "---" lines between messages. The author
    /// falls back from display name to user name to "?".
    /// </summary>
    public string DetailMessagesText =>
        SelectedDetail?.Messages is not null
            ? string.Join("\n---\n", SelectedDetail.Messages.Select(m => $"{m.Author?.Name ?? m.Author?.Username ?? "?"} {m.Date}: {m.Message}"))
            : "";

    public string DetailReviewersText => SelectedDetail is not null ? BuildDetailReviewers(SelectedDetail) : "";

    public string DetailDescription => SelectedDetail?.Subject ?? "";

    public string DetailCommitMessage => FormatDetailCommitMessage(SelectedDetail);

    public bool HasDetailCommitMessage => DetailCommitMessage.Length > 0;

    public string DetailOwner => GerritAccountFormatter.Nick(SelectedDetail?.Owner);

    /// <summary>Gerrit change last-updated time, including patch set when known.</summary>
    public string DetailUpdated => FormatDetailUpdated(SelectedChange, SelectedDetail, _localization);

    /// <summary>Shortened revision for the Updated tooltip.</summary>
    public string DetailRevisionTooltip => FormatDetailRevisionTooltip(SelectedDetail);

    /// <summary>
    /// Returns only the formatted timestamp when no patch set is known (no row, or patch set 0 or
    /// below). With patch set 3, it returns the patch-set-only text when the timestamp is empty,
    /// and otherwise the combined timestamp and patch set text.
    /// </summary>
    internal static string FormatDetailUpdated(
        GerritChangeRowViewModel? row,
        GerritChangeInfo? detail,
        ILocalizationService localization)
    {
        var seconds = GerritTimestampFormatter.ToSeconds(detail?.Updated);
        var patchSet = row?.PatchSetNumber ?? 0;
        if (patchSet <= 0)
        {
            return seconds;
        }

        return string.IsNullOrEmpty(seconds)
            ? localization.Format("GerritDetailPatchSetParen", patchSet)
            : localization.Format("GerritDetailUpdatedWithPatchSet", seconds, patchSet);
    }

    /// <summary>
    /// Returns the first seven characters of the current revision, the whole string when it is
    /// shorter, or empty when there is no revision.
    /// </summary>
    internal static string FormatDetailRevisionTooltip(GerritChangeInfo? detail)
    {
        var revision = detail?.CurrentRevision;
        if (string.IsNullOrWhiteSpace(revision))
        {
            return string.Empty;
        }

        return revision.Length < 7 ? revision : revision[..7];
    }

    internal static string FormatDetailCommitMessage(GerritChangeInfo? detail)
        => GerritCommitMessageBody.FromChange(detail);

    /// <summary>
    /// Loads one change's detail for the detail panel, first from the query service's cache and
    /// otherwise from the server. The cancellation source is swapped so any earlier request is
    /// cancelled. The generation taken at the start is compared again after the await, so a reply
    /// for a change that is no longer selected is discarded.
    /// </summary>
    private async Task LoadDetailAsync(int changeNumber)
    {
        var gen = Interlocked.Increment(ref _detailGeneration);
        _detailCts?.Cancel();
        _detailCts?.Dispose();
        _detailCts = new CancellationTokenSource();
        var ct = _detailCts.Token;

        try
        {
            IsDetailLoading = true;
            // On a cache hit the detail is set at once, and the finally block still clears the
            // loading flag.
            if (_queryService.TryGetCachedDetail(changeNumber, out var cached) && cached is not null)
            {
                if (gen == _detailGeneration)
                    SelectedDetail = cached;
                return;
            }

            var detail = await _queryService.GetDetailAsync(changeNumber, gen, ct);
            // Both checks are needed: the generation catches a newer selection, and the token
            // catches SetWorkspaceActive or Dispose cancelling this load.
            if (gen != _detailGeneration)
                return;
            if (ct.IsCancellationRequested)
                return;

            SelectedDetail = detail;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Only the latest load reports errors. The message goes through SecretRedactor before
            // it is shown.
            if (gen == _detailGeneration)
                ErrorMessage = SecretRedactor.Redact(ex.Message);
        }
        finally
        {
            // An older load must not clear the flag while a newer one is still running.
            if (gen == _detailGeneration)
                IsDetailLoading = false;
        }
    }

    /// <summary>
    /// A manual refresh keeps ticks on changes that are still on the page; paging and filter
    /// changes drop them.
    /// </summary>
    [RelayCommand]
    public Task RefreshAsync() => RefreshCoreAsync(preserveBatch: true);

    [RelayCommand(CanExecute = nameof(CanSaveQuery))]
    private async Task SaveQueryAsync()
    {
        // Checked again because the command can be invoked directly. An identical saved query is
        // selected again rather than saved twice; otherwise the user is asked for a name,
        // prefilled with a suggestion.
        if (!CanSaveQuery())
            return;

        var query = CustomQuery.Trim();

        // Saving an unchanged query reuses the existing saved entry instead of duplicating it.
        var existing = QueryListItems.FirstOrDefault(item =>
            item.IsSaved && GerritSavedQueryRules.QueriesEqual(item.SavedQuery, query));
        if (existing is not null)
        {
            SelectQueryItemPreservingResults(existing);
            return;
        }

        // Preset tab labels in the current language are reserved, so a saved tab cannot share a
        // label with a toolbar tab. The comparison ignores case.
        var reserved = ReservedPresetLabels();
        var suggestion = GerritSavedQueryRules.SuggestName(
            QueryListItems.Where(item => item.IsSaved).Select(item => item.DisplayName),
            _localization.Get("GerritSavedQueryDefaultPrefix"),
            _localization.Get("GerritSavedQueryDefaultFormat"));

        var name = await _dialogs.PromptAsync(new PromptRequest
        {
            Title = _localization.Get("GerritSaveQueryTitle"),
            Label = _localization.Get("GerritSaveQueryLabel"),
            InitialValue = suggestion,
            Hint = query,
            Validate = value => ValidateSavedQueryName(value, reserved)
        });
        // Null means the prompt was cancelled.
        if (name is null)
            return;

        // The returned name is checked again with the same rules before anything is written.
        if (ValidateSavedQueryName(name, reserved) is not null)
            return;

        var trimmedName = name.Trim();
        // The new entry is appended to a copy of the stored list, and the result is normalised
        // before it is stored.
        _settings.Update(settings =>
        {
            var saved = GerritSavedQueryRules.Snapshot(settings.Gerrit.SavedQueries);
            saved.Add(new GerritSavedQuery { Name = trimmedName, Query = query });
            settings.Gerrit.SavedQueries = GerritSavedQueryRules.Normalize(saved);
        });

        // The visible results already come from this query text, so the new tab is selected
        // without a refetch.
        SelectQueryItemPreservingResults(GerritQueryListItem.ForSaved(trimmedName, query));
    }

    [RelayCommand]
    private void DeleteSavedQuery(GerritQueryListItem? item)
    {
        if (item is null || !item.IsSaved)
            return;

        // Captured before the settings update, because the tab list may be rebuilt once the
        // settings change.
        var wasActive = SelectedQueryItem is not null && SelectedQueryItem.Matches(item);

        // Removes every stored entry whose query text equals the item's, so entries are matched by
        // query rather than by name.
        _settings.Update(settings =>
        {
            settings.Gerrit.SavedQueries = GerritSavedQueryRules.Normalize(
                settings.Gerrit.SavedQueries.Where(saved =>
                    !GerritSavedQueryRules.QueriesEqual(saved.Query, item.SavedQuery)));
        });

        if (wasActive)
        {
            // The deleted query was showing: fall back to the first toolbar tab, and reload it.
            _suppressSelectionRefresh = true;
            RebuildQueryList(GerritQueryListItem.ForPreset(GerritPreset.CreatedByMe, PresetDisplayName(GerritPreset.CreatedByMe)));
            _suppressSelectionRefresh = false;
            CurrentPage = 0;
            // Fire-and-forget. The page is reset first so the fallback tab starts at its first
            // page.
            _ = RefreshCoreAsync(preserveBatch: false);
            OnPropertyChanged(nameof(PageDisplay));
        }
        else
        {
            // Rebuild the list without refetching; the displayed results are unchanged.
            _suppressSelectionRefresh = true;
            RebuildQueryList(SelectedQueryItem);
            _suppressSelectionRefresh = false;
        }
    }

    /// <summary>
    /// Saving needs a complete connection, the Custom tab visible, non-blank text, and fewer than
    /// 20 saved queries in the list. At 20 the command is disabled.
    /// </summary>
    private bool CanSaveQuery()
    {
        if (!HasCompleteConfiguration || !IsCustomQueryVisible || string.IsNullOrWhiteSpace(CustomQuery))
            return false;

        var saved = QueryListItems.Count(item => item.IsSaved);
        return saved < 20;
    }

    /// <summary>
    /// Selects <paramref name="target"/> without rerunning the query, for when the displayed results
    /// already correspond to it.
    /// </summary>
    private void SelectQueryItemPreservingResults(GerritQueryListItem target)
    {
        _suppressSelectionRefresh = true;
        RebuildQueryList(target);
        _suppressSelectionRefresh = false;

        // Saved tabs keep the previous Preset; only preset tabs set it.
        if (SelectedQueryItem is not null && !SelectedQueryItem.IsSaved)
            Preset = SelectedQueryItem.Preset;

        OnPropertyChanged(nameof(IsCustomQueryVisible));
        OnPropertyChanged(nameof(ShowAttentionUnsupportedHint));
        SaveQueryCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The query text and preset a refresh should run, reflecting the selected tab.
    /// A saved query runs its own text under the custom-URL preset (never the attention path).
    /// </summary>
    private (GerritPreset Preset, string? Query) ResolveActiveQuery()
    {
        if (SelectedQueryItem is { IsSaved: true } saved)
            return (GerritPreset.Custom, saved.SavedQuery);

        // For preset tabs, the custom text is passed along with the tab's preset. With no
        // selection, the last Preset is used.
        return (SelectedQueryItem?.Preset ?? Preset, CustomQuery);
    }

    /// <summary>
    /// Any preset not listed falls back to the created-by-me label.
    /// </summary>
    private string PresetDisplayName(GerritPreset preset) => preset switch
    {
        GerritPreset.CreatedByMe => _localization.Get("GerritPresetCreatedByMe"),
        GerritPreset.Default => _localization.Get("GerritPresetDefault"),
        GerritPreset.NeedsAttention => _localization.Get("GerritPresetNeedsAttention"),
        GerritPreset.CcMe => _localization.Get("GerritPresetCcMe"),
        GerritPreset.Custom => _localization.Get("GerritPresetCustom"),
        _ => _localization.Get("GerritPresetCreatedByMe"),
    };

    /// <summary>
    /// Built on each call so the labels follow the current language.
    /// </summary>
    private HashSet<string> ReservedPresetLabels() =>
        new(StringComparer.OrdinalIgnoreCase)
        {
            _localization.Get("GerritPresetCreatedByMe"),
            _localization.Get("GerritPresetDefault"),
            _localization.Get("GerritPresetNeedsAttention"),
            _localization.Get("GerritPresetCcMe"),
            _localization.Get("GerritPresetCustom"),
        };

    /// <summary>Returns the error a candidate saved-query name would produce, or null when it is valid.</summary>
    private string? ValidateSavedQueryName(string? value, HashSet<string> reserved)
    {
        if (string.IsNullOrWhiteSpace(value))
            return _localization.Get("GerritSavedQueryNameEmpty");

        // Checks run on the trimmed name: reserved preset labels first, then existing saved tab
        // names as compared by NamesEqual. A name that equals a preset label once trimmed is
        // rejected even if it has surrounding spaces.
        var trimmed = value.Trim();
        if (reserved.Contains(trimmed))
            return _localization.Get("GerritSavedQueryNameReserved");

        if (QueryListItems.Any(item => item.IsSaved && GerritSavedQueryRules.NamesEqual(item.DisplayName, trimmed)))
            return _localization.Get("GerritSavedQueryNameDuplicate");

        return null;
    }

    /// <summary>Rebuilds the dynamic tab list and selects <paramref name="prefer"/> (or a sensible default).</summary>
    private void RebuildQueryList(GerritQueryListItem? prefer)
    {
        // Tab order is fixed: toolbar presets except Custom, then saved queries in stored order,
        // then Custom last.
        var items = new ObservableCollection<GerritQueryListItem>();

        foreach (var preset in GerritPresetQueries.ToolbarPresets)
        {
            if (preset is GerritPreset.Custom)
                continue;

            items.Add(GerritQueryListItem.ForPreset(preset, PresetDisplayName(preset)));
        }

        foreach (var saved in _settings.Current.Gerrit.SavedQueries)
            items.Add(GerritQueryListItem.ForSaved(saved.Name, saved.Query));

        items.Add(GerritQueryListItem.ForPreset(GerritPreset.Custom, PresetDisplayName(GerritPreset.Custom)));

        // A new collection replaces the old one, so the bound list is swapped as a whole.
        QueryListItems = items;

        // The preferred item is found with Matches among the newly created items. When it is gone,
        // for example a deleted saved query, the selection falls back to the created-by-me preset
        // tab.
        var selected = prefer is null ? null : items.FirstOrDefault(item => item.Matches(prefer));
        if (selected is null)
            selected = items.First(item => !item.IsSaved && item.Preset is GerritPreset.CreatedByMe);

        // Assigning the selection runs OnSelectedQueryItemChanged, which refetches unless the
        // caller has set _initializing or _suppressSelectionRefresh.
        SelectedQueryItem = selected;
        if (SelectedQueryItem is not null && !SelectedQueryItem.IsSaved)
            Preset = SelectedQueryItem.Preset;
        SaveQueryCommand.NotifyCanExecuteChanged();
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Refresh the localised tab labels, keeping the current selection.
        _suppressSelectionRefresh = true;
        RebuildQueryList(SelectedQueryItem);
        _suppressSelectionRefresh = false;
        // The updated text is formatted through localization, so it is raised again after a
        // language change.
        OnPropertyChanged(nameof(DetailUpdated));
    }

    /// <summary>
    /// Fetches one page for the active tab and replaces the rows. Each call cancels the previous
    /// one, so only the latest request updates the list. With preserveBatch, ticks are kept on
    /// changes that come back on the new page. The batch set is always rebuilt from the rows, so
    /// ticked changes missing from the page drop out.
    /// </summary>
    private async Task RefreshCoreAsync(bool preserveBatch)
    {
        _queryCts?.Cancel();
        _queryCts?.Dispose();
        _queryCts = new CancellationTokenSource();
        var ct = _queryCts.Token;

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // Configuration is read again each time, so a removed credential empties the list
            // instead of running a query.
            RefreshConfigurationState();

            if (!HasCompleteConfiguration)
            {
                Changes = new ObservableCollection<GerritChangeRowViewModel>();
                HasMore = false;
                SelectedForBatch = [];
                return;
            }

            // Capabilities are probed before the first query of a connection, so the
            // attention-support flag is known.
            await EnsureCapabilitiesAsync(ct);
            if (ct.IsCancellationRequested)
                return;

            IsAttentionSupported = _queryService.IsAttentionSupported;

            // 100 results per page: page 0 starts at 0 and page 3 at 300.
            var start = CurrentPage * 100;
            var (preset, query) = ResolveActiveQuery();
            var (changes, hasMore) = await _queryService.QueryAsync(preset, query, start, ct, OnlyOpenChanges);

            if (ct.IsCancellationRequested)
                return;

            // Copied because SelectedForBatch is replaced below.
            var previousSelection = preserveBatch ? SelectedForBatch.ToHashSet() : [];
            var rows = changes.Select(c => new GerritChangeRowViewModel(c)).ToList();
            foreach (var r in rows)
            {
                if (previousSelection.Contains(r.Number))
                    r.IsSelectedForBatch = true;
                HookRowSelection(r);
            }

            // Old rows are unhooked before they are dropped, so their tick changes no longer edit
            // the batch set.
            UnhookRows(Changes);
            Changes = new ObservableCollection<GerritChangeRowViewModel>(rows);

            HasMore = hasMore;
            SelectedForBatch = rows.Where(r => r.IsSelectedForBatch).Select(r => r.Number).ToHashSet();
            IsAttentionSupported = _queryService.IsAttentionSupported;
        }
        catch (OperationCanceledException)
        {
        }
        catch (GerritException gex)
        {
            ErrorMessage = SecretRedactor.Redact(gex.Message);
        }
        catch (Exception ex)
        {
            ErrorMessage = SecretRedactor.Redact(ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The probe runs once until _capabilitiesProbed is cleared; later calls only copy the
    /// service's flag. If the probe throws, the flag stays false and the next refresh probes again.
    /// </summary>
    private async Task EnsureCapabilitiesAsync(CancellationToken ct)
    {
        if (_capabilitiesProbed)
        {
            IsAttentionSupported = _queryService.IsAttentionSupported;
            return;
        }

        await _queryService.ProbeCapabilitiesAsync(ct);
        _capabilitiesProbed = true;
        IsAttentionSupported = _queryService.IsAttentionSupported;
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // No upper bound is checked here; CanGoNext reflects HasMore for bindings.
        CurrentPage++;
        await RefreshCoreAsync(preserveBatch: false);
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        // On page 0 the same page is simply fetched again.
        if (CurrentPage > 0)
            CurrentPage--;
        await RefreshCoreAsync(preserveBatch: false);
    }

    /// <summary>
    /// Ticks every row on the page unless all are already ticked, in which case it clears them all.
    /// An empty page counts as all ticked and just clears the set. Each row change also fires
    /// OnRowSelectionChanged, and the set is then replaced as a whole.
    /// </summary>
    [RelayCommand]
    private void ToggleSelectAllCurrentPage()
    {
        if (Changes.All(c => c.IsSelectedForBatch))
        {
            foreach (var c in Changes)
                c.IsSelectedForBatch = false;
            SelectedForBatch = [];
        }
        else
        {
            foreach (var c in Changes)
                c.IsSelectedForBatch = true;
            SelectedForBatch = Changes.Select(c => c.Number).ToHashSet();
        }

        NotifyBatchCommandsChanged();
    }

    /// <summary>Toggles the batch tick of the detail-selected change.</summary>
    [RelayCommand(CanExecute = nameof(CanToggleBatchCheckOnSelected))]
    private void ToggleBatchCheckOnSelected()
    {
        // Works on a one-element array. The batch set and command states follow through the row's
        // PropertyChanged hook.
        if (SelectedChange is null)
            return;

        var rows = new[] { SelectedChange };
        var target = !rows.All(c => c.IsSelectedForBatch);
        foreach (var row in rows)
            row.IsSelectedForBatch = target;
    }

    private bool CanToggleBatchCheckOnSelected => SelectedChange is not null;

    [RelayCommand]
    private void ClearSelection()
    {
        foreach (var row in Changes)
            row.IsSelectedForBatch = false;
        SelectedForBatch = [];
        NotifyBatchCommandsChanged();
    }

    /// <summary>
    /// Paired with HookRowSelection so that dropped or replaced rows stop updating the batch set.
    /// </summary>
    private void UnhookRows(IEnumerable<GerritChangeRowViewModel> rows)
    {
        foreach (var row in rows)
            row.PropertyChanged -= OnRowSelectionChanged;
    }

    private void HookRowSelection(GerritChangeRowViewModel row)
    {
        // Removing before adding keeps a single subscription per row even if the row is hooked
        // twice.
        row.PropertyChanged -= OnRowSelectionChanged;
        row.PropertyChanged += OnRowSelectionChanged;
    }

    /// <summary>
    /// Keeps SelectedForBatch in step with one row's tick by adding or removing that row's number;
    /// property changes other than the tick are ignored.
    /// </summary>
    private void OnRowSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not GerritChangeRowViewModel row || e.PropertyName != nameof(GerritChangeRowViewModel.IsSelectedForBatch))
            return;

        if (row.IsSelectedForBatch)
            SelectedForBatch.Add(row.Number);
        else
            SelectedForBatch.Remove(row.Number);

        OnPropertyChanged(nameof(SelectedForBatch));
        OnPropertyChanged(nameof(SelectedBatchCount));
        OnPropertyChanged(nameof(HasBatchSelection));
        NotifyBatchCommandsChanged();
    }

    /// <summary>
    /// Throws with a localised message when no change or more than 100 changes are ticked; batch
    /// commands check CanBatch first. Only ticked numbers that still have a row on the page produce
    /// a snapshot.
    /// </summary>
    private IReadOnlyList<GerritChangeSnapshot> BuildSnapshots()
    {
        var ticked = SelectedForBatch;
        if (ticked.Count is 0 or > 100)
            throw new InvalidOperationException(_localization.Get(ticked.Count == 0 ? "GerritNoSelection" : "GerritTooMany"));

        var rows = Changes.ToDictionary(c => c.Number);
        var snapshots = new List<GerritChangeSnapshot>();
        foreach (var number in ticked)
        {
            if (rows.TryGetValue(number, out var row))
                snapshots.Add(SnapshotFromRow(row));
        }

        return snapshots;
    }

    /// <summary>
    /// Captures the row fields a batch plan needs. Each permitted label's values are normalised,
    /// deduplicated and sorted ascending, so values that normalise to 1, -1, 1, 0 become -1, 0, 1.
    /// Label names are compared ordinally.
    /// </summary>
    internal static GerritChangeSnapshot SnapshotFromRow(GerritChangeRowViewModel row)
    {
        var permitted = row.PermittedLabels.ToDictionary(
            kv => kv.Key,
            kv => (IReadOnlyList<int>)kv.Value
                .Select(v => GerritLabelNormalizer.Normalize(v))
                .Distinct()
                .OrderBy(v => v)
                .ToList(),
            StringComparer.Ordinal);

        return new GerritChangeSnapshot
        {
            Number = row.Number,
            Project = row.Project,
            Branch = row.Branch,
            Subject = row.Subject,
            Status = row.Status,
            CurrentRevision = row.CurrentRevision,
            Topic = row.Topic,
            PermittedLabels = permitted,
            IsWip = row.IsWip,
            IsPrivate = row.IsPrivate,
        };
    }

    /// <summary>
    /// A null row gives null snapshots, which the core methods ignore.
    /// </summary>
    private static IReadOnlyList<GerritChangeSnapshot>? SnapshotsForRow(GerritChangeRowViewModel? row)
        => row is null ? null : [SnapshotFromRow(row)];

    /// <summary>
    /// Snapshots are built only while CanBatch holds; otherwise null makes the core method return
    /// without doing anything.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBatch))]
    private Task ReviewAsync() => ReviewCoreAsync(CanBatch ? BuildSnapshots() : null);

    [RelayCommand]
    private Task ReviewChangeAsync(GerritChangeRowViewModel? row) => ReviewCoreAsync(SnapshotsForRow(row));

    /// <summary>
    /// Shared by the batch and single-row review commands. The review dialog produces a plan (null
    /// when cancelled), the coordinator runs it, and only the changes named in the outcome summary
    /// are re-queried.
    /// </summary>
    private async Task ReviewCoreAsync(IReadOnlyList<GerritChangeSnapshot>? snapshots)
    {
        if (snapshots is null || snapshots.Count <= 0)
            return;

        var dialog = _dialogFactory.GerritReview(snapshots);
        var plan = await _dialogs.ShowAsync<GerritBatchPlan?>(dialog);
        if (plan is null) return;

        var summary = await _coordinator.RunAsync(_localization.Get("GerritBatchReview"), plan);
        if (summary is not null)
            await RefreshAffectedAsync(summary.Outcomes.Select(o => o.Number));
    }

    [RelayCommand(CanExecute = nameof(CanBatch))]
    private Task TopicAsync() => TopicCoreAsync(CanBatch ? BuildSnapshots() : null);

    [RelayCommand]
    private Task TopicChangeAsync(GerritChangeRowViewModel? row) => TopicCoreAsync(SnapshotsForRow(row));

    /// <summary>
    /// Same flow as ReviewCoreAsync, using the topic dialog.
    /// </summary>
    private async Task TopicCoreAsync(IReadOnlyList<GerritChangeSnapshot>? snapshots)
    {
        if (snapshots is null || snapshots.Count <= 0)
            return;

        var dialog = _dialogFactory.GerritTopic(snapshots);
        var plan = await _dialogs.ShowAsync<GerritBatchPlan?>(dialog);
        if (plan is null) return;

        var summary = await _coordinator.RunAsync(_localization.Get("GerritBatchTopic"), plan);
        if (summary is not null)
            await RefreshAffectedAsync(summary.Outcomes.Select(o => o.Number));
    }

    [RelayCommand(CanExecute = nameof(CanBatch))]
    private Task AddReviewerAsync() => AddReviewerCoreAsync(CanBatch ? BuildSnapshots() : null);

    [RelayCommand]
    private Task AddReviewerChangeAsync(GerritChangeRowViewModel? row) => AddReviewerCoreAsync(SnapshotsForRow(row));

    /// <summary>
    /// Same flow as ReviewCoreAsync, using the reviewer dialog.
    /// </summary>
    private async Task AddReviewerCoreAsync(IReadOnlyList<GerritChangeSnapshot>? snapshots)
    {
        if (snapshots is null || snapshots.Count <= 0)
            return;

        var dialog = _dialogFactory.GerritReviewer(snapshots);
        var plan = await _dialogs.ShowAsync<GerritBatchPlan?>(dialog);
        if (plan is null) return;

        var summary = await _coordinator.RunAsync(_localization.Get("GerritBatchReviewer"), plan);
        if (summary is not null)
            await RefreshAffectedAsync(summary.Outcomes.Select(o => o.Number));
    }

    [RelayCommand(CanExecute = nameof(CanBatch))]
    private Task RebaseSubmitAsync() => RebaseSubmitCoreAsync(CanBatch ? BuildSnapshots() : null);

    [RelayCommand]
    private Task RebaseSubmitChangeAsync(GerritChangeRowViewModel? row) => RebaseSubmitCoreAsync(SnapshotsForRow(row));

    /// <summary>
    /// Same flow as ReviewCoreAsync, using the submit dialog.
    /// </summary>
    private async Task RebaseSubmitCoreAsync(IReadOnlyList<GerritChangeSnapshot>? snapshots)
    {
        if (snapshots is null || snapshots.Count <= 0)
            return;

        var dialog = _dialogFactory.GerritSubmit(snapshots);
        var plan = await _dialogs.ShowAsync<GerritBatchPlan?>(dialog);
        if (plan is null) return;

        var summary = await _coordinator.RunAsync(_localization.Get("GerritBatchSubmit"), plan);
        if (summary is not null)
            await RefreshAffectedAsync(summary.Outcomes.Select(o => o.Number));
    }

    [RelayCommand(CanExecute = nameof(CanBatch))]
    private Task CopyGerritLinksAsync()
        => !CanBatch ? Task.CompletedTask : CopyGerritLinksCoreAsync(Changes.Where(c => c.IsSelectedForBatch).Select(c => c.Number).ToList());

    [RelayCommand]
    private Task CopyGerritLinksChangeAsync(GerritChangeRowViewModel? row)
        => row is null ? Task.CompletedTask : CopyGerritLinksCoreAsync([row.Number]);

    /// <summary>
    /// Copies the web URLs of the given changes, joined by GerritUriBuilder, and shows a success
    /// toast with the count. Nothing happens when there is no base URL, no numbers, or the builder
    /// returns empty text.
    /// </summary>
    private async Task CopyGerritLinksCoreAsync(IReadOnlyList<int> numbers)
    {
        var baseUrl = _settings.Current.Gerrit.BaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl) || numbers.Count == 0)
            return;

        var text = GerritUriBuilder.JoinChangeWebUrls(baseUrl, numbers);
        if (string.IsNullOrEmpty(text))
            return;

        await _shell.CopyTextAsync(text);
        _toasts.Show(_localization.Format("GerritLinksCopied", numbers.Count), ToastKind.Success);
    }

    /// <summary>
    /// Lifecycle commands pair a localisation key with a planner function. Only abandon and restore
    /// ask for confirmation, and only abandon marks that confirmation as destructive.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBatch))]
    private Task MarkWipAsync() => RunLifecycleAsync(
        "GerritBatchSetWip", GerritBatchPlanner.PlanSetWip, confirm: false, destructive: false,
        CanBatch ? BuildSnapshots() : null);

    [RelayCommand]
    private Task MarkWipChangeAsync(GerritChangeRowViewModel? row) => RunLifecycleAsync(
        "GerritBatchSetWip", GerritBatchPlanner.PlanSetWip, confirm: false, destructive: false, SnapshotsForRow(row));

    [RelayCommand(CanExecute = nameof(CanBatch))]
    private Task MarkReadyAsync() => RunLifecycleAsync(
        "GerritBatchSetReady", GerritBatchPlanner.PlanSetReady, confirm: false, destructive: false,
        CanBatch ? BuildSnapshots() : null);

    [RelayCommand]
    private Task MarkReadyChangeAsync(GerritChangeRowViewModel? row) => RunLifecycleAsync(
        "GerritBatchSetReady", GerritBatchPlanner.PlanSetReady, confirm: false, destructive: false, SnapshotsForRow(row));

    [RelayCommand(CanExecute = nameof(CanBatch))]
    private Task MarkPrivateAsync() => RunLifecycleAsync(
        "GerritBatchSetPrivate", GerritBatchPlanner.PlanSetPrivate, confirm: false, destructive: false,
        CanBatch ? BuildSnapshots() : null);

    [RelayCommand]
    private Task MarkPrivateChangeAsync(GerritChangeRowViewModel? row) => RunLifecycleAsync(
        "GerritBatchSetPrivate", GerritBatchPlanner.PlanSetPrivate, confirm: false, destructive: false, SnapshotsForRow(row));

    [RelayCommand(CanExecute = nameof(CanBatch))]
    private Task UnmarkPrivateAsync() => RunLifecycleAsync(
        "GerritBatchUnsetPrivate", GerritBatchPlanner.PlanUnsetPrivate, confirm: false, destructive: false,
        CanBatch ? BuildSnapshots() : null);

    [RelayCommand]
    private Task UnmarkPrivateChangeAsync(GerritChangeRowViewModel? row) => RunLifecycleAsync(
        "GerritBatchUnsetPrivate", GerritBatchPlanner.PlanUnsetPrivate, confirm: false, destructive: false, SnapshotsForRow(row));

    [RelayCommand(CanExecute = nameof(CanBatch))]
    private Task AbandonAsync() => RunLifecycleAsync(
        "GerritBatchAbandon", GerritBatchPlanner.PlanAbandon, confirm: true, destructive: true,
        CanBatch ? BuildSnapshots() : null);

    [RelayCommand]
    private Task AbandonChangeAsync(GerritChangeRowViewModel? row) => RunLifecycleAsync(
        "GerritBatchAbandon", GerritBatchPlanner.PlanAbandon, confirm: true, destructive: true, SnapshotsForRow(row));

    [RelayCommand(CanExecute = nameof(CanBatch))]
    private Task RestoreAsync() => RunLifecycleAsync(
        "GerritBatchRestore", GerritBatchPlanner.PlanRestore, confirm: true, destructive: false,
        CanBatch ? BuildSnapshots() : null);

    [RelayCommand]
    private Task RestoreChangeAsync(GerritChangeRowViewModel? row) => RunLifecycleAsync(
        "GerritBatchRestore", GerritBatchPlanner.PlanRestore, confirm: true, destructive: false, SnapshotsForRow(row));

    /// <summary>
    /// Builds the plan locally with the given planner and stops with a warning toast when the plan
    /// has no effective action. It then optionally confirms with the change count, runs the plan,
    /// and re-queries the changes named in its outcomes.
    /// </summary>
    private async Task RunLifecycleAsync(
        string operationKey,
        Func<IReadOnlyList<GerritChangeSnapshot>, GerritBatchPlan> plan,
        bool confirm,
        bool destructive,
        IReadOnlyList<GerritChangeSnapshot>? snapshots)
    {
        if (snapshots is null || snapshots.Count <= 0)
            return;

        var batchPlan = plan(snapshots);
        if (!batchPlan.HasAnyEffectiveAction)
        {
            _toasts.Show(_localization.Get("GerritLifecycleNothingToDo"), ToastKind.Warning);
            return;
        }

        if (confirm)
        {
            var ok = await _dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = _localization.Get(operationKey),
                Message = _localization.Format("GerritLifecycleConfirm", snapshots.Count),
                ConfirmLabel = _localization.Get(operationKey),
                IsDestructive = destructive
            });
            if (!ok) return;
        }

        var summary = await _coordinator.RunAsync(_localization.Get(operationKey), batchPlan);
        if (summary is not null)
            await RefreshAffectedAsync(summary.Outcomes.Select(o => o.Number));
    }

    /// <summary>
    /// Updates the listed changes in place instead of reloading the page. Cached details are
    /// invalidated first, even when nothing is re-queried. The changes are fetched with one OR
    /// query, for example "change:12 OR change:15", and each matching row is replaced by a new row
    /// that keeps its tick; returned changes that are not on the page are ignored.
    /// </summary>
    private async Task RefreshAffectedAsync(IEnumerable<int> numbers)
    {
        var affect = numbers.Distinct().ToList();
        foreach (var n in affect)
            _queryService.InvalidateDetail(n);

        if (affect.Count == 0 || !HasCompleteConfiguration)
            return;

        try
        {
            var query = string.Join(" OR ", affect.Select(n => $"change:{n}"));
            // Not tied to a cancellation source, so leaving the workspace does not cancel this
            // query.
            var (changes, _) = await _queryService.QueryRawAsync(query, 0, CancellationToken.None);
            var byNumber = changes.ToDictionary(c => c.Number);
            for (var i = 0; i < Changes.Count; i++)
            {
                if (!byNumber.TryGetValue(Changes[i].Number, out var updated))
                    continue;

                var keep = Changes[i].IsSelectedForBatch;
                Changes[i].PropertyChanged -= OnRowSelectionChanged;
                var row = new GerritChangeRowViewModel(updated) { IsSelectedForBatch = keep };
                HookRowSelection(row);
                Changes[i] = row;
            }

            // The detail panel is reloaded when the selected change was among those updated.
            if (SelectedChange is not null && byNumber.ContainsKey(SelectedChange.Number))
                _ = LoadDetailAsync(SelectedChange.Number);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // On any failure other than cancellation, the error is shown and the whole page is
            // fetched again with ticks kept.
            ErrorMessage = SecretRedactor.Redact(ex.Message);
            await RefreshCoreAsync(preserveBatch: true);
        }
    }

    [RelayCommand]
    private async Task OpenConnectionSettingsAsync()
    {
        // Whatever the dialog returns, configuration is read again and capabilities are marked for
        // a new probe. The list is refreshed only when configuration is complete.
        var dialog = _dialogFactory.GerritConnection();
        await _dialogs.ShowAsync<bool>(dialog);
        RefreshConfigurationState();
        _capabilitiesProbed = false;
        if (!HasCompleteConfiguration)
            return;

        await RefreshCoreAsync(preserveBatch: true);
    }

    public void SetWorkspaceActive(bool active)
    {
        _workspaceActive = active;

        // Closing the Gerrit helper abandons any query its refresh loop had in flight and stops the
        // background timer. Hidden-in-tray is handled separately by SetHiddenInTray.
        if (!active)
        {
            _queryCts?.Cancel();
            _detailCts?.Cancel();
        }

        ConfigureAutoRefreshTimer();
    }

    public void SetHiddenInTray(bool hidden)
    {
        _hiddenInTray = hidden;
        ConfigureAutoRefreshTimer();
    }

    /// <summary>
    /// Skips the tick unless the workspace is active, not hidden in the tray, auto refresh is on,
    /// the view is not disposed, no load is running, and configuration is complete. The
    /// CompareExchange then lets only one timer-started refresh run at a time, even if a tick
    /// arrives before the previous one has finished.
    /// </summary>
    internal void HandleAutoRefreshTick()
    {
        if (!_workspaceActive || _hiddenInTray || !IsAutoRefreshEnabled || _disposed || IsLoading || !HasCompleteConfiguration)
            return;

        if (Interlocked.CompareExchange(ref _refreshInFlight, 1, 0) != 0)
            return;

        _ = RefreshFromTimerAsync();
    }

    /// <summary>
    /// Clears the in-flight flag however the refresh ends, so later ticks can start again.
    /// </summary>
    private async Task RefreshFromTimerAsync()
    {
        try
        {
            await RefreshAsync();
        }
        finally
        {
            Interlocked.Exchange(ref _refreshInFlight, 0);
        }
    }

    /// <summary>
    /// Copies the Gerrit options into the view's properties with _suppressPersist set, so the
    /// change handlers do not write them back into settings. It then re-evaluates configuration and
    /// the timer.
    /// </summary>
    private void OnSettingsChanged(object? sender, AppSettings settings)
    {
        _suppressPersist = true;
        try
        {
            IsAutoRefreshEnabled = settings.Gerrit.AutoRefreshEnabled;
            AutoRefreshIntervalSeconds = settings.Gerrit.AutoRefreshIntervalSeconds;
            DetailWidth = settings.Gerrit.DetailWidth;
        }
        finally
        {
            _suppressPersist = false;
        }

        RefreshConfigurationState();
        ConfigureAutoRefreshTimer();

        // The saved-query list may have changed.
        if (!_initializing)
        {
            _suppressSelectionRefresh = true;
            RebuildQueryList(SelectedQueryItem);
            _suppressSelectionRefresh = false;
        }
    }

    /// <summary>
    /// Rounds and clamps to the range 200 to 10000, so 150.4 becomes 200 and 523.6 becomes 524. The
    /// property and the settings are each written only when they differ by at least 1, so repeated
    /// resize events with the same width do not write settings.
    /// </summary>
    public void PersistDetailWidth(double width)
    {
        var clamped = Math.Clamp(Math.Round(width), 200d, 10000d);
        if (Math.Abs(DetailWidth - clamped) >= 1d)
            DetailWidth = clamped;

        if (Math.Abs(_settings.Current.Gerrit.DetailWidth - clamped) < 1d)
            return;

        _settings.Update(settings => settings.Gerrit.DetailWidth = clamped);
    }

    [RelayCommand]
    private void ToggleDetailPanel() => ShowDetailPanel = !ShowDetailPanel;

    /// <summary>
    /// Complete means a non-blank base URL, a non-blank user name in settings, and a stored
    /// credential that loads with a non-empty user name. IsGerritConnected mirrors this value; no
    /// request is sent to the server here.
    /// </summary>
    private void RefreshConfigurationState()
    {
        var options = _settings.Current.Gerrit;
        var hasBase = !string.IsNullOrWhiteSpace(options.BaseUrl);
        var hasUser = !string.IsNullOrWhiteSpace(options.Username);

        var hasPassword = false;
        if (_credentials.HasStoredCredential && _credentials.TryLoad(out var username, out var secret))
            hasPassword = !string.IsNullOrEmpty(username);

        HasCompleteConfiguration = hasBase && hasUser && hasPassword;
        IsGerritConnected = HasCompleteConfiguration;
    }

    /// <summary>
    /// Stops the timer when any run condition fails; otherwise it creates the timer once and
    /// restarts it with the current interval. Zero or negative intervals fall back to 60, and the
    /// result is clamped to 15 to 3600 seconds, so 5 becomes 15 and 7200 becomes 3600.
    /// </summary>
    private void ConfigureAutoRefreshTimer()
    {
        var shouldRun = _workspaceActive && !_hiddenInTray && IsAutoRefreshEnabled && !_disposed;
        if (!shouldRun)
        {
            _autoRefreshTimer?.Stop();
            return;
        }

        _autoRefreshTimer ??= new DispatcherTimer();
        // Removing before adding keeps a single Tick handler across repeated calls.
        _autoRefreshTimer.Tick -= OnAutoRefreshTimerTick;
        _autoRefreshTimer.Tick += OnAutoRefreshTimerTick;

        var seconds = Math.Clamp(AutoRefreshIntervalSeconds <= 0
            ? 60
            : AutoRefreshIntervalSeconds,
            15,
            3600);
        _autoRefreshTimer.Interval = TimeSpan.FromSeconds(seconds);
        _autoRefreshTimer.Start();
    }

    private void OnAutoRefreshTimerTick(object? sender, EventArgs e) => HandleAutoRefreshTick();

    [RelayCommand]
    private void OpenInBrowser(GerritChangeRowViewModel? row)
    {
        if (row is null)
            return;

        // Trailing slashes are trimmed before the change URL is built; with no base URL nothing
        // opens.
        var baseUrl = _settings.Current.Gerrit.BaseUrl?.TrimEnd('/') ?? string.Empty;
        if (string.IsNullOrEmpty(baseUrl))
            return;

        _shell.OpenUrl(GerritUriBuilder.BuildChangeWebUrl(baseUrl, row.Number));
    }

    [RelayCommand(CanExecute = nameof(CanCherryPickRow))]
    private async Task CherryPickAsync(GerritChangeRowViewModel? row)
    {
        // The dialog offers a cherry-pick of the row's current patch set either into a local
        // workspace repository or, on the server, onto another branch; its result chooses which.
        // Null means cancelled.
        if (row is null || !row.CanCherryPick)
            return;

        var changeRow = new GerritCherryPickChange(
            row.Number,
            row.Subject,
            row.Project,
            row.Branch,
            row.PatchSetNumber,
            row.CurrentRevision,
            row.PatchSetRef);
        var dialog = _dialogFactory.GerritCherryPick(changeRow, BuildCherryPickSources());
        var choice = await _dialogs.ShowAsync<GerritCherryPickDialogResult?>(dialog);
        if (choice is null)
            return;

        if (choice.IsLocal)
        {
            await RunLocalCherryPickAsync(row, choice);
            return;
        }

        await RunGerritBranchCherryPickAsync(row, choice);
    }

    private static bool CanCherryPickRow(GerritChangeRowViewModel? row) => row?.CanCherryPick == true;

    /// <summary>
    /// Lists every repository of every workspace project, with projects ordered by SortOrder, state
    /// taken from the sidebar, and remotes taken from the metadata cache. Sidebar rows are grouped
    /// by path with the path comparer and the first of each group is used. A repository without a
    /// sidebar row gets no branch and counts as clean and not interrupted.
    /// </summary>
    private IReadOnlyList<GerritCherryPickRepositorySource> BuildCherryPickSources()
    {
        var rowsByPath = _sidebar.AllRows()
            .GroupBy(row => row.RepositoryPath, PathUtilities.PathComparer)
            .ToDictionary(group => group.Key, group => group.First(), PathUtilities.PathComparer);
        var sources = new List<GerritCherryPickRepositorySource>();
        foreach (var project in _workspace.Current.Projects.OrderBy(item => item.SortOrder))
        {
            foreach (var repository in project.Repositories)
            {
                rowsByPath.TryGetValue(repository.Path, out var row);
                var remoteSnapshot = _metadata.TryGet<IReadOnlyList<RemoteInfo>>(
                    repository.Path,
                    RepositoryMetadataField.Remotes);
                // A repository's remote override takes precedence over the project's default
                // remote; blank means no configured remote.
                var projectRemote = string.IsNullOrWhiteSpace(repository.RemoteOverride)
                    ? project.DefaultRemote
                    : repository.RemoteOverride;
                sources.Add(new GerritCherryPickRepositorySource
                {
                    Id = repository.Id,
                    Path = repository.Path,
                    EffectiveName = repository.EffectiveName,
                    ProjectName = project.Name,
                    ConfiguredRemoteName = string.IsNullOrWhiteSpace(projectRemote) ? null : projectRemote,
                    CurrentBranch = row?.Snapshot?.CurrentBranch,
                    IsDirty = row?.IsDirty ?? false,
                    IsInterrupted = row?.IsInterrupted ?? false,
                    InterruptLabel = row?.InterruptLabel,
                    Remotes = remoteSnapshot?.Value.ToList() ?? []
                });
            }
        }

        return sources;
    }

    /// <summary>
    /// Fetches the patch set ref from a matched remote and cherry-picks FETCH_HEAD in the chosen
    /// repository, as a single operation through the git operation coordinator. If this fails and
    /// the repository is then in a cherry-pick interrupted state, the user can choose to reveal
    /// that repository.
    /// </summary>
    private async Task RunLocalCherryPickAsync(
        GerritChangeRowViewModel row,
        GerritCherryPickDialogResult choice)
    {
        var path = choice.RepositoryPath;
        if (string.IsNullOrWhiteSpace(path))
            return;

        var succeeded = await _gitOperations.RunSingleAsync(
            _localization.Get("GerritCherryPickOperation"),
            async token =>
            {
                // Reuse the shared ref cache so the dialog and this click do not both run a slow remote discovery.
                var remotes = await _metadata.GetOrRefreshAsync(
                    path,
                    RepositoryMetadataField.Remotes,
                    loadToken => _queries.GetRemotesAsync(path, loadToken),
                    token);
                // The remote is resolved from the configured remote name, the repository's remotes
                // and the Gerrit project. Failing that, the dialog's remote name is used only if
                // it passes remote-name validation.
                var remote = GerritCherryPickRemote.Resolve(
                    choice.ConfiguredRemoteName,
                    remotes.Value,
                    row.Project);
                if (string.IsNullOrWhiteSpace(remote))
                    remote = GitValidation.ValidateRemoteName(choice.RemoteName).IsValid ? choice.RemoteName : null;
                if (string.IsNullOrWhiteSpace(remote))
                {
                    var message = remotes.Value.Count == 0
                        ? _localization.Get("GerritCherryPickNoRemote")
                        : _localization.Format("GerritCherryPickNoMatchingRemote", row.Project);
                    // With no usable remote, a synthetic ref-not-found result is returned, with a
                    // message that tells apart a repository with no remotes from one whose remotes
                    // do not match the project.
                    return GitCommandResult.Synthetic(
                        _localization.Get("GerritCherryPickOperation"),
                        GitFailureKind.RefNotFound,
                        message);
                }

                // Only the patch set ref is fetched, without tags or pruning, so FETCH_HEAD points
                // at that patch set for the cherry-pick.
                var fetch = await _commands.FetchAsync(path, new FetchRequest
                {
                    Remote = remote,
                    Prune = false,
                    Tags = false,
                    RefSpecs = [row.PatchSetRef]
                }, token);
                if (!fetch.Succeeded)
                    return fetch;
                return await _commands.CherryPickAsync(path, ["FETCH_HEAD"], false, token);
            },
            [path]);
        if (succeeded)
            return;

        // The sidebar row for the path shows whether the failure left a cherry-pick in progress;
        // any other failure ends here.
        var repository = _sidebar.AllRows().FirstOrDefault(item => PathUtilities.PathComparer.Equals(item.RepositoryPath, path));
        if (repository?.Interrupt.HasFlag(RepositoryInterruptState.CherryPick) != true)
            return;

        var revealDecision = await _dialogs.ConfirmAsync(new ConfirmRequest
        {
            Title = _localization.Get("GerritCherryPickConflictTitle"),
            Message = _localization.Get("GerritCherryPickConflictMessage"),
            ConfirmLabel = _localization.Get("GerritCherryPickReveal"),
            AffectedRepositories = [repository.DisplayName]
        });
        if (revealDecision)
            RevealRepositoryRequested?.Invoke(path);
    }

    /// <summary>
    /// Asks the server to cherry-pick the current revision onto the trimmed destination branch,
    /// reporting through an indeterminate operation toast. A missing gateway or a GerritException
    /// completes the toast with an error and returns null. Cancellation is rethrown so the
    /// coordinator sees it, and other exceptions are not caught here.
    /// </summary>
    private async Task RunGerritBranchCherryPickAsync(
        GerritChangeRowViewModel row,
        GerritCherryPickDialogResult choice)
    {
        var branch = choice.DestinationBranch?.Trim();
        if (string.IsNullOrWhiteSpace(branch))
            return;

        await _gitOperations.RunExternalAsync<GerritChangeInfo?>(
            _localization.Get("GerritCherryPickOperation"),
            totalCount: 1,
            indeterminate: true,
            action: async (toast, token) =>
            {
                try
                {
                    var gateway = _gatewayFactory.CreateIfConfigured();
                    if (gateway is null)
                    {
                        toast.CompleteError(_localization.Get("GerritConnectionEmptyState"));
                        return null;
                    }

                    var created = await gateway.CherryPickRevisionAsync(
                        row.Number,
                        row.CurrentRevision,
                        new GerritCherryPickInput { Destination = branch },
                        token);
                    toast.CompleteSuccess(_localization.Format("GerritCherryPickSucceeded", created.Number));
                    return created;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (GerritException ex)
                {
                    toast.CompleteError(ex.Message);
                    return null;
                }
            });
    }

    /// <summary>
    /// Batch commands are enabled for 1 to 100 ticked changes, the same bounds that BuildSnapshots
    /// enforces.
    /// </summary>
    private bool CanBatch => SelectedForBatch.Count is > 0 and <= 100;

    /// <summary>
    /// Needed after every change to the batch set, because each command's CanExecute reads the
    /// computed CanBatch, which raises no notification of its own.
    /// </summary>
    private void NotifyBatchCommandsChanged()
    {
        OnPropertyChanged(nameof(CanExecuteBatch));
        ReviewCommand.NotifyCanExecuteChanged();
        TopicCommand.NotifyCanExecuteChanged();
        AddReviewerCommand.NotifyCanExecuteChanged();
        RebaseSubmitCommand.NotifyCanExecuteChanged();
        CopyGerritLinksCommand.NotifyCanExecuteChanged();
        MarkWipCommand.NotifyCanExecuteChanged();
        MarkReadyCommand.NotifyCanExecuteChanged();
        MarkPrivateCommand.NotifyCanExecuteChanged();
        UnmarkPrivateCommand.NotifyCanExecuteChanged();
        AbandonCommand.NotifyCanExecuteChanged();
        RestoreCommand.NotifyCanExecuteChanged();
    }

    private static string BuildDetailLabels(GerritChangeInfo info) => GerritLabelSummarizer.Format(info.Labels);

    /// <summary>
    /// With a reviewer map, each map key gets one line: the key, a colon, and the comma-separated
    /// formatted accounts. Without one, the distinct non-empty message authors are joined by
    /// commas, and no messages gives an empty string.
    /// </summary>
    private static string BuildDetailReviewers(GerritChangeInfo info)
    {
        // Prefer the explicit reviewer list; fall back to message authors when absent.
        if (info.Reviewers is { Count: > 0 })
        {
            var lines = new List<string>();
            foreach (var kv in info.Reviewers)
            {
                var names = kv.Value.Select(GerritAccountFormatter.Format);
                lines.Add($"{kv.Key}: {string.Join(", ", names)}");
            }

            return string.Join("\n", lines);
        }

        if (info.Messages is null || info.Messages.Count == 0)
            return "";

        var authors = info.Messages
            .Select(m => GerritAccountFormatter.Format(m.Author))
            .Where(n => !string.IsNullOrEmpty(n))
            .Distinct();
        return string.Join(", ", authors);
    }

    public void Dispose()
    {
        // A second call returns at once. Dispose unsubscribes from settings, language and row
        // events, stops and drops the timer, and cancels and disposes both cancellation sources;
        // HandleAutoRefreshTick and ConfigureAutoRefreshTimer check _disposed afterwards.
        if (_disposed)
            return;

        _disposed = true;
        _settings.Changed -= OnSettingsChanged;
        _localization.LanguageChanged -= OnLanguageChanged;
        UnhookRows(Changes);

        if (_autoRefreshTimer is not null)
        {
            _autoRefreshTimer.Stop();
            _autoRefreshTimer.Tick -= OnAutoRefreshTimerTick;
            _autoRefreshTimer = null;
        }

        _queryCts?.Cancel();
        _queryCts?.Dispose();
        _detailCts?.Cancel();
        _detailCts?.Dispose();
    }

    partial void OnPresetChanged(GerritPreset value)
    {
        // Whether the custom box and the attention hint are shown depends on the preset, and so
        // does whether saving is allowed.
        OnPropertyChanged(nameof(IsCustomQueryVisible));
        OnPropertyChanged(nameof(ShowAttentionUnsupportedHint));
        SaveQueryCommand.NotifyCanExecuteChanged();
    }

    partial void OnCustomQueryChanged(string value)
    {
        SaveQueryCommand.NotifyCanExecuteChanged();
        // Typing in the custom box refetches from page 0 on every change, but only while the
        // Custom tab is shown.
        if (_initializing)
            return;

        if (IsCustomQueryVisible)
        {
            CurrentPage = 0;
            _ = RefreshCoreAsync(preserveBatch: false);
        }
    }

    partial void OnOnlyOpenChangesChanged(bool value)
    {
        // Toggling the open-only filter returns to page 0 and refetches without keeping ticks.
        if (_initializing)
            return;

        CurrentPage = 0;
        _ = RefreshCoreAsync(preserveBatch: false);
        OnPropertyChanged(nameof(PageDisplay));
    }

    partial void OnCurrentPageChanged(int value)
    {
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(PageDisplay));
    }

    partial void OnIsAttentionSupportedChanged(bool value)
        => OnPropertyChanged(nameof(ShowAttentionUnsupportedHint));

    partial void OnSelectedChangeChanged(GerritChangeRowViewModel? value)
    {
        // The previous change's detail is cleared at once so it never appears for the new row; a
        // null selection leaves the panel empty.
        SelectedDetail = null;
        OnPropertyChanged(nameof(DetailUpdated));
        OnPropertyChanged(nameof(DetailRevisionTooltip));
        if (value is null)
            return;

        _ = LoadDetailAsync(value.Number);
    }

    partial void OnSelectedDetailChanged(GerritChangeInfo? value)
    {
        // All detail-derived display properties are computed, so each one is raised when the
        // detail changes.
        OnPropertyChanged(nameof(DetailLabelsSummary));
        OnPropertyChanged(nameof(DetailVoteGroups));
        OnPropertyChanged(nameof(HasDetailVotes));
        OnPropertyChanged(nameof(DetailMessagesText));
        OnPropertyChanged(nameof(DetailReviewersText));
        OnPropertyChanged(nameof(DetailDescription));
        OnPropertyChanged(nameof(DetailCommitMessage));
        OnPropertyChanged(nameof(HasDetailCommitMessage));
        OnPropertyChanged(nameof(DetailOwner));
        OnPropertyChanged(nameof(DetailUpdated));
        OnPropertyChanged(nameof(DetailRevisionTooltip));
    }

    partial void OnIsAutoRefreshEnabledChanged(bool value)
    {
        // Writes the flag to settings unless it is being loaded from them, then starts or stops
        // the timer.
        if (!_suppressPersist)
            _settings.Update(settings => settings.Gerrit.AutoRefreshEnabled = value);

        ConfigureAutoRefreshTimer();
    }

    partial void OnAutoRefreshIntervalSecondsChanged(int value)
    {
        // User-entered values are clamped the same way as the timer interval: 0 becomes 60 and 5
        // becomes 15. When clamping changes the value, the property is set again and that nested
        // call persists and reconfigures, so this call returns early. Values loaded from settings
        // are not clamped here; ConfigureAutoRefreshTimer clamps them when it applies them.
        if (!_suppressPersist)
        {
            var clamped = Math.Clamp(value <= 0 ? 60 : value, 15, 3600);
            if (clamped != value)
            {
                AutoRefreshIntervalSeconds = clamped;
                return;
            }

            _settings.Update(settings => settings.Gerrit.AutoRefreshIntervalSeconds = clamped);
        }

        ConfigureAutoRefreshTimer();
    }

    partial void OnSelectedForBatchChanged(HashSet<int> value)
    {
        // Raised when the set is replaced; OnRowSelectionChanged announces in-place edits itself.
        OnPropertyChanged(nameof(HasBatchSelection));
        OnPropertyChanged(nameof(SelectedBatchCount));
        NotifyBatchCommandsChanged();
    }

    partial void OnHasMoreChanged(bool value)
    {
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(PageDisplay));
    }

    partial void OnHasCompleteConfigurationChanged(bool value)
    {
        OnPropertyChanged(nameof(CanResizeDetailPanel));
        SaveQueryCommand.NotifyCanExecuteChanged();
    }

    partial void OnShowDetailPanelChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowDetailExpandRail));
        OnPropertyChanged(nameof(CanResizeDetailPanel));
    }

    partial void OnSelectedQueryItemChanged(GerritQueryListItem? value)
    {
        // Preset tabs also set Preset, while saved tabs leave it unchanged. Unless suppressed, a
        // tab change resets to page 0 and refetches without keeping ticks.
        if (value is not null && !value.IsSaved)
            Preset = value.Preset;

        OnPropertyChanged(nameof(IsCustomQueryVisible));
        OnPropertyChanged(nameof(ShowAttentionUnsupportedHint));
        SaveQueryCommand.NotifyCanExecuteChanged();
        if (_initializing || _suppressSelectionRefresh)
            return;

        CurrentPage = 0;
        _ = RefreshCoreAsync(preserveBatch: false);
        OnPropertyChanged(nameof(PageDisplay));
    }
}
