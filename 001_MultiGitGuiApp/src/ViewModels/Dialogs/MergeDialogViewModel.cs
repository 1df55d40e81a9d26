/*
 * Previews and prepares a merge of one revision across a batch of repositories. Each inspection
 * passes every target through the scheduler, reads its status, resolves the revision, and shows
 * the results as preview rows the user can skip. A generation counter and a per-run cancellation
 * source make any newer edit or inspection discard the results of an older run. Merge stops the
 * preview, inspects all targets again through ValidateAndConfirmAsync, and rebuilds the rows while
 * keeping the user's skip choices. It then keeps only the plans whose repositories are still
 * actionable and closes the dialog with a PreparedMergeResult.
 */
namespace MultiGitGui.App.ViewModels.Dialogs;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core.Git;
using static MultiGitGui.Core.PathUtilities;
using MultiGitGui.Core.Services;
using MultiGitGui.App.Services;
using MultiGitGui.Ui.Collections;

public sealed partial class MergeDialogViewModel : AsyncGitDialogViewModelBase<PreparedMergeResult>
{
    private readonly RepositoryOperationsService _operations;
    private readonly IGitQueryService _queries;
    private readonly IRepositoryOperationScheduler _scheduler;
    private readonly IReadOnlyList<BatchTarget> _targets;
    /// <summary>
    /// Together with the generation below, this identifies the current inspection run. A run
    /// publishes its rows only while its generation still matches and its source is still the one
    /// stored here.
    /// </summary>
    private CancellationTokenSource? _inspectCancellation;
    private long _inspectGeneration;
    /// <summary>
    /// Plan built from the last published preview rows and passed to ValidateAndConfirmAsync as the
    /// baseline for the live check.
    /// </summary>
    private OperationPlan<RevisionInspection>? _lastPreviewPlan;

    [ObservableProperty] private string _revision;
    [ObservableProperty] private bool _noFastForward;
    [ObservableProperty] private bool _fastForwardOnly;
    [ObservableProperty] private bool _squash;
    [ObservableProperty] private string _message = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error;
    public RangeObservableCollection<RevisionPreviewRowViewModel> Preview { get; } = [];

    public MergeDialogViewModel(RepositoryOperationsService operations, IGitQueryService queries, IRepositoryOperationScheduler scheduler, IReadOnlyList<BatchTarget> targets, string initialRevision, MultiGitGui.Ui.Localization.ILocalizationService localization, IDialogService dialogs) : base(localization, dialogs)
    {
        _operations = operations; _queries = queries; _scheduler = scheduler; _targets = targets; _revision = initialRevision ?? string.Empty;
    }

    /// <summary>
    /// Counts rows that are both unskipped and actionable. For example, with three rows where one
    /// is skipped and one is not actionable, the count is 1.
    /// </summary>
    public int ActionableCount => Preview.Count(p => !p.Skip && p.IsActionable);
    /// <summary>
    /// Computed, so Recalculate must raise its change notification whenever rows, Error or the
    /// finalizing state change.
    /// </summary>
    public bool CanMerge => !IsFinalizing && Revision.Trim().Length > 0 && Error is null && ActionableCount > 0;

    public override async Task OnShownAsync(CancellationToken cancellationToken) => await RunBackgroundAsync(token => InspectCoreAsync(null, token));

    [RelayCommand]
    private async Task InspectAsync() => await InspectCoreAsync(null, LifetimeToken);

