/*
 * Backs a batch rebase dialog. It shows one preview row per repository, lets the user skip rows,
 * and on confirm closes with the rebase request, the latest preview plan and the chosen targets.
 * The constructor and every Upstream or Onto edit rebuild the rows from cached repository state,
 * while InspectCommand replaces them with live status and revision resolution. Inspection,
 * invalidation and cancellation share a generation counter and one cancellation source, so a
 * superseded inspection drops its results instead of overwriting newer rows or busy flags. Row
 * edits and finalization changes all go through Recalculate, which refreshes ActionableCount,
 * CanRebase and the command's can-execute state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using static MultiGitGui.Core.PathUtilities;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>
/// Result handed back on confirm: the request built from the inputs, the plan from whichever rows
/// were last shown, the targets whose rows are neither skipped nor unactionable, and the
/// InputVersion at close time.
/// </summary>
public sealed record PreparedRebaseResult(
    RebaseRequest Request,
    OperationPlan<RevisionInspection> PreviewPlan,
    IReadOnlyList<BatchTarget> SelectedTargets,
    long InputVersion);

public sealed partial class RebaseDialogViewModel : AsyncGitDialogViewModelBase<PreparedRebaseResult>
{
    /// <summary>
    /// Git revision syntax for the current branch's configured upstream; used when no non-blank
    /// initial upstream is given.
    /// </summary>
    public const string DefaultUpstream = "@{upstream}";

    private readonly IGitQueryService _queries;
    private readonly IRepositoryOperationScheduler _scheduler;
    private readonly IRepositoryStateService _state;
    private readonly IReadOnlyList<BatchTarget> _targets;
    /// <summary>
    /// Source for the inspection in flight; it is compared by reference to tell whether a running
    /// inspection is still the current one.
    /// </summary>
    private CancellationTokenSource? _inspectCancellation;
    /// <summary>
    /// Bumped when an inspection starts, on invalidation and on cancellation; a run whose captured
    /// value no longer matches discards its work.
    /// </summary>
    private long _inspectGeneration;
    /// <summary>
    /// Rebuilt every time Preview is refilled, so it always describes the rows currently shown.
    /// </summary>
    private OperationPlan<RevisionInspection> _lastPreviewPlan;

    public RangeObservableCollection<RevisionPreviewRowViewModel> Preview { get; } = new();

    [ObservableProperty]
    private string _upstream;

    [ObservableProperty]
    private string _onto = string.Empty;

    [ObservableProperty]
    private bool _autostash = true;

    [ObservableProperty]
    private bool _rebaseMerges;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _error;

    /// <summary>
    /// Computed on each read, so bindings learn of changes only through Recalculate.
    /// </summary>
    public int ActionableCount => Preview.Count(p => !p.Skip && p.IsActionable);

    /// <summary>
    /// Whitespace-only Upstream counts as empty, so "  " gives false even though validation leaves
    /// Error null for it.
    /// </summary>
    public bool CanRebase => !IsFinalizing && Upstream.Trim().Length > 0 && Error is null && ActionableCount > 0;

    public RebaseDialogViewModel(
        IGitQueryService queries,
        IRepositoryOperationScheduler scheduler,
        IRepositoryStateService state,
        IReadOnlyList<BatchTarget> targets,
        string? initialUpstream,
        ILocalizationService localization,
        IDialogService dialogs)
        : base(localization, dialogs)
    {
        _queries = queries;
        _scheduler = scheduler;
        _state = state;
        _targets = targets;
        // Writing the backing field skips OnUpstreamChanged, so construction neither marks the
        // dialog edited nor runs validation.
        _upstream = string.IsNullOrWhiteSpace(initialUpstream) ? DefaultUpstream : initialUpstream;
        _autostash = true;
        ProjectFromCache();
        // Flags are reset after the initial projection so the dialog opens idle with no work
        // counted.
        IsRefreshing = false;
        WorkTotal = 0;
        WorkCompleted = 0;
        IsBusy = false;
    }

    private void UpdateInputValidation()
    {
        var trimmed = Upstream.Trim();
        // An empty upstream is not an error here; CanRebase blocks it through its length check
        // instead.
        Error = trimmed.Length == 0 ? null : GitValidation.ValidateRevision(trimmed).Error;
        // Onto is checked only when Upstream passed and Onto is non-blank, so only the first
        // failing message is kept.
        if (Error is null && !string.IsNullOrWhiteSpace(Onto))
        {
            Error = GitValidation.ValidateRevision(Onto.Trim()).Error;
        }
    }

    private void ProjectFromCache()
    {
        Preview.Clear();
        var rows = new List<RevisionPreviewRowViewModel>(_targets.Count);
        foreach (var target in _targets)
        {
            var snapshot = _state.TryGet(target.RepositoryPath);
            // A faulted snapshot is treated like a missing one, so that row shows clean,
            // conflict-free, uninterrupted and with no branch or resolved commit.
            var usable = snapshot is { IsFaulted: false } ? snapshot : null;
            var row = new RevisionPreviewRowViewModel
            {
                Inspection = new RevisionInspection
                {
                    RepositoryPath = target.RepositoryPath,
                    RepositoryName = target.RepositoryName,
                    IsDirty = usable is not null && usable.StagedCount + usable.UnstagedCount > 0,
                    HasConflicts = usable?.HasConflicts ?? false,
                    Interrupt = usable?.Interrupt ?? RepositoryInterruptState.None,
                    CurrentBranch = usable?.CurrentBranch,
                },
                Localization = Localization,
            };
            // The flag passed is true when autostash is off; OnAutostashChanged repeats this call
            // on existing rows.
            row.DefaultSkipForDirty(!Autostash);
            // Any change on a row, such as toggling Skip, refreshes the counts and the command
            // state.
            row.PropertyChanged += (_, _) => Recalculate();
            rows.Add(row);
        }

        Preview.AddRange(rows);
        _lastPreviewPlan = BuildPreviewPlan(rows);
        Recalculate();
    }

    [RelayCommand]
    private async Task InspectAsync()
    {
        // The dialog's lifetime token is what reaches the scheduler calls below.
        await InspectCoreAsync(upstreamOverride: null, LifetimeToken);
    }

    private async Task InspectCoreAsync(string? upstreamOverride, CancellationToken token)
    {
        var upstream = (upstreamOverride ?? Upstream).Trim();
        // Incrementing before cancelling makes any earlier run fail its generation check once it
        // finishes its loop.
        var generation = ++_inspectGeneration;
        _inspectCancellation?.Cancel();
        _inspectCancellation?.Dispose();
        _inspectCancellation = null;

        // A blank or invalid upstream empties the preview instead of inspecting, and leaves the
        // busy flags untouched.
        if (upstream.Length == 0 || Error is not null)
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
            IsRefreshing = true;
            // Progress total is the target count; one update is reported after each repository.
            var progress = BeginWork(_targets.Count);
            var inspections = new List<RevisionInspection>(_targets.Count);
            // Repositories are inspected one after another in target order, not in parallel.
            foreach (var target in _targets)
            {
                inspections.Add(await InspectOneAsync(target, upstream, token));
                progress.Report(new RepositoryWorkUpdate(target.RepositoryPath, target.RepositoryName));
            }

            // Superseded runs return here without touching Preview; their finally block also skips
            // the flag reset.
            if (cancellation.IsCancellationRequested || generation != _inspectGeneration || _inspectCancellation != cancellation)
            {
                return;
            }

            Preview.Clear();
            var rows = new List<RevisionPreviewRowViewModel>(inspections.Count);
            foreach (var inspection in inspections)
            {
                var row = new RevisionPreviewRowViewModel
                {
                    Inspection = inspection,
                    Localization = Localization,
                };
                row.DefaultSkipForDirty(!Autostash);
                row.PropertyChanged += (_, _) => Recalculate();
                rows.Add(row);
            }

            Preview.AddRange(rows);
            _lastPreviewPlan = BuildPreviewPlan(rows);
            Recalculate();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            // Only the current run may surface an error, which also blocks CanRebase until inputs
            // change.
            if (generation == _inspectGeneration && _inspectCancellation == cancellation)
            {
                Error = e.Message;
            }
        }
        finally
        {
            if (generation == _inspectGeneration && _inspectCancellation == cancellation)
            {
                IsBusy = false;
                IsRefreshing = false;
                Recalculate();
            }
        }
    }

    private async Task<RevisionInspection> InspectOneAsync(BatchTarget target, string revision, CancellationToken token)
    {
        try
        {
            // The whole status-and-resolve sequence for one repository runs as a single local-read
            // unit on the scheduler.
            return await _scheduler.RunAsync(
                target.RepositoryPath,
                GitWorkKind.LocalRead,
                async innerToken =>
                {
                    var status = await _queries.GetStatusAsync(target.RepositoryPath, true, innerToken);
                    // When status fails, the row carries only that error and no resolution is
                    // attempted.
                    if (status.IsFaulted)
                    {
                        return new RevisionInspection
                        {
                            RepositoryPath = target.RepositoryPath,
                            RepositoryName = target.RepositoryName,
                            Error = status.Error,
                        };
                    }

                    // A null or empty result marks the row unresolved and gives it a not-found
                    // error, which becomes the plan's blocking issue.
                    var resolved = await _queries.ResolveRevisionAsync(target.RepositoryPath, revision, innerToken);
                    return new RevisionInspection
                    {
                        RepositoryPath = target.RepositoryPath,
                        RepositoryName = target.RepositoryName,
                        Resolved = !string.IsNullOrEmpty(resolved),
                        ResolvedId = resolved,
                        IsDirty = status.StagedCount + status.UnstagedCount > 0,
                        HasConflicts = status.HasConflicts,
                        Interrupt = status.Interrupt,
                        CurrentBranch = status.CurrentBranch,
                        Error = string.IsNullOrEmpty(resolved) ? $"Revision '{revision}' was not found." : null,
                    };
                },
                token);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Non-cancellation failures become a per-row error so one repository cannot abort the
            // batch; cancellation still propagates to InspectCoreAsync.
            return new RevisionInspection
            {
                RepositoryPath = target.RepositoryPath,
                RepositoryName = target.RepositoryName,
                Error = e.Message,
            };
        }
    }

    /// <summary>
    /// Flags are reset here because the cancelled run's finally block will see a changed generation
    /// and skip its own reset; rows fall back to cached state, discarding inspected results.
    /// </summary>
    private void InvalidatePreview()
    {
        _inspectGeneration++;
        _inspectCancellation?.Cancel();
        IsBusy = false;
        IsRefreshing = false;
        ProjectFromCache();
    }

    /// <summary>
    /// The field is cleared before cancel and dispose, and existing preview rows are kept as they
    /// are.
    /// </summary>
    private void CancelInspection()
    {
        _inspectGeneration++;
        var cancellation = _inspectCancellation;
        _inspectCancellation = null;
        cancellation?.Cancel();
        cancellation?.Dispose();
        IsBusy = false;
        IsRefreshing = false;
        Recalculate();
    }

    private void Recalculate()
    {
        OnPropertyChanged(nameof(ActionableCount));
        OnPropertyChanged(nameof(CanRebase));
        RebaseCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Finalizing gates CanRebase, so the command state must be refreshed when it flips.
    /// </summary>
    protected override void OnFinalizingChanged(bool value)
    {
        Recalculate();
    }

    private OperationPlan<RevisionInspection> BuildPreviewPlan(IEnumerable<RevisionPreviewRowViewModel> rows)
    {
        // For cache-projected rows SourceCommit is null and BlockingIssue is null, since neither
        // has been resolved yet.
        var plans = rows.Select(row => new RepositoryPlan<RevisionInspection>
        {
            Item = row.Inspection,
            Identity = new MaterialIdentity
            {
                RepositoryPath = row.Inspection.RepositoryPath,
                SourceCommit = row.Inspection.ResolvedId,
                CurrentBranch = row.Inspection.CurrentBranch,
            },
            BlockingIssue = row.Inspection.Error,
        }).ToArray();
        return new OperationPlan<RevisionInspection> { Plans = plans };
    }

    /// <summary>
    /// Keeps _targets order and matches rows by path with PathComparer; a fresh list is built on
    /// each read.
    /// </summary>
    public IReadOnlyList<BatchTarget> SelectedTargets
    {
        get
        {
            var list = new List<BatchTarget>();
            list.AddRange(_targets.Where(t => Preview.Any(p =>
                !p.Skip && p.IsActionable && PathComparer.Equals(p.Inspection.RepositoryPath, t.RepositoryPath))));
            return new ReadOnlyCollection<BatchTarget>(list);
        }
    }

    [RelayCommand(CanExecute = nameof(CanRebase))]
    private void Rebase()
    {
        // Inputs are trimmed, and a blank Onto becomes null rather than an empty revision.
        var request = new RebaseRequest
        {
            Upstream = Upstream.Trim(),
            Onto = string.IsNullOrWhiteSpace(Onto) ? null : Onto.Trim(),
            Autostash = Autostash ? GitSwitch.Enable : GitSwitch.Disable,
            RebaseMerges = RebaseMerges ? GitSwitch.Enable : GitSwitch.Disable,
        };
        // Inspection is stopped before reading targets so no run can refill Preview while the
        // selection is read.
        CancelInspection();
        var targets = SelectedTargets;
        // With no selected targets the dialog stays open instead of closing with an empty batch.
        if (targets.Count == 0) return;
        Close(new PreparedRebaseResult(request, _lastPreviewPlan, targets, InputVersion));
    }

    protected override void Cancel()
    {
        // Stopping inspection first keeps a pending run from changing state after the dialog is
        // dismissed.
        CancelInspection();
        base.Cancel();
    }

    partial void OnUpstreamChanged(string value)
    {
        MarkEdited();
        UpdateInputValidation();
        // Editing the revision throws away any inspection, so the user must inspect again to see
        // resolved commits.
        InvalidatePreview();
        OnPropertyChanged(nameof(CanRebase));
        RebaseCommand.NotifyCanExecuteChanged();
    }

    partial void OnOntoChanged(string value)
    {
        MarkEdited();
        UpdateInputValidation();
        InvalidatePreview();
        OnPropertyChanged(nameof(CanRebase));
        RebaseCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Toggling autostash reapplies the per-row default in place without reinspecting or rebuilding
    /// the plan.
    /// </summary>
    partial void OnAutostashChanged(bool value)
    {
        MarkEdited();
        foreach (var row in Preview)
        {
            row.DefaultSkipForDirty(!value);
        }

        Recalculate();
    }
}
