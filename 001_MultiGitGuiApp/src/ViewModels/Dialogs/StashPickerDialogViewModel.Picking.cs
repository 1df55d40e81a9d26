/*
 * Lets the user choose one stash per target repository and returns those choices together with the
 * pop and restore-index options. When the dialog is shown, a background pass loads each
 * repository's stash list through the metadata cache and builds one row per target. It then swaps
 * all rows into Repositories at once. Row edits and changes to busy or finalizing state all go
 * through Recalculate, which refreshes ActionableCount, CanRun and the run command. Running builds
 * a preview plan and passes it to ValidateAndConfirmAsync with ValidateLiveAsync as the live
 * check. The dialog then closes with only the selections whose stash was found again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class StashPickerDialogViewModel : AsyncGitDialogViewModelBase<StashPickResult>
{
    private readonly IRepositoryMetadataSnapshotCache _metadata;
    private readonly IRepositoryOperationScheduler _scheduler;
    private readonly IGitQueryService _queries;
    private readonly IReadOnlyList<BatchTarget> _targets;
    [ObservableProperty]
    private bool _pop = true;
    [ObservableProperty]
    private bool _restoreIndex;
    [ObservableProperty]
    private bool _isBusy = true;
    [ObservableProperty]
    private string? _notice;

    public RangeObservableCollection<StashPickerRepoViewModel> Repositories { get; } = [];

    public StashPickerDialogViewModel(
        IGitQueryService queries,
        IRepositoryOperationScheduler scheduler,
        IRepositoryMetadataSnapshotCache metadata,
        IReadOnlyList<BatchTarget> targets,
        ILocalizationService localization,
        IDialogService dialogs)
        : base(localization, dialogs)
    {
        _queries = queries;
        _scheduler = scheduler;
        _metadata = metadata;
        _targets = targets;
    }

    /// <summary>
    /// Counts rows that are included and have a selection. For example, with three rows where one
    /// has no stashes and one is unchecked, the count is 1.
    /// </summary>
    public int ActionableCount => Repositories.Count(r => r.Include && r.SelectedStash is not null);
    /// <summary>
    /// Run is enabled only after loading ends, while not finalizing, and when at least one row is
    /// actionable.
    /// </summary>
    public bool CanRun => !IsBusy && ActionableCount > 0 && !IsFinalizing;

    public override async Task OnShownAsync(CancellationToken cancellationToken)
    {
        await RunBackgroundAsync(async token =>
        {
            // Progress is sized to the target count, and the loop reports once per repository.
            var progress = BeginWork(_targets.Count);
            var rows = new List<StashPickerRepoViewModel>(_targets.Count);
            foreach (var target in _targets)
            {
                var metadata = await _metadata.GetOrRefreshAsync(
                    target.RepositoryPath, RepositoryMetadataField.Stashes,
                    f => _queries.GetStashesAsync(target.RepositoryPath, f), token);
                // A row is preselected with its first stash and included only when its list is
                // non-empty. A repository without stashes starts unchecked and shows the empty
                // label.
                var row = new StashPickerRepoViewModel
                {
                    RepositoryName = target.RepositoryName,
                    RepositoryPath = target.RepositoryPath,
                    Stashes = metadata.Value,
                    SelectedStash = metadata.Value.Count > 0 ? metadata.Value[0] : null,
                    Include = metadata.Value.Count > 0,
                    EmptyLabel = Localization.Get("StashPickerEmpty"),
                };
                // The handler is attached after the initializer runs, so the initial values do not
                // mark the dialog as edited. Only later changes to a row do.
                row.PropertyChanged += (_, _) =>
                {
                    MarkEdited();
                    Recalculate();
                };
                rows.Add(row);
                progress.Report(new RepositoryWorkUpdate(target.RepositoryPath, target.RepositoryName));
            }
            // Rows are built aside and replaced in one range add, so the collection changes once
            // rather than once per repository.
            Repositories.Clear();
            Repositories.AddRange(rows);
            // All returns true on an empty collection, so with no targets the notice is shown as
            // well.
            if (Repositories.All(r => !r.HasStashes))
            {
                Notice = Localization.Get("StashPickerNone");
            }
            IsBusy = false;
            Recalculate();
        });
    }

    /// <summary>
    /// A load failure shows its message as the notice and ends the busy state, so Run is
    /// re-evaluated instead of staying disabled.
    /// </summary>
    protected override void OnBackgroundError(Exception ex)
    {
        Notice = ex.Message;
        IsBusy = false;
        Recalculate();
    }

    private OperationPlan<StashSelection> BuildPreviewPlan()
    {
        // A preview names the stash by its current index. The Confirmed snapshot does not
        // decide what runs, so the live identity below re-resolves the stash by commit.
        var plans = Repositories.Where(r => r.Include && r.SelectedStash is not null).Select(r => new RepositoryPlan<StashSelection>
        {
            Item = new StashSelection { RepositoryPath = r.RepositoryPath, Index = r.SelectedStash!.Index, CommitId = r.SelectedStash.CommitId },
            Identity = new MaterialIdentity { RepositoryPath = r.RepositoryPath, StashCommitId = r.SelectedStash.CommitId },
        }).ToArray();
        return new OperationPlan<StashSelection> { Plans = plans };
    }

    private async Task<OperationPlan<StashSelection>> ValidateLiveAsync(IProgress<RepositoryWorkUpdate> progress, CancellationToken cancellationToken)
    {
        // Maps each included row's path to its chosen commit id using the path comparer.
        // ToDictionary throws if two rows share a path under that comparer.
        var confirmed = Repositories.Where(r => r.Include && r.SelectedStash is not null)
            .ToDictionary(r => r.RepositoryPath, r => r.SelectedStash!.CommitId, PathUtilities.PathComparer);
        var plans = new List<RepositoryPlan<StashSelection>>(_targets.Count);
        foreach (var target in _targets)
        {
            // Reads the stash stack fresh through the scheduler rather than the cache, because
            // indices may have shifted since the rows were loaded.
            var current = await _scheduler.RunAsync(target.RepositoryPath, GitWorkKind.LocalRead, token => _queries.GetStashesAsync(target.RepositoryPath, token), cancellationToken);
            progress.Report(new RepositoryWorkUpdate(target.RepositoryPath, target.RepositoryName));
            // Targets that were not included are still read and reported, so progress reaches the
            // full target count, but they add no plan.
            if (!confirmed.TryGetValue(target.RepositoryPath, out var confirmedCommitId) || confirmedCommitId is null)
            {
                continue;
            }
            // Matches by commit id rather than by index. If the chosen entry was at index 0 and a
            // new stash was pushed since, it is found at index 1 and the plan uses 1.
            var match = current.FirstOrDefault(s => string.Equals(s.CommitId, confirmedCommitId, StringComparison.Ordinal));
            plans.Add(new RepositoryPlan<StashSelection>
            {
                Item = match is null
                    ? new StashSelection { RepositoryPath = target.RepositoryPath, Index = -1 }
                    : new StashSelection { RepositoryPath = target.RepositoryPath, Index = match.Index, CommitId = match.CommitId },
                Identity = new MaterialIdentity { RepositoryPath = target.RepositoryPath, StashCommitId = match?.CommitId },
                BlockingIssue = match is null ? "The chosen stash entry is no longer on the stack." : null,
            });
        }
        return new OperationPlan<StashSelection> { Plans = plans };
    }

    protected override void OnFinalizingChanged(bool value) => Recalculate();

    partial void OnPopChanged(bool value) => MarkEdited();

    partial void OnRestoreIndexChanged(bool value) => MarkEdited();

    partial void OnIsBusyChanged(bool value) => Recalculate();

    private void Recalculate()
    {
        OnPropertyChanged(nameof(ActionableCount));
        OnPropertyChanged(nameof(CanRun));
        RunCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync()
    {
        // The options are captured before the await, so a toggle during confirmation does not
        // change the result.
        var pop = Pop;
        var restoreIndex = RestoreIndex;
        var preview = BuildPreviewPlan();
        var prepared = await ValidateAndConfirmAsync(preview, _targets.Count, ValidateLiveAsync);
        // A null result leaves the dialog open and returns nothing.
        if (prepared is null)
        {
            return;
        }
        var selections = new List<StashSelection>();
        // Entries with Index -1 are the stashes that vanished, and they are left out of the
        // result.
        selections.AddRange(prepared.Plans.Select(p => p.Item).Where(s => s.Index >= 0));
        Close(new StashPickResult(new ReadOnlyCollection<StashSelection>(selections), pop, restoreIndex));
    }
}
