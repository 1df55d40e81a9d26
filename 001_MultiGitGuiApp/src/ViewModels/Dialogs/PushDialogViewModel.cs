/*
 * Drives a push dialog for a batch of repositories. It turns the dialog's settings into a
 * PushRequest, builds one PushPlanItem per target through PushSpecBuilder, and shows the results
 * as editable preview rows. The constructor seeds fields and history from the settings store and
 * projects a first preview from cached state. OnShownAsync then reloads status, remotes and, in
 * review mode, hook warnings live, and rebuilds. Each property change goes through Edited, which
 * rebuilds the preview from the last loaded snapshot without querying git again. PushAsync waits
 * for any running refresh, confirms against the earlier plan and closes with the prepared plan and
 * request.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using static MultiGitGui.Core.PathUtilities;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;
using System.Globalization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class PushDialogViewModel : AsyncGitDialogViewModelBase<PushPlanResult>
{
    /// <summary>
    /// Source of the Gerrit commit-msg hook inspection and installation, and of BuildPushIdentity,
    /// which ties each plan entry to its repository.
    /// </summary>
    private readonly RepositoryOperationsService _operations;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Shared per-repository cache of remotes and branches. The constructor reads it without
    /// refreshing, and live loads publish fresh remotes back into it.
    /// </summary>
    private readonly IRepositoryMetadataSnapshotCache _metadata;
    /// <summary>
    /// Cached repository status. It is read only when a load is not forced live, and when
    /// projecting the first preview from cache.
    /// </summary>
    private readonly IRepositoryStateService _state;
    private readonly IGitQueryService _queries;
    /// <summary>
    /// Runs live git reads per repository as GitWorkKind.LocalRead work.
    /// </summary>
    private readonly IRepositoryOperationScheduler _scheduler;
    /// <summary>
    /// Repositories in the batch, fixed for the dialog's lifetime. Each gets one snapshot input and
    /// at most one preview row.
    /// </summary>
    private readonly IReadOnlyList<BatchTarget> _targets;
    /// <summary>
    /// True only while the constructor applies saved settings. During that time the change handlers
    /// skip MarkEdited and the preview rebuild, so loading settings does not count as a user edit.
    /// </summary>
    private readonly bool _suppressPreview;
    /// <summary>
    /// Plan behind the current preview rows. PushAsync captures it as the baseline for
    /// confirmation, and CommitRowEdit swaps single entries in it.
    /// </summary>
    private OperationPlan<PushPlanItem>? _lastPreviewPlan;
    /// <summary>
    /// Last loaded status, remotes and hook warning for each target. RebuildFromSnapshot reads only
    /// these, so edits to options rebuild the preview without new git calls.
    /// </summary>
    private IReadOnlyList<PushSnapshotInput> _lastSnapshotInputs = Array.Empty<PushSnapshotInput>();
    /// <summary>
    /// One target's loaded inputs. HookWarning is null outside review mode, for faulted status, and
    /// for inputs projected from cache.
    /// </summary>
    private sealed record PushSnapshotInput(
        BatchTarget Target,
        RepoStatusSnapshot Status,
        IReadOnlyList<RemoteInfo> Remotes,
        string? HookWarning);
    /// <summary>
    /// Set after remote branch names have been merged into TargetBranchHistory. A failed or
    /// outdated load leaves it false, so the next switch to SpecificBranch tries again.
    /// </summary>
    private bool _branchUnionLoaded;
    /// <summary>
    /// Review mode targets refs/for/ refs and the Gerrit options. Direct mode targets refs/heads/
    /// and allows force, tags and upstream tracking.
    /// </summary>
    [ObservableProperty] private bool _isReviewMode;
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private string _remote;
    [ObservableProperty] private PushTargetSourceOption _selectedTargetSource;
    [ObservableProperty] private string _targetBranch;
    [ObservableProperty] private string _directTemplate;
    [ObservableProperty] private string _reviewTemplate;
    [ObservableProperty] private bool _setUpstream;
    [ObservableProperty] private bool _forceWithLease;
    [ObservableProperty] private bool _pushTags;
    [ObservableProperty] private bool _dryRun;
    [ObservableProperty] private bool _atomic;
    [ObservableProperty] private bool _noThin;
    [ObservableProperty] private string _topic = string.Empty;
    [ObservableProperty] private string _reviewers = string.Empty;
    [ObservableProperty] private string _carbonCopies = string.Empty;
    [ObservableProperty] private string _hashtags = string.Empty;
    [ObservableProperty] private string _labels = string.Empty;
    [ObservableProperty] private string _comment = string.Empty;
    [ObservableProperty] private string _notify = string.Empty;
    [ObservableProperty] private string _notifyTo = string.Empty;
    [ObservableProperty] private string _notifyCc = string.Empty;
    [ObservableProperty] private string _notifyBcc = string.Empty;
    [ObservableProperty] private string _baseCommit = string.Empty;
    [ObservableProperty] private bool _workInProgress;
    [ObservableProperty] private bool _readyForReview;
    [ObservableProperty] private bool _private;
    [ObservableProperty] private bool _removePrivate;
    [ObservableProperty] private bool _publishComments;
    [ObservableProperty] private bool _submitImmediately;
    [ObservableProperty] private bool _merged;
    [ObservableProperty] private bool _edit;
    [ObservableProperty] private bool _skipValidation;
    [ObservableProperty] private string _extraPushOptions = string.Empty;
    /// <summary>
    /// Initial value only. The constructor overwrites it with the stored RememberLastUsed setting.
    /// </summary>
    [ObservableProperty] private bool _rememberSettings = true;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _hookInstallStatus;
    [ObservableProperty] private string? _notice;

    /// <summary>
    /// One row per repository in the current plan. RebuildFromSnapshot replaces every row, while
    /// CommitRowEdit updates a single row in place.
    /// </summary>
    public RangeObservableCollection<PushPreviewRowViewModel> Preview { get; } = new();

    /// <summary>
    /// Fixed Gerrit label votes that always head LabelSuggestions, ahead of labels taken from
    /// history.
    /// </summary>
    private static readonly string[] BuiltinLabels =
    [
        "Code-Review-2",
        "Code-Review-1",
        "Code-Review+1",
        "Code-Review+2",
        "Verified-1",
        "Verified+1",
        "Workflow-1",
        "Workflow+1"
    ];

    public IReadOnlyList<PushTargetSourceOption> TargetSourceOptions { get; }

    /// <summary>
    /// The empty entry means no notify option. Nullify turns it into a null Notify in the request.
    /// </summary>
    public IReadOnlyList<string> NotifyOptions { get; } = ["", "NONE", "OWNER", "OWNER_REVIEWERS", "ALL"];

    public RangeObservableCollection<string> RemoteHistory { get; } = new();

    public RangeObservableCollection<string> TargetBranchHistory { get; } = new();

    public RangeObservableCollection<string> CustomTemplateHistory { get; } = new();

    public RangeObservableCollection<string> TopicHistory { get; } = new();

    public RangeObservableCollection<string> ReviewersHistory { get; } = new();

    public RangeObservableCollection<string> CarbonCopiesHistory { get; } = new();

    public RangeObservableCollection<string> HashtagsHistory { get; } = new();

    public RangeObservableCollection<string> LabelsHistory { get; } = new();

    public IReadOnlyList<string> LabelSuggestions { get; }

    public RangeObservableCollection<string> MessageHistory { get; } = new();

    public RangeObservableCollection<string> BaseHistory { get; } = new();

    public RangeObservableCollection<string> NotifyToHistory { get; } = new();

    public RangeObservableCollection<string> NotifyCcHistory { get; } = new();

    public RangeObservableCollection<string> NotifyBccHistory { get; } = new();

    public RangeObservableCollection<string> ExtraOptionsHistory { get; } = new();

    /// <summary>
    /// Force-with-lease and tag options apply only to direct pushes. Entering review mode also
    /// clears them.
    /// </summary>
    public bool SupportsForceAndTags => !IsReviewMode;

    public bool ShowForceWarning => ForceWithLease && !IsReviewMode;

    public bool ShowSpecificBranch => SelectedTargetSource.Value == PushTargetSource.SpecificBranch;

    public bool ShowCustomTemplate => SelectedTargetSource.Value == PushTargetSource.CustomTemplate;

    /// <summary>
    /// Counts rows whose items can push. It is recomputed on each read, so NotifyPreviewState must
    /// raise its change after the rows change.
    /// </summary>
    public int PushableCount => Preview.Count(p => p.CanPush);

    /// <summary>
    /// While a refresh runs, Push stays enabled even before rows exist. PushAsync then awaits the
    /// refresh and checks the rows again. Otherwise at least one row must be free of a Problem.
    /// </summary>
    public bool CanPush => !IsFinalizing && _targets.Count > 0 && (IsRefreshing || Preview.Any(row => row.Problem is null));

    /// <summary>
    /// Shown only in review mode when some row's warning mentions commit-msg, compared without
    /// regard to case. It also gates InstallHooksCommand.
    /// </summary>
    public bool NeedsHookInstall => IsReviewMode && Preview.Any(p => p.Warning?.Contains("commit-msg", StringComparison.OrdinalIgnoreCase) == true);

    public string TemplateHint => Localization.Get("PushTemplateHint");

    /// <summary>
    /// Example: with 3 pushable rows the localized format is filled with 3. With 0 rows it uses the
    /// nothing-to-do text instead.
    /// </summary>
    public string PushableSummary => PushableCount == 0
        ? Localization.Get("PushNothingToDo")
        : string.Format(CultureInfo.CurrentCulture, Localization.Get("PushableCountFormat"), PushableCount);

    public PushDialogViewModel(RepositoryOperationsService operations, ISettingsStore settings, IRepositoryMetadataSnapshotCache metadata, IRepositoryStateService state, IGitQueryService queries, IRepositoryOperationScheduler scheduler, IDialogService dialogs, IReadOnlyList<BatchTarget> targets, string defaultRemote, string defaultReviewTemplate, ILocalizationService localization, string? projectLastPushMode = null) : base(localization, dialogs)
    {
        _operations = operations;
        _settings = settings;
        _metadata = metadata;
        _state = state;
        _queries = queries;
        _scheduler = scheduler;
        _targets = targets;
        // One option per PushTargetSource value. ApplyLastUsed relies on this when it calls First
        // for a parsed source.
        TargetSourceOptions = new[]
        {
            new PushTargetSourceOption(PushTargetSource.CurrentBranch, localization.Get("PushTargetCurrentBranch")),
            new PushTargetSourceOption(PushTargetSource.UpstreamBranch, localization.Get("PushTargetUpstreamBranch")),
            new PushTargetSourceOption(PushTargetSource.SpecificBranch, localization.Get("PushTargetSpecificBranch")),
            new PushTargetSourceOption(PushTargetSource.CustomTemplate, localization.Get("PushTargetCustomTemplate"))
        };
        // The backing fields are assigned directly in the constructor so that no change handlers
        // run before all fields are set.
        _selectedTargetSource = TargetSourceOptions[0];
        _remote = defaultRemote;
        // A blank default review template falls back to refs/for/{branch}. The {branch}
        // placeholder is left for PushSpecBuilder to fill.
        _reviewTemplate = string.IsNullOrWhiteSpace(defaultReviewTemplate) ? "refs/for/{branch}" : defaultReviewTemplate;
        _directTemplate = "refs/heads/{branch}";
        // This placeholder branch is replaced by the first known remote branch name only while the
        // user has left it unchanged.
        _targetBranch = GitDefaults.DefaultRemoteBranches[0];
        _rememberSettings = settings.Current.Push.RememberLastUsed;
        // History must load before the label suggestions are built, because the suggestions take
        // extra labels from LabelsHistory.
        LoadHistory(settings.Current.Push.History);
        var initialLabels = new List<string>(BuiltinLabels);
        // Builtin labels come first, then history labels that are not already builtin, in history
        // order. The list is fixed at construction.
        initialLabels.AddRange(LabelsHistory.Where(label => !BuiltinLabels.Contains(label, StringComparer.Ordinal)));
        LabelSuggestions = [.. initialLabels];
        // The mode comes from the project's last push mode, the remembered global mode and the
        // remember flag combined. ApplyLastUsed is then told not to override it.
        var initialMode = GerritDetection.ResolveInitialMode(
            projectLastPushMode,
            settings.Current.Push.RememberLastUsed,
            settings.Current.Push.LastUsed.Mode);
        // Any value other than review, in any letter case, starts in direct mode.
        _isReviewMode = string.Equals(initialMode, "review", StringComparison.OrdinalIgnoreCase);
        // ApplyLastUsed sets many observable properties. Suppression keeps their handlers from
        // marking the dialog edited or rebuilding once per property. ProjectFromCache then
        // rebuilds once at the end.
        _suppressPreview = true;
        try
        {
            ApplyLastUsed(settings.Current.Push, preserveResolvedMode: true);
            // Builds the first preview only from cached status and metadata, so the dialog shows
            // rows before any git command runs.
            ProjectFromCache();
        }
        finally
        {
            // The finally block ensures that later user edits rebuild the preview even if applying
            // saved settings throws.
            _suppressPreview = false;
        }
    }

    /// <summary>
    /// Common handler for every option change. It records the edit through the base class and
    /// rebuilds all rows from the stored snapshot inputs.
    /// </summary>
    private void Edited()
    {
        if (_suppressPreview)
        {
            return;
        }
        // Rebuilding replaces every preview row, so per-row edits made earlier are overwritten by
        // values from the dialog-wide settings.
        MarkEdited();
        RebuildFromSnapshot();
    }

    /// <summary>
    /// Switching mode returns to the first tab. Entering review mode clears force, tags and
    /// upstream, and each cleared flag raises its own handler.
    /// </summary>
    partial void OnIsReviewModeChanged(bool value)
    {
        SelectedTabIndex = 0;
        if (value)
        {
            ForceWithLease = false;
            PushTags = false;
            SetUpstream = false;
        }
        // These computed properties depend on IsReviewMode but are not generated observables, so
        // their changes are raised by hand.
        OnPropertyChanged(nameof(SupportsForceAndTags));
        OnPropertyChanged(nameof(ShowForceWarning));
        OnPropertyChanged(nameof(NeedsHookInstall));
        Edited();
    }

    partial void OnRemoteChanged(string value) => Edited();

    /// <summary>
    /// A new source can change which template BuildRequest picks. Choosing SpecificBranch also
    /// starts a one-time background load of the remote branch names for the branch list.
    /// </summary>
    partial void OnSelectedTargetSourceChanged(PushTargetSourceOption value)
    {
        OnPropertyChanged(nameof(ShowSpecificBranch));
        OnPropertyChanged(nameof(ShowCustomTemplate));
        Edited();
        // The task is discarded on purpose. LoadBranchUnionIfNeededAsync catches all of its own
        // exceptions, so an unobserved failure cannot escape.
        _ = LoadBranchUnionIfNeededAsync();
    }

    partial void OnTargetBranchChanged(string value) => Edited();

    partial void OnDirectTemplateChanged(string value) => Edited();

    partial void OnReviewTemplateChanged(string value) => Edited();

    partial void OnSetUpstreamChanged(bool value) => Edited();

    partial void OnForceWithLeaseChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowForceWarning));
        Edited();
    }

    partial void OnPushTagsChanged(bool value) => Edited();

    partial void OnDryRunChanged(bool value) => Edited();

    partial void OnAtomicChanged(bool value) => Edited();

    partial void OnNoThinChanged(bool value) => Edited();

    partial void OnTopicChanged(string value) => Edited();
    partial void OnReviewersChanged(string value) => Edited();
    partial void OnCarbonCopiesChanged(string value) => Edited();
    partial void OnHashtagsChanged(string value) => Edited();
    partial void OnLabelsChanged(string value) => Edited();

    partial void OnCommentChanged(string value) => Edited();

    partial void OnNotifyChanged(string value) => Edited();
    partial void OnNotifyToChanged(string value) => Edited();
    partial void OnNotifyCcChanged(string value) => Edited();
    partial void OnNotifyBccChanged(string value) => Edited();
    partial void OnBaseCommitChanged(string value) => Edited();
    partial void OnWorkInProgressChanged(bool value) => Edited();
    partial void OnReadyForReviewChanged(bool value) => Edited();
    partial void OnPrivateChanged(bool value) => Edited();
    partial void OnRemovePrivateChanged(bool value) => Edited();
    partial void OnPublishCommentsChanged(bool value) => Edited();
    partial void OnSubmitImmediatelyChanged(bool value) => Edited();
    partial void OnMergedChanged(bool value) => Edited();
    partial void OnEditChanged(bool value) => Edited();
    partial void OnSkipValidationChanged(bool value) => Edited();
    partial void OnExtraPushOptionsChanged(string value) => Edited();

    /// <summary>
    /// Assigns only when the merged text differs. Adding a label that is already present therefore
    /// does not rebuild the preview.
    /// </summary>
    public void AppendLabel(string label)
    {
        var merged = MergeLabel(Labels, label);
        if (!string.Equals(Labels, merged, StringComparison.Ordinal))
        {
            Labels = merged;
        }
    }

    /// <summary>
    /// Example: labels "Verified+1" with label " Code-Review+2 " gives "Verified+1, Code-Review+2".
    /// A blank label or an exact duplicate returns the input text unchanged. Adding a label
    /// re-joins the whole list, so "a;b" plus "c" becomes "a, b, c".
    /// </summary>
    public string MergeLabel(string labels, string label)
    {
        label = label.Trim();
        if (label.Length == 0)
        {
            return labels;
        }
        // SplitList also splits on spaces, commas and semicolons, so duplicates are checked
        // against single tokens.
        var splitItems = SplitList(labels).ToList();
        if (!splitItems.Contains(label, StringComparer.Ordinal))
        {
            splitItems.Add(label);
            return string.Join(", ", splitItems);
        }
        return labels;
    }

    /// <summary>
    /// Runs the live load through the base background runner once the dialog is visible.
    /// </summary>
    public override async Task OnShownAsync(CancellationToken cancellationToken) => await RunBackgroundAsync(LoadPreviewAsync);

    private async Task LoadPreviewAsync(CancellationToken token)
    {
        // The progress tracker expects one report per target. LoadSnapshotInputsAsync reports once
        // per target, including failed targets.
        var progress = BeginWork(_targets.Count);
        // forceLive bypasses cached status and remotes, so the shown preview reflects the
        // repositories as they are now.
        await LoadSnapshotInputsAsync(forceLive: true, progress: progress, cancellationToken: token);
        RebuildFromSnapshot();
        // Runs after the rebuild, so the preview does not wait for the branch list.
        await LoadBranchUnionIfNeededAsync();
    }

    /// <summary>
    /// A failed background load shows its message as a notice. Push availability is then recomputed
    /// from whatever rows exist.
    /// </summary>
    protected override void OnBackgroundError(Exception exception)
    {
        Notice = exception.Message;
        NotifyPreviewState();
    }

    private async Task LoadBranchUnionIfNeededAsync()
    {
        // This runs at most once per dialog, and only for the SpecificBranch source, which is the
        // only source that uses TargetBranch.
        if (_branchUnionLoaded || SelectedTargetSource.Value != PushTargetSource.SpecificBranch)
        {
            return;
        }

        // Captures the edit version and branch so that results arriving after further user edits
        // are discarded.
        var version = InputVersion;
        var targetBranchAtStart = TargetBranch;

        try
        {
            var names = new SortedSet<string>(StringComparer.Ordinal);
            // At most 8 repositories are queried at once. Each query goes through the metadata
            // cache, which may serve a cached branch list instead of running git.
            foreach (var snapshot in await ParallelWork.MapAsync(
                         _targets,
                         8,
                         async (target, token) => await _metadata.GetOrRefreshAsync(
                             target.RepositoryPath,
                             RepositoryMetadataField.Branches,
                             innerToken => _queries.GetBranchesAsync(target.RepositoryPath, innerToken),
                             token),
                         LifetimeToken))
            {
                foreach (var branch in snapshot.Value)
                {
                    // Keeps remote branches with the remote prefix removed, and skips HEAD. For
                    // example, origin/main and upstream/main both collapse to main in the sorted
                    // set.
                    if (branch.IsRemote
                        && !string.IsNullOrEmpty(branch.NameWithoutRemote)
                        && !branch.NameWithoutRemote.Equals("HEAD", StringComparison.Ordinal))
                    {
                        names.Add(branch.NameWithoutRemote);
                    }
                }
            }

            // If the user edited anything during the load, the results are dropped and the flag
            // stays false, so a later switch to SpecificBranch loads again.
            if (InputVersion != version)
            {
                return;
            }

            // Adds only names not already present, so history order is kept and new names follow
            // it in ordinal order.
            foreach (var name in names)
            {
                if (!TargetBranchHistory.Contains(name, StringComparer.Ordinal))
                {
                    TargetBranchHistory.Add(name);
                }
            }

            // Only replace the placeholder default branch, and only if the user has not changed it
            // since the load began. names is an ordinal SortedSet, so First() is the
            // ordinal-smallest name, not a preferred branch.
            if (names.Count > 0 && TargetBranch.Equals(targetBranchAtStart, StringComparison.Ordinal)
                && TargetBranch.Equals(GitDefaults.DefaultRemoteBranches[0], StringComparison.Ordinal))
            {
                TargetBranch = names.First();
            }

            // Failures and cancellations are caught below without a notice. The flag stays false
            // and the preview is unaffected.
            _branchUnionLoaded = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Loads all targets with at most 8 in parallel, and replaces the stored inputs only once every
    /// target has finished. A cancellation therefore leaves the previous inputs in place.
    /// </summary>
    private async Task LoadSnapshotInputsAsync(bool forceLive, IProgress<RepositoryWorkUpdate> progress, CancellationToken cancellationToken)
    {
        _lastSnapshotInputs = await ParallelWork.MapAsync(
            _targets,
            8,
            async (target, token) =>
            {
                try
                {
                    var status = await LoadStatusAsync(target, forceLive, token);
                    var remotes = await LoadRemotesAsync(target, forceLive, token);
                    // The hook check runs only in review mode, and only for readable repositories,
                    // because only review pushes show hook warnings.
                    var hook = status.IsFaulted || !IsReviewMode ? null : await LoadHookWarningAsync(target, token);
                    return new PushSnapshotInput(target, status, remotes, hook);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the whole load stops instead of turning each
                    // target into a faulted entry.
                    throw;
                }
                catch (Exception)
                {
                    // A read failure becomes a faulted status with no remotes. The target keeps a
                    // row that PushSpecBuilder can mark with a problem, and the other targets
                    // still load.
                    return new PushSnapshotInput(
                        target,
                        RepoStatusSnapshot.Faulted(target.RepositoryPath, "The repository could not be read."),
                        Array.Empty<RemoteInfo>(),
                        null);
                }
                finally
                {
                    // Runs on success, failure and cancellation alike, so the progress count
                    // reaches the number of targets.
                    progress.Report(new RepositoryWorkUpdate(target.RepositoryPath, target.RepositoryName));
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// Uses cached status when allowed and available. Otherwise it queues a live status read
    /// through the scheduler.
    /// </summary>
    private async Task<RepoStatusSnapshot> LoadStatusAsync(BatchTarget target, bool forceLive, CancellationToken cancellationToken)
    {
        if (!forceLive && _state.TryGet(target.RepositoryPath) is { } cached)
        {
            return cached;
        }
        return await _scheduler.RunAsync(
            target.RepositoryPath,
            GitWorkKind.LocalRead,
            token => _queries.GetStatusAsync(target.RepositoryPath, isBackgroundRefresh: false, token),
            cancellationToken);
    }

    /// <summary>
    /// A cached read, used when not forced live, goes through GetOrRefreshAsync and treats any
    /// failure except cancellation as having no remotes.
    /// </summary>
    private async Task<IReadOnlyList<RemoteInfo>> LoadRemotesAsync(BatchTarget target, bool forceLive, CancellationToken cancellationToken)
    {
        if (!forceLive)
        {
            try
            {
                var snapshot = await _metadata.GetOrRefreshAsync(
                    target.RepositoryPath,
                    RepositoryMetadataField.Remotes,
                    token => _queries.GetRemotesAsync(target.RepositoryPath, token),
                    cancellationToken);
                return snapshot.Value;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return Array.Empty<RemoteInfo>();
            }
        }
        var remotes = await _scheduler.RunAsync(
            target.RepositoryPath,
            GitWorkKind.LocalRead,
            token => _queries.GetRemotesAsync(target.RepositoryPath, token),
            cancellationToken);
        // A live result is published to the cache, so later cached reads, including the
        // constructor's projection, see these remotes.
        _metadata.Publish(target.RepositoryPath, RepositoryMetadataField.Remotes, remotes);
        return remotes;
    }

    private Task<string?> LoadHookWarningAsync(BatchTarget target, CancellationToken cancellationToken) => _operations.InspectGerritHookAsync(target.RepositoryPath, cancellationToken);

    /// <summary>
    /// Builds the plan and rows from the current settings and the stored inputs only. It is
    /// synchronous and makes no git calls.
    /// </summary>
    private void RebuildFromSnapshot()
    {
        var request = BuildRequest();
        var plans = new List<RepositoryPlan<PushPlanItem>>(_lastSnapshotInputs.Count);
        foreach (var (target, status, remotes, hook) in _lastSnapshotInputs)
        {
            var item = PushSpecBuilder.Build(
                target.RepositoryPath,
                target.RepositoryName,
                status,
                remotes,
                request,
                remoteOverride: target.RemoteOverride,
                templateOverride: target.TemplateOverride);
            // The hook warning is attached only to pushable review items, so blocked rows do not
            // show it and NeedsHookInstall ignores them.
            if (request.Mode == PushMode.Review && item.CanPush && hook is not null)
            {
                item = item with { Warning = hook };
            }
            plans.Add(new RepositoryPlan<PushPlanItem>
            {
                Item = item,
                Identity = RepositoryOperationsService.BuildPushIdentity(target, status, item),
                BlockingIssue = item.Problem
            });
        }

        _lastPreviewPlan = new OperationPlan<PushPlanItem> { Plans = plans };
        Preview.Clear();
        // Each row is seeded from the dialog-wide request. Extra options are joined with ", ",
        // which SplitRowOptions splits again on commit.
        Preview.AddRange(plans.Select(p =>
        {
            var item = p.Item;
            var row = new PushPreviewRowViewModel
            {
                Item = item,
                TargetRef = item.TargetRef ?? string.Empty,
                Topic = request.Review.Topic ?? string.Empty,
                Comment = request.Review.Message ?? string.Empty,
                ExtraPushOptions = string.Join(", ", request.ExtraPushOptions)
            };
            // Stores the seeded values so RevertRowEdit can restore them after an abandoned edit.
            row.TakeCommittedSnapshot();
            return row;
        }));
        // Remotes seen in any repository are offered in the remote list, even when they are
        // missing from history.
        MergeSnapshotRemotes();
        NotifyPreviewState();
    }

    /// <summary>
    /// Collects remote names across all targets, ordered ordinally, and adds the missing ones to
    /// RemoteHistory.
    /// </summary>
    private void MergeSnapshotRemotes()
    {
        var names = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var input in _lastSnapshotInputs)
        {
            foreach (var remote in input.Remotes)
            {
                names.Add(remote.Name);
            }
        }
        MergeRemoteCandidates(names.ToArray());
    }

    /// <summary>
    /// Matches by repository path using PathComparer. It returns null if no loaded input exists for
    /// the row, as when a target had no cached status at construction.
    /// </summary>
    private PushSnapshotInput? FindSnapshotInput(PushPreviewRowViewModel row) => _lastSnapshotInputs.FirstOrDefault(input => PathComparer.Equals(input.Target.RepositoryPath, row.Item.RepositoryPath));

    /// <summary>
    /// Applies the row's own edits over the dialog-wide request. A blank target ref, topic or
    /// comment becomes null rather than an empty value.
    /// </summary>
    private PushPlanItem BuildRowItem(PushSnapshotInput input, PushRequest request, PushPreviewRowViewModel row)
    {
        var absoluteTargetRef = row.TargetRef.Trim();
        var rowRequest = request with
        {
            AbsoluteTargetRef = absoluteTargetRef.Length > 0 ? absoluteTargetRef : null,
            Review = request.Review with
            {
                Topic = row.Topic.Trim().Length > 0 ? row.Topic.Trim() : null,
                Message = row.Comment.Trim().Length > 0 ? row.Comment.Trim() : null
            },
            ExtraPushOptions = SplitRowOptions(row.ExtraPushOptions)
        };
        return PushSpecBuilder.Build(
            input.Target.RepositoryPath,
            input.Target.RepositoryName,
            input.Status,
            input.Remotes,
            rowRequest,
            remoteOverride: input.Target.RemoteOverride,
            templateOverride: input.Target.TemplateOverride);
    }

    /// <summary>
    /// Commits an edited row. Only this row's item and plan entry are rebuilt; other rows keep
    /// their values.
    /// </summary>
    internal void CommitRowEdit(PushPreviewRowViewModel row)
    {
        // The edit is recorded before the lookup, so it counts as an edit even when the row has no
        // matching input.
        MarkEdited();
        var input = FindSnapshotInput(row);
        if (input is null)
        {
            return;
        }
        var request = BuildRequest();
        var item = BuildRowItem(input, request, row);
        if (request.Mode == PushMode.Review && item.CanPush && input.HookWarning is { } hookWarning)
        {
            item = item with { Warning = hookWarning };
        }
        // Writes back the target ref that PushSpecBuilder resolved, so the row shows the final
        // ref. A null result leaves the typed text in place.
        if (item.TargetRef is not null)
        {
            row.TargetRef = item.TargetRef;
        }
        row.Item = item;
        // The committed snapshot now holds the new values, so a later revert returns to them.
        row.TakeCommittedSnapshot();
        var plan = _lastPreviewPlan;
        if (plan is not null)
        {
            // The plan is copied and replaced rather than changed in place, so a baseline captured
            // earlier by PushAsync keeps the old entry.
            var plans = plan.Plans.ToList();
            var index = plans.FindIndex(p => PathComparer.Equals(p.Identity.RepositoryPath, item.RepositoryPath));
            if (index >= 0)
            {
                plans[index] = new RepositoryPlan<PushPlanItem>
                {
                    Item = item,
                    Identity = RepositoryOperationsService.BuildPushIdentity(input.Target, input.Status, item),
                    BlockingIssue = item.Problem
                };
                _lastPreviewPlan = new OperationPlan<PushPlanItem> { Plans = plans };
            }
        }
        NotifyPreviewState();
    }

    /// <summary>
    /// Restores the row to its last committed values without touching the plan.
    /// </summary>
    internal void RevertRowEdit(PushPreviewRowViewModel row) => row.RestoreCommittedSnapshot();

    [RelayCommand(CanExecute = nameof(CanRefreshPreview))]
    private async Task RefreshPreviewAsync() => await RunBackgroundAsync(LoadPreviewAsync);

    private bool CanRefreshPreview => !IsFinalizing;

    /// <summary>
    /// Example: in review mode with SpecificBranch and TargetBranch " main ", the template is
    /// refs/for/main. CurrentBranch and UpstreamBranch both use the {branch} placeholder and differ
    /// only by UseUpstreamBranchForTemplate. List fields use SplitList, so "x, y;z" gives three
    /// entries.
    /// </summary>
    public PushRequest BuildRequest()
    {
        var isUpstream = SelectedTargetSource.Value == PushTargetSource.UpstreamBranch;
        var template = SelectedTargetSource.Value switch
        {
            PushTargetSource.SpecificBranch => IsReviewMode ? $"refs/for/{TargetBranch.Trim()}" : $"refs/heads/{TargetBranch.Trim()}",
            PushTargetSource.CustomTemplate => (IsReviewMode ? ReviewTemplate : DirectTemplate).Trim(),
            _ => IsReviewMode ? "refs/for/{branch}" : "refs/heads/{branch}"
        };
        return new PushRequest
        {
            Mode = IsReviewMode ? PushMode.Review : PushMode.Direct,
            Remote = Remote.Trim(),
            TargetRefTemplate = template,
            UseUpstreamBranchForTemplate = isUpstream,
            SetUpstream = SetUpstream,
            ForceWithLease = ForceWithLease,
            PushTags = PushTags,
            DryRun = DryRun,
            Atomic = Atomic,
            NoThin = NoThin,
            Review = new GerritReviewOptions
            {
                Topic = Nullify(Topic),
                Reviewers = SplitList(Reviewers),
                CarbonCopies = SplitList(CarbonCopies),
                Hashtags = SplitList(Hashtags),
                Labels = SplitList(Labels),
                WorkInProgress = WorkInProgress,
                ReadyForReview = ReadyForReview,
                Private = Private,
                RemovePrivate = RemovePrivate,
                Message = Nullify(Comment),
                PublishComments = PublishComments,
                SubmitImmediately = SubmitImmediately,
                Notify = Nullify(Notify),
                Base = Nullify(BaseCommit),
                NotifyTo = SplitList(NotifyTo),
                NotifyCc = SplitList(NotifyCc),
                NotifyBcc = SplitList(NotifyBcc),
                Merged = Merged,
                Edit = Edit,
                SkipValidation = SkipValidation
            },
            ExtraPushOptions = SplitLines(ExtraPushOptions)
        };
    }

    /// <summary>
    /// Pushing happens outside this dialog. Closing hands the plan and request to the caller.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPush))]
    private async Task PushAsync()
    {
        // Settings and history are saved first, so they are kept even if confirmation is declined
        // or the push is aborted below.
        PersistSettings();
        var request = BuildRequest();
        // The current plan and edit version are taken before waiting, so a refresh that finishes
        // in the meantime can be compared against what the user saw.
        var baseline = _lastPreviewPlan;
        var version = InputVersion;
        // Finalizing disables Push and Refresh until the method exits.
        IsFinalizing = true;
        try
        {
            // Waits for any running preview refresh. ConfigureAwait(true) resumes on the calling
            // context, where the view-model state is updated.
            await PreviewRefresh.ConfigureAwait(true);
            // Any edit made while waiting changes the version. The push then stops silently and
            // the user can press Push again.
            if (InputVersion != version)
            {
                return;
            }
            var plan = _lastPreviewPlan;
            if (plan is null)
            {
                return;
            }
            // Shows the confirmation built from the baseline and current plans, with the
            // force-with-lease warning when that option is set. A null result means the user
            // declined.
            var overview = await LivePlanConfirmation.ConfirmOrNullAsync(
                baseline,
                plan,
                null,
                request.ForceWithLease ? Localization.Get("PushForceWithLeaseWarning") : null,
                Localization,
                Dialogs,
                LifetimeToken);
            if (overview is null)
            {
                return;
            }
            // Stops only when every plan is blocked. Plans that mix blocked and unblocked entries
            // are passed on whole.
            if (plan.Plans.Count > 0 && plan.Plans.All(p => p.BlockingIssue is not null))
            {
                return;
            }
            // Cancels background work before closing, so no refresh changes the preview after the
            // result is created.
            CancelPreview();
            Close(new PushPlanResult(new PreparedOperation<PushPlanItem> { Plans = plan.Plans, InputVersion = version }, request));
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            IsFinalizing = false;
        }
    }

    protected override void OnFinalizingChanged(bool value)
    {
        // The command's CanExecute reads finalizing state, so the command must be told when it
        // changes.
        PushCommand.NotifyCanExecuteChanged();
        RefreshPreviewCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanPush));
    }

    /// <summary>
    /// The refresh state feeds CanPush, so its change must be raised on every start and stop.
    /// </summary>
    protected override void OnRefreshingChanged(bool isRefreshing) => NotifyPreviewState();

    /// <summary>
    /// Enabled only while a pushable review row warns about the commit-msg hook.
    /// </summary>
    [RelayCommand(CanExecute = nameof(NeedsHookInstall))]
    private async Task InstallHooksAsync()
    {
        try
        {
            IsBusy = true;
            HookInstallStatus = null;
            // All preview items are passed, together with the current remote trimmed. The result
            // count decides whether the nothing-to-install text is shown.
            var results = await _operations.InstallCommitMsgHooksAsync(Preview.Select(p => p.Item).ToList(), Remote.Trim(), LifetimeToken);
            HookInstallStatus = results.Count == 0
                ? Localization.Get("GerritHookNothingToInstall")
                : string.Join(Environment.NewLine, results.Select(r => r.Succeeded
                    ? r.Message
                    : Localization.Get("GerritHookInstallFailed") + ": " + r.Message));
            // Reloads the preview live so hook warnings are checked again after installation.
            await RefreshPreviewAsync();
        }
        finally
        {
            IsBusy = false;
            NotifyPreviewState();
        }
    }

    /// <summary>
    /// Background work is stopped before the base class closes the dialog.
    /// </summary>
    protected override void Cancel()
    {
        CancelPreview();
        base.Cancel();
    }

    private void CancelPreview()
    {
        CancelAsyncWork();
        IsBusy = false;
        NotifyPreviewState();
    }

    /// <summary>
    /// Raises every computed property that depends on the preview rows or on finalizing and
    /// refreshing state, and re-evaluates both commands.
    /// </summary>
    private void NotifyPreviewState()
    {
        OnPropertyChanged(nameof(PushableCount));
        OnPropertyChanged(nameof(CanPush));
        OnPropertyChanged(nameof(PushableSummary));
        OnPropertyChanged(nameof(NeedsHookInstall));
        PushCommand.NotifyCanExecuteChanged();
        InstallHooksCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Builds initial inputs without running git. Targets with no cached status get no input and
    /// therefore no row until the live load, and hook warnings stay null here.
    /// </summary>
    private void ProjectFromCache()
    {
        var remotes = new SortedSet<string>(StringComparer.Ordinal);
        var branches = new SortedSet<string>(StringComparer.Ordinal);
        var inputs = new List<PushSnapshotInput>(_targets.Count);
        foreach (var target in _targets)
        {
            var remoteSnapshot = _metadata.TryGet<IReadOnlyList<RemoteInfo>>(target.RepositoryPath, RepositoryMetadataField.Remotes);
            if (remoteSnapshot is not null)
            {
                foreach (var remote in remoteSnapshot.Value)
                {
                    remotes.Add(remote.Name);
                }
            }
            var branchSnapshot = _metadata.TryGet<IReadOnlyList<BranchInfo>>(target.RepositoryPath, RepositoryMetadataField.Branches);
            if (branchSnapshot is not null)
            {
                foreach (var branch in branchSnapshot.Value)
                {
                    if (branch.IsRemote
                        && !string.IsNullOrEmpty(branch.NameWithoutRemote)
                        && !branch.NameWithoutRemote.Equals("HEAD", StringComparison.Ordinal))
                    {
                        branches.Add(branch.NameWithoutRemote);
                    }
                }
            }
            if (_state.TryGet(target.RepositoryPath) is { } status)
            {
                inputs.Add(new PushSnapshotInput(target, status, remoteSnapshot?.Value ?? Array.Empty<RemoteInfo>(), null));
            }
        }
        MergeRemoteCandidates(remotes.ToArray());
        foreach (var name in branches)
        {
            if (!TargetBranchHistory.Contains(name, StringComparer.Ordinal))
            {
                TargetBranchHistory.Add(name);
            }
        }
        // Unlike the background branch load there is no version check, because this runs in the
        // constructor before any user edit.
        if (branches.Count > 0 && TargetBranch.Equals(GitDefaults.DefaultRemoteBranches[0], StringComparison.Ordinal))
        {
            // The ordinal-smallest name is chosen because branches is sorted ordinally.
            TargetBranch = branches.First();
        }
        _lastSnapshotInputs = inputs;
        RebuildFromSnapshot();
    }

    /// <summary>
    /// Each history list is cleared and refilled in the stored order.
    /// </summary>
    private void LoadHistory(PushHistoryOptions history)
    {
        void Fill(RangeObservableCollection<string> target, IEnumerable<string> source)
        {
            target.Clear();
            target.AddRange(source);
        }

        Fill(RemoteHistory, history.Remotes);
        Fill(TargetBranchHistory, history.TargetBranches);
        Fill(CustomTemplateHistory, history.CustomTemplates);
        Fill(TopicHistory, history.Topics);
        Fill(ReviewersHistory, history.Reviewers);
        Fill(CarbonCopiesHistory, history.CarbonCopies);
        Fill(HashtagsHistory, history.Hashtags);
        Fill(LabelsHistory, history.Labels);
        Fill(MessageHistory, history.Messages);
        Fill(BaseHistory, history.Bases);
        Fill(NotifyToHistory, history.NotifyTo);
        Fill(NotifyCcHistory, history.NotifyCc);
        Fill(NotifyBccHistory, history.NotifyBcc);
        Fill(ExtraOptionsHistory, history.ExtraOptions);
    }

    /// <summary>
    /// Appends only names missing from RemoteHistory, compared ordinally, and keeps the existing
    /// order.
    /// </summary>
    private void MergeRemoteCandidates(IReadOnlyList<string> remotes)
    {
        foreach (var remote in remotes)
        {
            if (!RemoteHistory.Contains(remote, StringComparer.Ordinal))
            {
                RemoteHistory.Add(remote);
            }
        }
    }

    /// <summary>
    /// Does nothing when remembering is off, so constructor defaults stay. Non-blank strings
    /// replace defaults, while booleans and list text always overwrite. Topic, Comment, BaseCommit
    /// and ForceWithLease are not restored here.
    /// </summary>
    private void ApplyLastUsed(PushOptions push, bool preserveResolvedMode = false)
    {
        if (!push.RememberLastUsed)
        {
            return;
        }

        var last = push.LastUsed;
        // When the mode has already been resolved, do not let the global
        // last-used mode entry overwrite it.
        if (!preserveResolvedMode)
        {
            // An unrecognized stored mode leaves the current mode unchanged.
            if (string.Equals(last.Mode, "direct", StringComparison.OrdinalIgnoreCase)
                || string.Equals(last.Mode, "review", StringComparison.OrdinalIgnoreCase))
            {
                IsReviewMode = string.Equals(last.Mode, "review", StringComparison.OrdinalIgnoreCase);
            }
        }
        if (!string.IsNullOrWhiteSpace(last.Remote)) Remote = last.Remote;
        var source = ParseTargetSource(last.TargetSource);
        // ParseTargetSource returns one of the four sources, and TargetSourceOptions holds all
        // four, so First finds a match.
        SelectedTargetSource = TargetSourceOptions.First(o => o.Value == source);
        if (!string.IsNullOrWhiteSpace(last.TargetBranch)) TargetBranch = last.TargetBranch;
        if (!string.IsNullOrWhiteSpace(last.DirectTemplate)) DirectTemplate = last.DirectTemplate;
        if (!string.IsNullOrWhiteSpace(last.ReviewTemplate)) ReviewTemplate = last.ReviewTemplate;
        Atomic = last.Atomic;
        NoThin = last.NoThin;
        DryRun = last.DryRun;
        // Upstream tracking and tag pushing are restored only in direct mode, matching what
        // entering review mode clears.
        SetUpstream = last.SetUpstream && !IsReviewMode;
        PushTags = last.PushTags && !IsReviewMode;
        Reviewers = last.Reviewers ?? string.Empty;
        CarbonCopies = last.CarbonCopies ?? string.Empty;
        Hashtags = last.Hashtags ?? string.Empty;
        Labels = last.Labels ?? string.Empty;
        Notify = last.Notify ?? string.Empty;
        NotifyTo = last.NotifyTo ?? string.Empty;
        NotifyCc = last.NotifyCc ?? string.Empty;
        NotifyBcc = last.NotifyBcc ?? string.Empty;
        WorkInProgress = last.WorkInProgress;
        ReadyForReview = last.ReadyForReview;
        Private = last.Private;
        RemovePrivate = last.RemovePrivate;
        PublishComments = last.PublishComments;
        Merged = last.Merged;
        Edit = last.Edit;
        SkipValidation = last.SkipValidation;
        ExtraPushOptions = last.ExtraPushOptions ?? string.Empty;
    }

    /// <summary>
    /// Histories are recorded on every push. RememberSettings decides only whether the last-used
    /// values are overwritten.
    /// </summary>
    private void PersistSettings()
    {
        _settings.Update(settings =>
        {
            settings.Push.RememberLastUsed = RememberSettings;
            var history = settings.Push.History;
            PushHistoryOptions.Record(history.Remotes, Remote, 15);
            PushHistoryOptions.Record(history.TargetBranches, TargetBranch, 15);
            // Only the template for the current mode is recorded.
            PushHistoryOptions.Record(history.CustomTemplates, IsReviewMode ? ReviewTemplate : DirectTemplate, 15);
            PushHistoryOptions.Record(history.Topics, Topic, 15);
            PushHistoryOptions.Record(history.Reviewers, Reviewers, 15);
            PushHistoryOptions.Record(history.CarbonCopies, CarbonCopies, 15);
            PushHistoryOptions.Record(history.Hashtags, Hashtags, 15);
            PushHistoryOptions.Record(history.Labels, Labels, 15);
            PushHistoryOptions.Record(history.Messages, Comment, 15);
            PushHistoryOptions.Record(history.Bases, BaseCommit, 15);
            PushHistoryOptions.Record(history.NotifyTo, NotifyTo, 15);
            PushHistoryOptions.Record(history.NotifyCc, NotifyCc, 15);
            PushHistoryOptions.Record(history.NotifyBcc, NotifyBcc, 15);
            // Each extra option line is recorded as a separate history entry.
            foreach (var option in SplitLines(ExtraPushOptions))
            {
                PushHistoryOptions.Record(history.ExtraOptions, option, 15);
            }
            // Per-row topics, comments and options of pushable rows are recorded too, so row edits
            // reappear in the history lists.
            foreach (var row in Preview.Where(r => r.CanPush))
            {
                PushHistoryOptions.Record(history.Topics, row.Topic, 15);
                PushHistoryOptions.Record(history.Messages, row.Comment, 15);
                foreach (var option in SplitRowOptions(row.ExtraPushOptions))
                {
                    PushHistoryOptions.Record(history.ExtraOptions, option, 15);
                }
            }
            // With remembering off, the previous last-used values stay as they were, while the
            // flag itself is still saved as false.
            if (!RememberSettings) return;
            var last = settings.Push.LastUsed;
            // These strings must match what ApplyLastUsed and ResolveInitialMode accept: review or
            // direct.
            last.Mode = IsReviewMode ? "review" : "direct";
            last.Remote = Nullify(Remote);
            // These names must match the cases in ParseTargetSource. An unknown name reads back as
            // CurrentBranch.
            last.TargetSource = SelectedTargetSource.Value switch
            {
                PushTargetSource.UpstreamBranch => "upstreamBranch",
                PushTargetSource.SpecificBranch => "specificBranch",
                PushTargetSource.CustomTemplate => "customTemplate",
                _ => "currentBranch"
            };
            last.TargetBranch = Nullify(TargetBranch);
            last.DirectTemplate = Nullify(DirectTemplate);
            last.ReviewTemplate = Nullify(ReviewTemplate);
            last.Atomic = Atomic;
            last.NoThin = NoThin;
            last.DryRun = DryRun;
            last.SetUpstream = SetUpstream;
            last.PushTags = PushTags;
            last.Reviewers = Nullify(Reviewers);
            last.CarbonCopies = Nullify(CarbonCopies);
            last.Hashtags = Nullify(Hashtags);
            last.Labels = Nullify(Labels);
            last.Notify = Nullify(Notify);
            last.NotifyTo = Nullify(NotifyTo);
            last.NotifyCc = Nullify(NotifyCc);
            last.NotifyBcc = Nullify(NotifyBcc);
            last.WorkInProgress = WorkInProgress;
            last.ReadyForReview = ReadyForReview;
            last.Private = Private;
            last.RemovePrivate = RemovePrivate;
            last.PublishComments = PublishComments;
            last.Merged = Merged;
            last.Edit = Edit;
            last.SkipValidation = SkipValidation;
            last.ExtraPushOptions = Nullify(ExtraPushOptions);
        });
    }

    /// <summary>
    /// Matching is case-sensitive. Null or unknown values fall back to CurrentBranch.
    /// </summary>
    private static PushTargetSource ParseTargetSource(string? value) => value switch
    {
        "upstreamBranch" => PushTargetSource.UpstreamBranch,
        "specificBranch" => PushTargetSource.SpecificBranch,
        "customTemplate" => PushTargetSource.CustomTemplate,
        _ => PushTargetSource.CurrentBranch
    };

    /// <summary>
    /// Example: "  main " becomes "main", and "" or whitespace becomes null.
    /// </summary>
    private static string? Nullify(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Separates on commas, semicolons, spaces and line breaks, dropping empty entries. For
    /// example, "x, y;z" gives x, y and z.
    /// </summary>
    private static IReadOnlyList<string> SplitList(string value) => value.Split([',', ';', ' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Splits on line breaks only, so each non-blank line is one trimmed entry.
    /// </summary>
    private static IReadOnlyList<string> SplitLines(string value) => value.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Accepts commas or line breaks, matching the ", " join used for row options in
    /// RebuildFromSnapshot.
    /// </summary>
    private static IReadOnlyList<string> SplitRowOptions(string value) => value.Split([',', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
