/*
 * View model for a dialog that picks where a Gerrit change is taken: a local repository with a
 * matching remote, or a destination branch on the Gerrit server. The constructor wraps each
 * repository source in an item and fills Recommended and Remaining through RebuildLists.
 * OnShownAsync loads remotes in the background and, in branch mode, loads the project's branch
 * list. RebuildLists is the shared path that recomputes remote, hint and recommendation for every
 * item, and it runs again on filter change, after remote loading, and after a background error.
 * Confirm closes the dialog with a result built from the current mode.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core;
using MultiGitGui.Core.Gerrit;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs.Gerrit;

/// <summary>
/// Gerrit フロー・ブランチ取込の取込先選択 ViewModel。
/// 両モードの取込先・エラー保持を同一 VM で閉じ込め、モードタブの往復で内容を失わない。
/// </summary>
public sealed partial class GerritCherryPickDialogViewModel : AsyncGitDialogViewModelBase<GerritCherryPickDialogResult>, IDisposable
{
    /// <summary>
    /// Remote loading overwrites Remotes on these source objects, and items read them through
    /// item.Source.
    /// </summary>
    private readonly IReadOnlyList<GerritCherryPickRepositorySource> _sources;
    private readonly IGerritGatewayFactory _gatewayFactory;
    private readonly IRepositoryMetadataSnapshotCache? _metadata;
    private readonly IGitQueryService? _queries;
    /// <summary>
    /// One item per source, in input order and unfiltered. Recommended and Remaining are rebuilt
    /// from this list.
    /// </summary>
    private readonly List<GerritCherryPickRepositoryItem> _allItems;
    /// <summary>
    /// Set only after a successful branch listing, so a failure, a cancellation or a missing
    /// gateway lets the next switch to branch mode try again.
    /// </summary>
    private bool _branchesLoaded;
    /// <summary>
    /// Until this is true, an item with no resolved remote shows a loading hint instead of a final
    /// "no remote" message.
    /// </summary>
    private bool _remotesLoadFinished;
    private bool _disposed;

    [ObservableProperty]
    private GerritCherryPickRepositoryItem? _selectedRepository;

    [ObservableProperty]
    private string? _branchError;

    [ObservableProperty]
    private bool _isLocal = true;

    [ObservableProperty]
    private string _filter = string.Empty;

    [ObservableProperty]
    private string _destinationBranch = string.Empty;

    public ObservableCollection<GerritCherryPickRepositoryItem> Recommended { get; } = new();

    public ObservableCollection<GerritCherryPickRepositoryItem> Remaining { get; } = new();

    public ObservableCollection<string> BranchCandidates { get; } = new();

    public GerritCherryPickDialogViewModel(
        GerritCherryPickChange change,
        IReadOnlyList<GerritCherryPickRepositorySource> repositories,
        IGerritGatewayFactory gatewayFactory,
        ILocalizationService localization,
        IDialogService dialogs,
        IRepositoryMetadataSnapshotCache? metadata = null,
        IGitQueryService? queries = null) : base(localization, dialogs)
    {
        Change = change;
        _sources = repositories;
        _gatewayFactory = gatewayFactory;
        _metadata = metadata;
        _queries = queries;
        // メタ/クエリが無い、またはリポジトリが無い経路は読込待ちを張らず即確定させる。
        _remotesLoadFinished = metadata is null || queries is null || repositories.Count == 0;
        _allItems = repositories.Select(source => new GerritCherryPickRepositoryItem { Source = source }).ToList();
        IsLocal = true;
        RebuildLists();
        // Selects the first recommended item, else the first remaining one. With no items the
        // selection stays null, so CanConfirm is false in local mode.
        if (Recommended.Count > 0)
        {
            SelectedRepository = Recommended[0];
        }
        else if (Remaining.Count > 0)
        {
            SelectedRepository = Remaining[0];
        }
    }

    public GerritCherryPickChange Change { get; }

    public string HeaderTitle => Localization.Format(
        "GerritCherryPickIdentity", Change.Number, Change.Subject);

    public string HeaderMeta => Localization.Format(
        "GerritCherryPickMeta", Change.Project, Change.Branch, Change.PatchSetNumber);

    /// <summary>対象候補（絞込前）が 1 件以上ある場合に真。</summary>
    public bool HasRepositories => _allItems.Count > 0;

    public bool HasRecommended => Recommended.Count > 0;

    public bool HasRemaining => Remaining.Count > 0;

    /// <summary>
    /// Gerrit ブランチへの取込モードか（IsLocal の反転）。
    /// </summary>
    public bool IsGerritBranch
    {
        get => !IsLocal;
        set
        {
            // Ignores a value that already matches. Otherwise it flips IsLocal, and
            // OnIsLocalChanged raises the IsGerritBranch notification.
            if (IsLocal == !value)
            {
                return;
            }

            IsLocal = !value;
        }
    }

    /// <summary>
    /// 取込元と同じブランチへの取込は禁止。
    /// </summary>
    public bool SameBranchBlocked
    {
        get
        {
            if (IsLocal)
            {
                return false;
            }

            // Both sides are trimmed and stripped of refs/heads/ and then compared
            // case-insensitively, so "refs/heads/Main" against a change on "main" is blocked. An
            // empty destination is never blocked.
            var destinationBranch = NormalizeBranch(DestinationBranch);
            return destinationBranch.Length > 0
                && destinationBranch.Equals(NormalizeBranch(Change.Branch), StringComparison.OrdinalIgnoreCase);
        }
    }

    public bool CanConfirm
    {
        get
        {
            if (IsLocal)
            {
                // リモートを解決できない対象には確定不可。
                return SelectedRepository?.ResolvedRemoteName is { Length: > 0 };
            }

            // Whitespace-only input normalizes to empty and cannot be confirmed.
            return NormalizeBranch(DestinationBranch).Length > 0 && !SameBranchBlocked;
        }
    }

    /// <summary>
    /// 選択中対象が Gerrit の取込先にできない理由。
    /// リモート未読込の間は断定せず出さない。
    /// </summary>
    public string? SelectedRemoteGuidance
    {
        get
        {
            if (!IsLocal)
            {
                return null;
            }

            var item = SelectedRepository;
            if (item is null || item.ResolvedRemoteName is not null)
            {
                return null;
            }

            // While remotes are still loading and this source has none yet, no guidance is shown.
            // Once loaded, zero remotes and non-matching remotes get different texts.
            if (!_remotesLoadFinished && item.Source.Remotes.Count == 0)
            {
                return null;
            }

            return RemoteUnavailableText(item.Source.Remotes.Count);
        }
    }

    public override async Task OnShownAsync(CancellationToken cancellationToken)
    {
        // RefreshRemotesAsync returns the background task, so remotes are awaited first. In local
        // mode the branches are loaded later, on the first switch to branch mode.
        await RefreshRemotesAsync();
        if (!IsLocal)
        {
            await LoadBranchesAsync(cancellationToken);
        }
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        // Re-checks the same rule the command's CanExecute uses.
        if (!CanConfirm)
        {
            return;
        }

        if (IsLocal)
        {
            // CanConfirm already requires a non-empty name. This also rejects a name made only of
            // whitespace.
            var remoteName = SelectedRepository!.ResolvedRemoteName;
            if (string.IsNullOrWhiteSpace(remoteName))
            {
                return;
            }

            Close(new GerritCherryPickDialogResult
            {
                IsLocal = true,
                RepositoryPath = SelectedRepository.Path,
                ConfiguredRemoteName = SelectedRepository.ConfiguredRemoteName,
                RemoteName = remoteName
            });
        }
        else
        {
            // Only the normalized branch is returned, so " refs/heads/dev " becomes "dev".
            Close(new GerritCherryPickDialogResult
            {
                IsLocal = false,
                DestinationBranch = NormalizeBranch(DestinationBranch)
            });
        }
    }

    [RelayCommand]
    private void CancelDialog() => Close(null);

    [RelayCommand]
    private void SelectRepository(GerritCherryPickRepositoryItem? item)
    {
        // A null argument is ignored, so this command never clears the selection.
        if (item is null)
        {
            return;
        }

        SelectedRepository = item;
    }

    /// <summary>
    /// リモート取得が失敗した場合も読込完了として一覧を再構築する。
    /// </summary>
    protected override void OnBackgroundError(Exception ex)
    {
        // With loading marked finished, items without a matched remote show why they are
        // unavailable and stop showing the loading hint.
        _remotesLoadFinished = true;
        RebuildLists();
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    private Task RefreshRemotesAsync()
    {
        // Same condition the constructor uses to mark loading finished up front.
        if (_metadata is null || _queries is null || _sources.Count == 0)
        {
            _remotesLoadFinished = true;
            return Task.CompletedTask;
        }

        // 各リポジトリのリモート取得を並列で行い、結果を 1 件ずつ載せ替える。
        var metadata = _metadata;
        var queries = _queries;
        return RunBackgroundAsync(async token =>
        {
            var progress = BeginWork(_sources.Count);
            var results = await ParallelWork.MapAsync(
                _sources,
                8,
                async (source, inner) =>
                {
                    // The metadata cache supplies the remote snapshot and calls GetRemotesAsync
                    // only when it needs a refresh.
                    var snapshot = await metadata.GetOrRefreshAsync(
                        source.Path,
                        RepositoryMetadataField.Remotes,
                        loadToken => queries.GetRemotesAsync(source.Path, loadToken),
                        inner);
                    return (source, remotes: snapshot.Value);
                },
                token);
            foreach (var (source, remotes) in results)
            {
                // Progress is reported per source only after every parallel load has completed.
                source.Remotes = remotes.ToList();
                progress.Report(new RepositoryWorkUpdate(source.Path, source.EffectiveName));
            }

            _remotesLoadFinished = true;
            // The Id is captured before the rebuild and matched again afterwards, keeping the
            // previous selection if no item matches.
            var selectedId = SelectedRepository?.Id;
            RebuildLists();
            if (selectedId is not null)
            {
                SelectedRepository = _allItems.FirstOrDefault(item => item.Id == selectedId)
                    ?? SelectedRepository;
            }

            // CanConfirm depends on ResolvedRemoteName, which RebuildLists may have changed
            // without changing the selection, so the command is re-evaluated explicitly.
            ConfirmCommand.NotifyCanExecuteChanged();
        });
    }

    private async Task LoadBranchesAsync(CancellationToken cancellationToken)
    {
        if (_branchesLoaded)
        {
            return;
        }

        // Clears any earlier error before the retry.
        BranchError = null;
        try
        {
            var gateway = _gatewayFactory.CreateIfConfigured();
            // Without a configured gateway this returns with no error shown and _branchesLoaded
            // still false.
            if (gateway is null)
            {
                return;
            }

            var branches = await gateway.ListProjectBranchesAsync(Change.Project, cancellationToken);
            _branchesLoaded = true;
            // Keeps only refs/heads/ refs, drops empty short names and ordinal duplicates, and
            // sorts case-insensitively. For example, refs/heads/main, refs/tags/v1 and
            // refs/heads/Dev give Dev, main.
            var candidates = branches
                .Where(branch => branch.Ref.StartsWith("refs/heads/", StringComparison.Ordinal))
                .Select(branch => branch.ShortName)
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            BranchCandidates.Clear();
            foreach (var candidate in candidates)
            {
                BranchCandidates.Add(candidate);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The exception message passes through SecretRedactor before it is displayed.
            BranchError = SecretRedactor.Redact(ex.Message);
        }
    }

    private void RebuildLists()
    {
        // Each candidate carries the fetch URLs of the remotes known so far, which are empty for
        // sources whose remotes have not loaded.
        var recommendations = GerritRepositoryMatcher.Recommend(
            Change.Project,
            _allItems.Select(item => new GerritRepositoryCandidate
            {
                Id = item.Id,
                EffectiveName = item.EffectiveName,
                FetchUrls = item.Source.Remotes.Select(remote => remote.FetchUrl).ToList()
            }).ToList());
        // Assumes each Id appears at most once among the recommendations, since ToDictionary does
        // not accept duplicate keys.
        var recommendationsById = recommendations.ToDictionary(item => item.Id, StringComparer.Ordinal);

        foreach (var item in _allItems)
        {
            // Resolved again on every rebuild because the remote lists may have arrived since the
            // last one.
            var resolved = GerritCherryPickRemote.Resolve(
                item.Source.ConfiguredRemoteName, item.Source.Remotes, Change.Project);
            item.ResolvedRemoteName = resolved;
            if (resolved is not null)
            {
                item.FetchHint = Localization.Format("GerritCherryPickFetchFrom", resolved);
                item.RemoteUnavailableLabel = null;
            }
            else if (!_remotesLoadFinished)
            {
                // リモート未読込の対象へリモートなしの確定表示をしない。
                item.FetchHint = Localization.Get("GerritCherryPickRemotesLoading");
                item.RemoteUnavailableLabel = null;
            }
            else
            {
                item.FetchHint = null;
                item.RemoteUnavailableLabel = RemoteUnavailableText(item.Source.Remotes.Count);
            }

            if (recommendationsById.TryGetValue(item.Id, out var recommendation))
            {
                item.RecommendationKind = recommendation.Kind;
                // A Remote match gets the remote label, and every other match kind gets the name
                // label.
                item.RecommendationLabel = recommendation.Kind == GerritRepositoryMatchKind.Remote
                    ? Localization.Get("GerritCherryPickRecommendRemote")
                    : Localization.Get("GerritCherryPickRecommendName");
            }
            else
            {
                item.RecommendationKind = null;
                item.RecommendationLabel = null;
            }
        }

        // A blank or whitespace-only filter shows every item.
        var query = Filter.Trim();
        var recommendedIds = new HashSet<string>(recommendationsById.Keys, StringComparer.Ordinal);
        Recommended.Clear();
        Remaining.Clear();
        // Recommended follows the order returned by Recommend. Remaining keeps source order and
        // excludes recommended items even when the filter hid them from Recommended.
        foreach (var recommendation in recommendations)
        {
            var item = _allItems.First(candidate => candidate.Id == recommendation.Id);
            if (!MatchesFilter(item, query))
            {
                continue;
            }

            Recommended.Add(item);
        }

        foreach (var item in _allItems)
        {
            if (recommendedIds.Contains(item.Id) || !MatchesFilter(item, query))
            {
                continue;
            }

            Remaining.Add(item);
        }

        // These computed properties read the collections and the load state, so their
        // notifications are raised by hand after each rebuild.
        OnPropertyChanged(nameof(HasRepositories));
        OnPropertyChanged(nameof(HasRecommended));
        OnPropertyChanged(nameof(HasRemaining));
        OnPropertyChanged(nameof(SelectedRemoteGuidance));
    }

    /// <summary>
    /// Zero remotes gives the no-remote text. Otherwise remotes exist but none resolved for the
    /// change's project.
    /// </summary>
    private string RemoteUnavailableText(int remoteCount) => remoteCount == 0
        ? Localization.Get("GerritCherryPickNoRemote")
        : Localization.Format("GerritCherryPickNoMatchingRemote", Change.Project);

    /// <summary>
    /// An item matches if the fuzzy query hits its effective name, project name or path.
    /// </summary>
    private static bool MatchesFilter(GerritCherryPickRepositoryItem item, string query) =>
        query.Length == 0
        || FuzzyMatcher.TryMatch(item.EffectiveName, query, out _)
        || FuzzyMatcher.TryMatch(item.ProjectName, query, out _)
        || FuzzyMatcher.TryMatch(item.Path, query, out _);

    private static string NormalizeBranch(string? value)
    {
        // For example, " refs/heads/feature " gives "feature", null gives empty, and the
        // case-insensitive prefix check turns "REFS/HEADS/x" into "x".
        var normalized = (value ?? string.Empty).Trim();
        return normalized.StartsWith("refs/heads/", StringComparison.OrdinalIgnoreCase)
            ? normalized["refs/heads/".Length..]
            : normalized;
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        CompleteAsyncWork();
    }

    partial void OnIsLocalChanged(bool value)
    {
        OnPropertyChanged(nameof(IsGerritBranch));
        OnPropertyChanged(nameof(SameBranchBlocked));
        OnPropertyChanged(nameof(SelectedRemoteGuidance));
        ConfirmCommand.NotifyCanExecuteChanged();
        // Starts the branch load without awaiting it, tied to LifetimeToken. LoadBranchesAsync
        // handles its own exceptions and skips the call once a load has succeeded.
        if (!value && !_branchesLoaded)
        {
            _ = LoadBranchesAsync(LifetimeToken);
        }
    }

    partial void OnFilterChanged(string value)
    {
        // Every filter change runs the full rebuild, including remote resolution for all items.
        RebuildLists();
    }

    partial void OnSelectedRepositoryChanged(GerritCherryPickRepositoryItem? value)
    {
        // Both the guidance and the confirm rule depend on the selected item's resolved remote.
        OnPropertyChanged(nameof(SelectedRemoteGuidance));
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    partial void OnDestinationBranchChanged(string value)
    {
        // The destination feeds SameBranchBlocked and, through it, CanConfirm.
        OnPropertyChanged(nameof(SameBranchBlocked));
        ConfirmCommand.NotifyCanExecuteChanged();
    }
}
