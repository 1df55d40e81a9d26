/*
 * A view model for a dialog that checks out one branch name across a batch of repositories and
 * previews what happens in each. The branch picker is first seeded from cached branch metadata.
 * When the dialog is shown, fresh branch lists are loaded and each repository is inspected for the
 * typed or picked target, which builds the preview rows. Editing the branch text invalidates the
 * preview through a generation counter and a cancellation source, so results from a superseded
 * inspection are dropped. Checkout passes the last preview plan and a live validation delegate to
 * ValidateAndConfirmAsync, rebuilds the rows from the returned plan while keeping the user's
 * per-row choices, and closes with the decisions and that prepared plan.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class CheckoutDialogViewModel : AsyncGitDialogViewModelBase<CheckoutDialogResult>
{
    private readonly RepositoryOperationsService _operations;
    private readonly IGitQueryService _queries;
    private readonly IRepositoryOperationScheduler _scheduler;
    private readonly IRepositoryMetadataSnapshotCache _metadata;
    /// <summary>
    /// Order matters: inspection results are paired with targets by index when preview rows are
    /// built.
    /// </summary>
    private readonly IReadOnlyList<BatchTarget> _targets;
    private readonly ITargetedRefresh _targeted;
    private readonly int _totalCount;
    /// <summary>
    /// Source for the running inspection, or null when none runs. Inspection only checks it after
    /// every repository has been queried, so cancelling it drops a finished result rather than
    /// stopping the queries.
    /// </summary>
    private CancellationTokenSource? _inspectCancellation;
    /// <summary>
    /// Bumped by each inspection start, InvalidatePreview and CancelInspection. A running
    /// inspection compares its captured value with this one to tell whether it has been superseded.
    /// </summary>
    private long _inspectGeneration;
    /// <summary>
    /// Built from the last completed preview and handed to ValidateAndConfirmAsync. Invalidation
    /// sets it back to null.
    /// </summary>
    private OperationPlan<Core.Git.CheckoutCandidate>? _lastPreviewPlan;
    /// <summary>
    /// True only while ApplyCandidate writes Branch, so OnBranchChanged keeps _pickedTarget and
    /// does not refilter the picker.
    /// </summary>
    private bool _isApplyingCandidate;
    /// <summary>
    /// Target chosen in the picker. It takes precedence over parsing the Branch text in both
    /// inspection and checkout, and any manual edit of Branch clears it.
    /// </summary>
    private CheckoutTargetName? _pickedTarget;

    public RangeObservableCollection<CheckoutPreviewRowViewModel> Preview { get; } = [];
    public RangeObservableCollection<BranchCandidateViewModel> Candidates { get; } = [];

    private IReadOnlyList<BranchCandidate> _allCandidates = [];
    /// <summary>
    /// The local branch names and remote names seen across repositories, passed to
    /// CheckoutTargetName.Parse when the Branch text is parsed.
    /// </summary>
    private IReadOnlySet<string> _knownLocalNames = new HashSet<string>(StringComparer.Ordinal);
    private IReadOnlySet<string> _knownRemoteNames = new HashSet<string>(StringComparer.Ordinal);

    public CheckoutDialogViewModel(
        RepositoryOperationsService operations,
        IGitQueryService queries,
        IRepositoryOperationScheduler scheduler,
        IRepositoryMetadataSnapshotCache metadata,
        IReadOnlyList<BatchTarget> targets,
        string initialBranch,
        ILocalizationService localization,
        IDialogService dialogs,
        ITargetedRefresh targeted)
        : base(localization, dialogs)
    {
        _operations = operations;
        _queries = queries;
        _scheduler = scheduler;
        _metadata = metadata;
        _targets = targets;
        _targeted = targeted;
        _totalCount = targets.Count;
        // This assigns the backing field directly, so OnBranchChanged does not run during
        // construction: no MarkEdited call, no validation and no invalidation.
        _branch = initialBranch ?? string.Empty;

        // Only repositories that already have a cached branch snapshot are included, so the picker
        // can offer a partial list before OnShownAsync loads fresh data.
        var seed = new List<(string Repo, IReadOnlyList<BranchInfo> Branches)>(targets.Count);
        foreach (var target in targets)
        {
            var snapshot = metadata.TryGet<IReadOnlyList<BranchInfo>>(
                target.RepositoryPath, RepositoryMetadataField.Branches);
            if (snapshot is not null)
            {
                seed.Add((target.RepositoryPath, snapshot.Value));
            }
        }

        RebuildCandidates(seed);
    }

    // ---- Remote refresh ----------------------------------------------------

    public string FetchFailureLabel => Localization.Format("CheckoutFetchFailed", FetchFailureCount);

    [ObservableProperty]
    private bool _isPickerOpen;

    [ObservableProperty]
    private int _fetchFailureCount;

    /// <summary>
    /// FetchFailureLabel is computed from the count, so its change has to be raised by hand.
    /// </summary>
    partial void OnFetchFailureCountChanged(int value) => OnPropertyChanged(nameof(FetchFailureLabel));

    private BatchSummary? _lastFetchSummary;

    [ObservableProperty]
    private string _branch;

    [ObservableProperty]
    private bool _createIfMissing;

    [ObservableProperty]
    private bool _force;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _error;

    [RelayCommand]
    private async Task FetchAndRefreshAsync()
    {
        // The inspect cancellation guards *inspection*, not the user's intent: once they
        // ask to fetch, any preview in flight is already about to be wrong.
        CancelInspection();

        IsRefreshing = true;
        try
        {
            // Progress for the fetch comes from FetchProgressAdapter, which posts the number of
            // finished repositories to WorkCompleted on the UI thread.
            BeginWork(_targets.Count);
            // Fetches every remote and prunes deleted remote branches, without fetching tags.
            var request = new FetchRequest { AllRemotes = true, Prune = true, Tags = false };
            var summary = await _operations.FetchAsync(
                _targets, request, new FetchProgressAdapter(completed => UiThread.Post(() => WorkCompleted = completed)), LifetimeToken);
            FetchFailureCount = summary.Problems.Count();
            _lastFetchSummary = summary;

            // Reloads the branch lists so that newly fetched remote branches appear in the picker
            // before the preview is inspected again.
            await LoadCandidatesAsync(LifetimeToken);

            await InspectCoreAsync(null, LifetimeToken);

            // The snapshot taken when this dialog opened predates this fetch, so refresh
            // the now-stale repositories before finalization can fail on conflict.
            var paths = summary.Items
                .Where(item => item.State != RepositoryOperationState.Failed)
                .Select(item => item.Target.RepositoryPath)
                .Distinct(PathUtilities.PathComparer)
                .ToList();
            // For example, when every repository's fetch failed there is nothing to refresh.
            if (paths.Count == 0)
            {
                return;
            }
            try
            {
                await _targeted.RunAsync(paths, LifetimeToken);
            }
            catch (OperationCanceledException)
            {
                // The fetch itself finished; a cancelled refresh is not an operation failure.
            }
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    [RelayCommand]
    private Task ShowFetchSummaryAsync()
    {
        // Does nothing before the first fetch. After it, the summary is shown with empty
        // transcripts.
        return _lastFetchSummary is null
            ? Task.CompletedTask
            : Dialogs.ShowSummaryAsync(new LastOperationRecord
            {
                Summary = _lastFetchSummary,
                Transcripts = new TranscriptSnapshot
                {
                    Repositories = [],
                    Unattributed = []
                }
            });
    }

    // ---- Warnings + readiness gating ---------------------------------------

    public bool ShowForceWarning => Force;

    /// <summary>
    /// True when some row that is not skipped still has an unresolved choice between several
    /// remotes.
    /// </summary>
    public bool ShowAmbiguityWarning =>
        Preview.Any(p => p.NeedsRemoteChoice && p.SelectedRemote is null && !p.Skip);

    /// <summary>
    /// Counts rows that are not skipped, have no error and are not already on the branch, and that
    /// have something to check out: a local branch, a remote carrying it, or creation from HEAD.
    /// With one row already current, one skipped and one tracking a remote, the result is 1.
    /// </summary>
    public int ActionableCount => Preview.Count(p =>
        !p.Skip && p.Candidate.Error is null && !p.Candidate.IsCurrentBranch
        && (p.Candidate.HasLocalBranch || p.Candidate.RemotesWithBranch.Count > 0 || p.CreateFromHead));

    public bool CanCheckout
    {
        get
        {
            if (IsFinalizing)
            {
                return false;
            }

            // A blank or invalid name blocks checkout, even when a preview from an earlier name is
            // still showing.
            if (Branch.Trim().Length == 0 || Error is not null)
            {
                return false;
            }

            // An empty preview is fine — invalidation clears rows while the user is mid-edit.
            if (Preview.Count > 0 && ActionableCount == 0)
            {
                return false;
            }

            // The user must pick a remote for ambiguous rows rather than end up with a silent no-op.
            return !ShowAmbiguityWarning;
        }
    }

    /// <summary>
    /// Applies a candidate chosen from the branch picker popup.
    /// </summary>
    /// <remarks>
    /// The bare string cannot say whether a name means the local branch or a remote one,
    /// so the chosen candidate is kept as an explicit target instead of being re-parsed.
    /// </remarks>
    [RelayCommand]
    private void ApplyCandidate(BranchCandidateViewModel? candidate)
    {
        if (candidate is null)
        {
            return;
        }

        // A remote candidate carries its remote as a pin, so each row does not resolve
        // the bare name itself and prefer a local branch of that name.
        _pickedTarget = candidate.Candidate.PinnedRemote is { Length: > 0 } remote
            ? new CheckoutTargetName(candidate.DisplayName[(remote.Length + 1)..], remote)
            : new CheckoutTargetName(candidate.DisplayName, null);
        _isApplyingCandidate = true;
        try
        {
            // Setting Branch invalidates the preview through OnBranchChanged. The flag keeps that
            // handler from clearing the target set just above.
            Branch = candidate.DisplayName;
        }
        finally
        {
            _isApplyingCandidate = false;
        }
        IsPickerOpen = false;
        // Inspect the chosen target directly rather than re-parsing the text.
        _ = InspectCoreAsync(null, LifetimeToken);
    }

    /// <summary>
    /// Candidates are loaded before inspection so the known local and remote name sets are filled
    /// when the text is parsed.
    /// </summary>
    public override async Task OnShownAsync(CancellationToken cancellationToken) =>
        await RunBackgroundAsync(async token =>
        {
            await LoadCandidatesAsync(token);
            await InspectCoreAsync(null, token);
        });

    /// <summary>
    /// Repositories are processed one at a time, and the picker is rebuilt after each one so it
    /// grows while loading. GetOrRefreshAsync runs GetBranchesAsync as the refresh delegate.
    /// </summary>
    private async Task LoadCandidatesAsync(CancellationToken token)
    {
        var progress = BeginWork(_targets.Count);
        var perRepository = new List<(string Repo, IReadOnlyList<BranchInfo> Branches)>(_targets.Count);
        foreach (var target in _targets)
        {
            var snapshot = await _metadata.GetOrRefreshAsync(
                target.RepositoryPath, RepositoryMetadataField.Branches,
                innerToken => _queries.GetBranchesAsync(target.RepositoryPath, innerToken), token);
            perRepository.Add((target.RepositoryPath, snapshot.Value));
            RebuildCandidates(perRepository);
            progress.Report(new RepositoryWorkUpdate(target.RepositoryPath, target.RepositoryName));
        }
    }

    private void RebuildCandidates(IReadOnlyList<(string Repo, IReadOnlyList<BranchInfo> Branches)> perRepository)
    {
        // Rebuilds everything from the repositories gathered so far, not incrementally, so the
        // name sets always match the candidate list.
        _allCandidates = BranchCandidateSetBuilder.Build(perRepository);

        var locals = new HashSet<string>(StringComparer.Ordinal);
        var remotes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (_, branches) in perRepository)
        {
            foreach (var branch in branches)
            {
                if (branch.IsRemote)
                {
                    // A remote branch with a null or empty remote name adds nothing to either set.
                    if (branch.RemoteName is { Length: > 0 } r)
                    {
                        remotes.Add(r);
                    }
                }
                else
                {
                    // The local set holds branch names, while the remote set holds remote names
                    // only.
                    locals.Add(branch.Name);
                }
            }
        }
        _knownLocalNames = locals;
        _knownRemoteNames = remotes;

        RefreshFilteredCandidates();
    }

    private void RefreshFilteredCandidates()
    {
        var query = Branch.Trim();
        var ranked = new List<(BranchCandidate Candidate, int Score)>(_allCandidates.Count);
        foreach (var candidate in _allCandidates)
        {
            if (FuzzyMatcher.TryMatch(candidate.DisplayName, query, out var score))
            {
                ranked.Add((candidate, score));
            }
        }

        Candidates.Clear();
        // Ranking is by match score, then by how many repositories carry the branch, then by name
        // ignoring case.
        Candidates.AddRange(ranked
            .OrderByDescending(m => m.Score)
            .ThenByDescending(m => m.Candidate.RepositoryCount)
            .ThenBy(m => m.Candidate.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(m => new BranchCandidateViewModel
            {
                Candidate = m.Candidate,
                TotalCount = _totalCount,
                Localization = Localization
            }));
    }

    [RelayCommand]
    private async Task InspectAsync()
    {
        await InspectCoreAsync(null, LifetimeToken);
    }

    private async Task InspectCoreAsync(string? branchOverride, CancellationToken token)
    {
        // A candidate applied from the picker carries its framing; everything else
        // still points at the text box and is parsed as a query.
        var parsed = _pickedTarget ?? CheckoutTargetName.Parse(branchOverride ?? Branch, _knownLocalNames, _knownRemoteNames);
        var branch = parsed.BranchName;
        // The generation is taken before the previous source is cancelled and disposed, so the
        // earlier run sees itself superseded.
        var generation = ++_inspectGeneration;
        _inspectCancellation?.Cancel();
        _inspectCancellation?.Dispose();
        _inspectCancellation = null;

        // An empty name or a validation error clears the preview without querying any repository.
        if (branch.Length == 0 || Error is not null)
        {
            Preview.Clear();
            Recalculate();
            return;
        }

        var cancellation = new CancellationTokenSource();
        _inspectCancellation = cancellation;
        try
        {
            IsBusy = true;
            var progress = BeginWork(_targets.Count);
            var candidates = new List<Core.Git.CheckoutCandidate>(_targets.Count);
            for (var index = 0; index < _targets.Count; index++)
            {
                var target = _targets[index];
                // Queries run one at a time, in target order, as local reads through the
                // scheduler, so candidates[index] lines up with _targets[index].
                var candidate = await _scheduler.RunAsync(
                    target.RepositoryPath, GitWorkKind.LocalRead,
                    innerToken => _queries.InspectCheckoutAsync(target.RepositoryPath, branch, innerToken), token);
                candidates.Add(candidate);
                progress.Report(new RepositoryWorkUpdate(target.RepositoryPath, target.RepositoryName));
            }

            // The result is discarded if this run was cancelled, a newer generation started, or
            // its source was replaced.
            if (cancellation.IsCancellationRequested
                || generation != _inspectGeneration
                || !ReferenceEquals(_inspectCancellation, cancellation))
            {
                return;
            }

            Preview.Clear();
            var rows = new List<CheckoutPreviewRowViewModel>(candidates.Count);
            for (var index = 0; index < candidates.Count; index++)
            {
                var candidate = candidates[index];
                var row = new CheckoutPreviewRowViewModel
                {
                    Candidate = candidate,
                    RepositoryName = _targets[index].RepositoryName,
                    BranchName = branch,
                    Localization = Localization,
                    SelectedRemote = parsed.ExplicitRemote
                        ?? (candidate.RemotesWithBranch.Count == 1 ? candidate.RemotesWithBranch[0] : null),
                    CreateFromHead = CreateIfMissing
                        && !candidate.HasLocalBranch
                        && candidate.RemotesWithBranch.Count == 0
                };
                // Any change to a row, such as Skip or the remote choice, recomputes readiness.
                row.PropertyChanged += (_, _) => Recalculate();
                rows.Add(row);
            }
            Preview.AddRange(rows);
            _lastPreviewPlan = BuildPreviewPlan(rows);
            Recalculate();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            if (generation == _inspectGeneration && ReferenceEquals(_inspectCancellation, cancellation))
            {
                Error = ex.Message;
            }
        }
        finally
        {
            // A stale run leaves IsBusy alone, because the newer run owns it.
            if (generation == _inspectGeneration && ReferenceEquals(_inspectCancellation, cancellation))
            {
                IsBusy = false;
                Recalculate();
            }
        }
    }

    /// <summary>
    /// Cancels but neither disposes nor detaches the source. The generation bump alone marks the
    /// running inspection stale, and the next inspection disposes the source.
    /// </summary>
    private void InvalidatePreview()
    {
        _inspectGeneration++;
        _inspectCancellation?.Cancel();
        if (Preview.Count > 0)
        {
            Preview.Clear();
        }

        _lastPreviewPlan = null;
        IsBusy = false;
        Recalculate();
    }

    /// <summary>
    /// Detaches the source before cancelling and disposing it, so nothing can reach a disposed
    /// source through the field afterwards.
    /// </summary>
    private void CancelInspection()
    {
        _inspectGeneration++;
        var cancellation = _inspectCancellation;
        _inspectCancellation = null;
        cancellation?.Cancel();
        cancellation?.Dispose();
        IsBusy = false;
        Recalculate();
    }

    /// <summary>
    /// Raises the derived properties and refreshes the checkout command, whose CanExecute is
    /// CanCheckout.
    /// </summary>
    private void Recalculate()
    {
        OnPropertyChanged(nameof(ActionableCount));
        OnPropertyChanged(nameof(ShowAmbiguityWarning));
        OnPropertyChanged(nameof(CanCheckout));
        CheckoutCommand.NotifyCanExecuteChanged();
    }

    protected override void OnFinalizingChanged(bool value) => Recalculate();

    /// <summary>
    /// The preview identity sets CurrentBranch only when a repository is already on the target and
    /// records no source commit. ValidateLiveAsync fills both from the live status.
    /// </summary>
    private OperationPlan<Core.Git.CheckoutCandidate> BuildPreviewPlan(IEnumerable<CheckoutPreviewRowViewModel> rows)
    {
        var plans = rows.Select(row => new RepositoryPlan<Core.Git.CheckoutCandidate>
        {
            Item = row.Candidate,
            Identity = new MaterialIdentity
            {
                RepositoryPath = row.Candidate.RepositoryPath,
                CurrentBranch = row.Candidate.IsCurrentBranch ? row.BranchName : null,
                TargetRef = row.BranchName
            }
        }).ToArray();
        return new OperationPlan<Core.Git.CheckoutCandidate> { Plans = plans };
    }

    /// <summary>
    /// For each repository, the checkout candidate is inspected again and the status is read,
    /// sequentially. The head commit and the current branch go into the identity, and progress is
    /// reported per repository.
    /// </summary>
    private async Task<OperationPlan<Core.Git.CheckoutCandidate>> ValidateLiveAsync(
        string branch,
        IProgress<RepositoryWorkUpdate> progress,
        CancellationToken token)
    {
        var plans = new List<RepositoryPlan<Core.Git.CheckoutCandidate>>(_targets.Count);
        foreach (var target in _targets)
        {
            var candidate = await _scheduler.RunAsync(
                target.RepositoryPath, GitWorkKind.LocalRead,
                innerToken => _queries.InspectCheckoutAsync(target.RepositoryPath, branch, innerToken), token);
            var status = await _scheduler.RunAsync(
                target.RepositoryPath, GitWorkKind.LocalRead,
                innerToken => _queries.GetStatusAsync(target.RepositoryPath, true, innerToken), token);
            plans.Add(new RepositoryPlan<Core.Git.CheckoutCandidate>
            {
                Item = candidate,
                Identity = new MaterialIdentity
                {
                    RepositoryPath = target.RepositoryPath,
                    SourceCommit = status.HeadCommitId,
                    CurrentBranch = status.CurrentBranch,
                    TargetRef = branch
                }
            });
            progress.Report(new RepositoryWorkUpdate(target.RepositoryPath, target.RepositoryName));
        }
        return new OperationPlan<Core.Git.CheckoutCandidate> { Plans = plans };
    }

    [RelayCommand(CanExecute = nameof(CanCheckout))]
    private async Task CheckoutAsync()
    {
        // Same precedence as inspection: the picked target first, otherwise the parsed text.
        var parsed = _pickedTarget ?? CheckoutTargetName.Parse(Branch, _knownLocalNames, _knownRemoteNames);
        var branch = parsed.BranchName;
        // Force is captured before any await so a later toggle cannot change this run.
        var force = Force;
        // Stops any inspection so it cannot rewrite Preview while validation is in progress.
        CancelInspection();

        var prepared = await ValidateAndConfirmAsync(_lastPreviewPlan, _targets.Count,
            (progress, token) => ValidateLiveAsync(branch, progress, token));
        // A null result means validation or confirmation did not go ahead, and the dialog stays
        // open.
        if (prepared is null)
        {
            return;
        }

        // Execute the prepared instance. Rebuilding an equivalent plan in the service
        // would pass revalidation and still rerun a second, different materialization.
        ReplacePreviewWithLive(prepared.Plans, branch);
        // When the target named a remote explicitly, that remote overrides TrackRemote in every
        // decision.
        var decisions = Preview
            .Select(p => p.ToDecision() is var decision && parsed.ExplicitRemote is { } remote
                ? decision with { TrackRemote = remote }
                : decision)
            .ToList();
        var result = new CheckoutDialogResult(branch, decisions, force, prepared);
        CancelInspection();
        Close(result);
    }

    private void ReplacePreviewWithLive(
        IReadOnlyList<RepositoryPlan<Core.Git.CheckoutCandidate>> plans,
        string branch)
    {
        // Earlier rows are keyed by repository path. Duplicate paths keep their first row.
        var previous = Preview
            .GroupBy(p => p.Candidate.RepositoryPath, PathUtilities.PathComparer)
            .ToDictionary(g => g.Key, g => g.First(), PathUtilities.PathComparer);
        var names = _targets
            .GroupBy(t => t.RepositoryPath, PathUtilities.PathComparer)
            .ToDictionary(g => g.Key, g => g.First().RepositoryName, PathUtilities.PathComparer);
        Preview.Clear();
        var rows = new List<CheckoutPreviewRowViewModel>(plans.Count);
        foreach (var plan in plans)
        {
            // Keep confirmed user clarifications across a material refresh without
            // pairing by array index, which conflates duplicate target rows.
            previous.TryGetValue(plan.Identity.RepositoryPath, out var prior);
            var row = new CheckoutPreviewRowViewModel
            {
                Candidate = plan.Item,
                RepositoryName = names.TryGetValue(
                    plan.Identity.RepositoryPath, out var name) ? name : plan.Identity.RepositoryPath,
                BranchName = branch,
                Localization = Localization,
                SelectedRemote = prior?.SelectedRemote ?? (plan.Item.RemotesWithBranch.Count == 1
                    ? plan.Item.RemotesWithBranch[0]
                    : null),
                CreateFromHead = prior?.CreateFromHead
                    ?? (CreateIfMissing && !plan.Item.HasLocalBranch
                        && plan.Item.RemotesWithBranch.Count == 0),
                Skip = prior?.Skip ?? false
            };
            row.PropertyChanged += (_, _) => Recalculate();
            rows.Add(row);
        }
        Preview.AddRange(rows);
        Recalculate();
    }

    /// <summary>
    /// Stops any inspection before the dialog closes.
    /// </summary>
    protected override void Cancel()
    {
        CancelInspection();
        base.Cancel();
    }

    // ---- Field change handlers ----------------------------------------------

    partial void OnBranchChanged(string value)
    {
        MarkEdited();
        var outcome = GitValidation.ValidateBranchName(value);
        // Whitespace-only text clears the error instead of reporting an invalid name. CanCheckout
        // still blocks an empty name.
        Error = value.Trim().Length == 0 ? null : outcome.Error;
        // Any edit drops the current preview. This handler does not start a new inspection itself.
        InvalidatePreview();
        // During a picker apply, the picked target and the current filter are kept.
        if (!_isApplyingCandidate)
        {
            _pickedTarget = null;
            RefreshFilteredCandidates();
        }
        OnPropertyChanged(nameof(CanCheckout));
        CheckoutCommand.NotifyCanExecuteChanged();
    }

    partial void OnCreateIfMissingChanged(bool value)
    {
        MarkEdited();
        // Keep each row's own toggle in sync with the shared option, but only
        // for rows that can legally be auto-created.
        foreach (var row in Preview)
        {
            // Only rows where the branch exists nowhere can be toggled. For the others, the shared
            // option leaves CreateFromHead as it is.
            if (!row.Candidate.HasLocalBranch && row.Candidate.RemotesWithBranch.Count == 0)
            {
                row.CreateFromHead = value;
            }
        }
        Recalculate();
    }

    partial void OnForceChanged(bool value)
    {
        MarkEdited();
        OnPropertyChanged(nameof(ShowForceWarning));
    }

    /// <summary>
    /// Counts the repositories that reached a terminal state and passes the running total to the
    /// callback.
    /// </summary>
    private sealed class FetchProgressAdapter : IProgress<BatchItemUpdate>
    {
        private readonly Action<int> _onReported;
        private int _completed;
        // Each repository is counted once, however many terminal updates it reports.
        private readonly HashSet<string> _reported = new(PathUtilities.PathComparer);
        public FetchProgressAdapter(Action<int> onReported) => _onReported = onReported;
        public void Report(BatchItemUpdate value)
        {
            // Intermediate states are ignored.
            if (!value.State.IsTerminal())
            {
                return;
            }

            // If a repository reports a terminal state twice, it is counted only once.
            if (_reported.Add(value.Target.RepositoryPath))
            {
                // Interlocked.Increment returns the new total, which is what the callback
                // receives.
                _onReported(Interlocked.Increment(ref _completed));
            }
        }
    }
}