    private async Task InspectCoreAsync(string? revisionOverride, CancellationToken token)
    {
        // Bumping the generation first means any run still in flight fails its staleness checks
        // from here on.
        var revision = (revisionOverride ?? Revision).Trim();
        var generation = ++_inspectGeneration;
        // The inspections below use the caller's token, not this source, so a superseded run is
        // not stopped here. Its results are dropped by the check after the loop.
        _inspectCancellation?.Cancel();
        _inspectCancellation?.Dispose();
        _inspectCancellation = null;
        // A blank or invalid revision leaves an empty preview and never sets IsBusy.
        if (revision.Length == 0 || Error is not null)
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
            var inspections = new List<RevisionInspection>(_targets.Count);
            // Targets are inspected one at a time, and progress is reported after each repository
            // finishes.
            foreach (var target in _targets)
            {
                inspections.Add(await InspectOneAsync(target, revision, token));
                progress.Report(new RepositoryWorkUpdate(target.RepositoryPath, target.RepositoryName));
            }

            // Suppose the user edits the revision while this loop is running. OnRevisionChanged
            // bumps the generation, this check fails, and the collected inspections are thrown
            // away unpublished.
            if (cancellation.IsCancellationRequested || generation != _inspectGeneration || !ReferenceEquals(_inspectCancellation, cancellation))
            {
                return;
            }
            Preview.Clear();
            var rows = new List<RevisionPreviewRowViewModel>(inspections.Count);
            foreach (var inspection in inspections)
            {
                var row = new RevisionPreviewRowViewModel { Inspection = inspection, Localization = Localization };
                // Dirty repositories start out skipped.
                row.DefaultSkipForDirty(skipDirty: true);
                // Toggling Skip on a row changes ActionableCount and CanMerge, so every row change
                // triggers a recalculation.
                row.PropertyChanged += (_, _) => Recalculate();
                rows.Add(row);
            }
            Preview.AddRange(rows);
            _lastPreviewPlan = BuildPreviewPlan(rows);
            Recalculate();
        }
        catch (OperationCanceledException)
        {
            // Replaced by a newer inspection. Never publish stale or placeholder rows.
        }
        catch (Exception exception)
        {
            // Only the current run may report an error; a superseded run's failure is ignored.
            if (generation == _inspectGeneration && ReferenceEquals(_inspectCancellation, cancellation))
            {
                Error = exception.Message;
            }
        }
        finally
        {
            // A superseded run leaves IsBusy alone, because InvalidatePreview, CancelInspection or
            // the newer run owns that flag.
            if (generation == _inspectGeneration && ReferenceEquals(_inspectCancellation, cancellation))
            {
                IsBusy = false;
                Recalculate();
            }
        }
    }

    private async Task<RevisionInspection> InspectOneAsync(BatchTarget target, string revision, CancellationToken token)
    {
        // Gate through the scheduler so a merge preview awaits the same per-repo
        // exclusion as every other action: it never races an in-flight commit,
        // sync, or snapshot capture on the working tree.
        try
        {
            return await _scheduler.RunAsync(target.RepositoryPath, GitWorkKind.LocalWrite, async innerToken =>
            {
                var status = await _queries.GetStatusAsync(target.RepositoryPath, true, innerToken);
                // When status cannot be read, the revision is not resolved, and the status error
                // becomes the row's blocking issue.
                if (status.IsFaulted)
                {
                    return new RevisionInspection { RepositoryPath = target.RepositoryPath, RepositoryName = target.RepositoryName, Error = status.Error };
                }
                var resolved = await _queries.ResolveRevisionAsync(target.RepositoryPath, revision, innerToken);
                return new RevisionInspection
                {
                    RepositoryPath = target.RepositoryPath,
                    RepositoryName = target.RepositoryName,
                    Resolved = resolved is { Length: > 0 },
                    ResolvedId = resolved,
                    IsDirty = status.StagedCount + status.UnstagedCount > 0,
                    HasConflicts = status.HasConflicts,
                    Interrupt = status.Interrupt,
                    CurrentBranch = status.CurrentBranch,
                    Error = resolved is { Length: > 0 } ? null : $"Revision '{revision}' was not found.",
                };
            }, token);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new RevisionInspection { RepositoryPath = target.RepositoryPath, RepositoryName = target.RepositoryName, Error = exception.Message };
        }
    }

    /// <summary>
    /// Cancels without disposing or detaching the source; the next InspectCoreAsync disposes it.
    /// IsBusy is cleared here because the stale run's finally block will no longer do it.
    /// </summary>
    private void InvalidatePreview()
    {
        _inspectGeneration++;
        _inspectCancellation?.Cancel();
        if (Preview.Count > 0)
        {
            Preview.Clear();
        }
        IsBusy = false;
        Recalculate();
    }

    /// <summary>
    /// Also detaches and disposes the source, so the running run's ReferenceEquals checks fail and
    /// it cannot publish.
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

    private void Recalculate()
    {
        OnPropertyChanged(nameof(ActionableCount));
        OnPropertyChanged(nameof(CanMerge));
        MergeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Finalizing changes CanMerge, so the command state is refreshed.
    /// </summary>
    protected override void OnFinalizingChanged(bool value) => Recalculate();

    /// <summary>
    /// Builds one plan per row, skipped rows included. Each plan records the path, resolved commit
    /// and current branch as its identity, with the inspection error as its blocking issue.
    /// </summary>
    private OperationPlan<RevisionInspection> BuildPreviewPlan(IEnumerable<RevisionPreviewRowViewModel> rows)
    => new()
    {
        Plans = rows.Select(row => new RepositoryPlan<RevisionInspection>
        {
            Item = row.Inspection,
            Identity = new MaterialIdentity { RepositoryPath = row.Inspection.RepositoryPath, SourceCommit = row.Inspection.ResolvedId, CurrentBranch = row.Inspection.CurrentBranch },
            BlockingIssue = row.Inspection.Error,
        }).ToArray(),
    };

    /// <summary>
    /// Same inspection as the preview, but run afresh at merge time so the plans reflect each
    /// repository's state at that moment.
    /// </summary>
    private async Task<OperationPlan<RevisionInspection>> ValidateLiveAsync(string revision, IProgress<RepositoryWorkUpdate> progress, CancellationToken token)
    {
        // One inspection per target, sequentially.
        var plans = new List<RepositoryPlan<RevisionInspection>>(_targets.Count);
        foreach (var target in _targets)
        {
            var inspection = await InspectOneAsync(target, revision, token);
            plans.Add(new RepositoryPlan<RevisionInspection>
            {
                Item = inspection,
                Identity = new MaterialIdentity { RepositoryPath = inspection.RepositoryPath, SourceCommit = inspection.ResolvedId, CurrentBranch = inspection.CurrentBranch },
                BlockingIssue = inspection.Error,
            });
            progress.Report(new RepositoryWorkUpdate(target.RepositoryPath, target.RepositoryName));
        }
        return new OperationPlan<RevisionInspection> { Plans = plans };
    }

    public IReadOnlyList<BatchTarget> SelectedTargets
    {
        get
        {
            var targets = new List<BatchTarget>();
            // Keeps the order of _targets and includes a target only when an unskipped, actionable
            // row has the same path under PathComparer.
            targets.AddRange(_targets.Where(t => Preview.Any(p => !p.Skip && p.IsActionable && PathComparer.Equals(p.Inspection.RepositoryPath, t.RepositoryPath))));
            return new ReadOnlyCollection<BatchTarget>(targets);
        }
    }

    [RelayCommand(CanExecute = nameof(CanMerge))]
    private async Task MergeAsync()
    {
        // The request is captured before any await, so later edits to the fields do not change it.
        // A blank message becomes null.
        var request = new MergeRequest
        {
            Revision = Revision.Trim(),
            NoFastForward = NoFastForward,
            FastForwardOnly = FastForwardOnly,
            Squash = Squash,
            Message = string.IsNullOrWhiteSpace(Message) ? null : Message.Trim(),
        };
        // Stops any preview run so it cannot replace rows while the live validation is in
        // progress.
        CancelInspection();
        var prepared = await this.ValidateAndConfirmAsync(
            _lastPreviewPlan,
            _targets.Count,
            (progress, token) => ValidateLiveAsync(request.Revision, progress, token));
        // A null result ends the command without closing the dialog.
        if (prepared is null)
        {
            return;
        }
        // Live inspection results replace the preview loaded before Merge was pressed.
        ReplacePreviewWithLive(prepared.Plans);
        // Drops plans whose live row is skipped or not actionable. For example, with three plans
        // where one repository was skipped by the user and one no longer resolves the revision,
        // only one plan is kept.
        prepared = prepared with
        {
            Plans = prepared.Plans.Where(plan => Preview.Any(row => !row.Skip
                && row.IsActionable
                && PathComparer.Equals(row.Inspection.RepositoryPath, plan.Identity.RepositoryPath))).ToArray(),
        };
        CancelInspection();
        Close(new PreparedMergeResult(request, prepared));
    }

    private void ReplacePreviewWithLive(IReadOnlyList<RepositoryPlan<RevisionInspection>> plans)
    {
        // The user's choices are captured before Preview is cleared. Only dirty unskipped rows
        // need recording, because the dirty default would otherwise skip them again.
        var skipped = Preview
            .Where(p => p.Skip)
            .Select(p => p.Inspection.RepositoryPath)
            .ToHashSet(PathComparer);
        var included = Preview
            .Where(p => !p.Skip && p.Inspection.IsDirty)
            .Select(p => p.Inspection.RepositoryPath)
            .ToHashSet(PathComparer);
        Preview.Clear();
        var rows = new List<RevisionPreviewRowViewModel>(plans.Count);
        foreach (var plan in plans)
        {
            var row = new RevisionPreviewRowViewModel { Inspection = plan.Item, Localization = Localization };
            row.DefaultSkipForDirty(true);
            // The user's choice is applied after the dirty default, so a repository the user skipped
            // stays skipped, and a dirty one the user included stays included, in the live rows.
            if (skipped.Contains(plan.Identity.RepositoryPath))
            {
                row.Skip = true;
            }
            else if (included.Contains(plan.Identity.RepositoryPath))
            {
                row.Skip = false;
            }
            row.PropertyChanged += (_, _) => Recalculate();
            rows.Add(row);
        }
        Preview.AddRange(rows);
        Recalculate();
    }

    /// <summary>
    /// Stops inspection before the base cancel runs.
    /// </summary>
    protected override void Cancel()
    {
        CancelInspection();
        base.Cancel();
    }

    partial void OnRevisionChanged(string value)
    {
        MarkEdited();
        var outcome = GitValidation.ValidateRevision(value);
        // A blank revision clears Error; CanMerge still fails on its length check. A non-blank
        // invalid revision sets Error, which InspectCoreAsync treats as a reason to show no rows.
        Error = value.Trim().Length == 0 ? null : outcome.Error;
        // The old preview is discarded, and a new one comes only from the Inspect command.
        InvalidatePreview();
        OnPropertyChanged(nameof(CanMerge));
        MergeCommand.NotifyCanExecuteChanged();
    }

    partial void OnNoFastForwardChanged(bool value)
    {
        MarkEdited();
        // No-fast-forward and fast-forward-only cannot both be set.
        if (value)
        {
            FastForwardOnly = false;
        }
    }

    partial void OnFastForwardOnlyChanged(bool value)
    {
        MarkEdited();
        // Fast-forward-only clears both no-fast-forward and squash; those two may still be set
        // together.
        if (value)
        {
            NoFastForward = false;
            Squash = false;
        }
    }

    partial void OnSquashChanged(bool value)
    {
        MarkEdited();
        // Squash and fast-forward-only cannot both be set.
        if (value)
        {
            FastForwardOnly = false;
        }
    }
}
