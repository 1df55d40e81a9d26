using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>
/// Lists the untracked files a clean would remove in every target and returns the checked ones per
/// repository. Nothing is deleted here; the caller confirms and runs the clean.
/// </summary>
public sealed partial class CleanDialogViewModel : AsyncGitDialogViewModelBase<CleanResult>
{
    private readonly IGitQueryService _queries;
    private readonly IRepositoryOperationScheduler _scheduler;
    private readonly IReadOnlyList<BatchTarget> _targets;

    [ObservableProperty]
    private bool _includeDirectories = true;

    [ObservableProperty]
    private bool _includeIgnored;

    [ObservableProperty]
    private bool _onlyIgnored;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _notice;

    public RangeObservableCollection<CleanCandidateViewModel> Candidates { get; } = [];

    public CleanDialogViewModel(
        IGitQueryService queries,
        IRepositoryOperationScheduler scheduler,
        IReadOnlyList<BatchTarget> targets,
        ILocalizationService localization,
        IDialogService dialogs)
        : base(localization, dialogs)
    {
        _queries = queries;
        _scheduler = scheduler;
        _targets = targets;
    }

    public string CandidateCount => Localization.Format("CleanCandidateCount", Candidates.Count(c => c.IsChecked), Candidates.Count);

    public bool CanDelete => !IsBusy && !IsFinalizing && Candidates.Any(c => c.IsChecked);

    /// <summary>
    /// The list is read as soon as the dialog shows, with the default options.
    /// </summary>
    public override Task OnShownAsync(CancellationToken cancellationToken) => PreviewAsync();

    [RelayCommand]
    private Task PreviewAsync()
    {
        var request = BuildRequest();
        return RunBackgroundAsync(async token =>
        {
            IsBusy = true;
            Notice = null;
            var progress = BeginWork(_targets.Count);
            var rows = new List<CleanCandidateViewModel>();
            foreach (var target in _targets)
            {
                var paths = await _scheduler.RunAsync(target.RepositoryPath, GitWorkKind.LocalRead,
                    t => _queries.GetCleanCandidatesAsync(target.RepositoryPath, request, t), token);
                rows.AddRange(paths.Select(path => new CleanCandidateViewModel
                {
                    RepositoryName = target.RepositoryName,
                    RepositoryPath = target.RepositoryPath,
                    Path = path,
                }));
                progress.Report(new RepositoryWorkUpdate(target.RepositoryPath, target.RepositoryName));
            }

            foreach (var row in rows)
            {
                row.PropertyChanged += (_, _) => Recalculate();
            }

            // Rows are swapped in only after every target was read, so a failure keeps the list
            // as it was rather than partial.
            Candidates.Clear();
            Candidates.AddRange(rows);
            Notice = rows.Count == 0 ? Localization.Get("CleanNothing") : null;
            IsBusy = false;
            Recalculate();
        });
    }

    protected override void OnBackgroundError(Exception ex)
    {
        Notice = ex.Message;
        IsBusy = false;
        Recalculate();
    }

    protected override void OnFinalizingChanged(bool value) => Recalculate();

    /// <summary>
    /// Only ignored files are a subset of ignored files, so turning on OnlyIgnored turns on
    /// IncludeIgnored, and turning IncludeIgnored off clears OnlyIgnored.
    /// </summary>
    partial void OnIncludeIgnoredChanged(bool value)
    {
        if (!value)
        {
            OnlyIgnored = false;
        }

        InvalidateCandidates();
    }

    partial void OnOnlyIgnoredChanged(bool value)
    {
        if (value)
        {
            IncludeIgnored = true;
        }

        InvalidateCandidates();
    }

    partial void OnIncludeDirectoriesChanged(bool value) => InvalidateCandidates();

    partial void OnIsBusyChanged(bool value) => Recalculate();

    /// <summary>
    /// A list read with other options no longer says what a clean with these options removes, so it
    /// is dropped until the next preview.
    /// </summary>
    private void InvalidateCandidates()
    {
        MarkEdited();
        CancelAsyncWork();
        IsBusy = false;
        Candidates.Clear();
        Notice = null;
        Recalculate();
    }

    private void Recalculate()
    {
        OnPropertyChanged(nameof(CandidateCount));
        OnPropertyChanged(nameof(CanDelete));
        DeleteCommand.NotifyCanExecuteChanged();
    }

    private CleanRequest BuildRequest() => new()
    {
        IncludeDirectories = IncludeDirectories,
        IncludeIgnored = IncludeIgnored,
        OnlyIgnored = OnlyIgnored,
    };

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void Delete()
    {
        var paths = new Dictionary<string, IReadOnlyList<string>>(PathUtilities.PathComparer);
        foreach (var group in Candidates.Where(c => c.IsChecked).GroupBy(c => c.RepositoryPath, PathUtilities.PathComparer))
        {
            paths[group.Key] = group.Select(c => c.Path).ToList();
        }

        Close(new CleanResult(BuildRequest(), paths));
    }
}
