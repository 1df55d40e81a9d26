/*
 * Shows git blame for one file at a given revision as rows, one per line. Consecutive lines from
 * the same commit are grouped. LoadAsync saves the previous view on a back stack, sets the path
 * and revision, then calls ReloadAsync. ReloadAsync runs the blame query through the scheduler as
 * a local read, optionally limited to a line range, and fills Rows. Each reload cancels the one
 * before it and bumps a generation counter, so results from a replaced load are dropped. Commands
 * open a line's parent revision, step back through the stack, copy the commit id, or raise events
 * asking the host to show a commit or the file's history.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels;

public sealed partial class BlameViewModel : ObservableObject
{
    private readonly IGitQueryService _queries;
    private readonly IRepositoryOperationScheduler _scheduler;
    private readonly IShellService _shell;
    private readonly WindowLayoutState _layout;
    /// <summary>
    /// Back stack of earlier (file, revision) views in the current repository; GoBack pops it and
    /// CanGoBack reflects its count.
    /// </summary>
    private readonly Stack<(string FilePath, string? Revision)> _history = new();
    /// <summary>
    /// Source for the load in flight; each reload replaces it, and the load that still owns it
    /// clears it when that load finishes.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Incremented by each reload; a load uses its result only while its generation is still the
    /// latest.
    /// </summary>
    private long _loadGeneration;

    [ObservableProperty]
    private string? _repositoryPath;

    [ObservableProperty]
    private string? _filePath;

    [ObservableProperty]
    private string? _revision;

    [ObservableProperty]
    private BlameRowViewModel? _selectedRow;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNotice))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNotice))]
    private string? _notice;

    [ObservableProperty]
    private bool _useLineRange;

    [ObservableProperty]
    private int _rangeStart = 1;

    [ObservableProperty]
    private int _rangeEnd = 200;

    public RangeObservableCollection<BlameRowViewModel> Rows { get; } = new();
    public ILocalizationService Localization { get; }

    public BlameViewModel(
        IGitQueryService queries,
        IRepositoryOperationScheduler scheduler,
        IShellService shell,
        ILocalizationService localization,
        WindowLayoutState layout)
    {
        _queries = queries;
        _scheduler = scheduler;
        _shell = shell;
        _layout = layout;
        Localization = localization;
        // Forwards layout changes so bindings to IsContentMaximized update; a null property name
        // means all properties changed, so it is forwarded too.
        _layout.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is null or nameof(WindowLayoutState.IsContentMaximized))
                OnPropertyChanged(nameof(IsContentMaximized));
        };
    }

    public bool IsContentMaximized => _layout.IsContentMaximized;
    public ICommand ToggleContentMaximizedCommand => _layout.ToggleContentMaximizedCommand;
    public bool CanGoBack => _history.Count > 0;
    public bool CanShowHistory => !string.IsNullOrEmpty(FilePath);
    public event EventHandler<string>? HistoryRequested;

    /// <summary>Raised with the selected line's commit, to show it in the history.</summary>
    public event EventHandler<CommitInfo>? CommitRequested;

    public string Title => string.IsNullOrEmpty(FilePath)
        ? Localization.Get("BlameNoFile")
        : Localization.Format("BlameTitle", FilePath);

    public bool ShowNotice => !IsLoading && !string.IsNullOrEmpty(Notice);

    public async Task LoadAsync(string repositoryPath, string filePath, string? revision, int? scrollToLine = null)
    {
        // Save the current view before replacing it, so GoBack can return to it. The first load
        // has no view to save. Views saved from another repository are dropped.
        if (RepositoryPath is not null && !string.Equals(RepositoryPath, repositoryPath, PathUtilities.PathComparison))
            _history.Clear();
        else if (!string.IsNullOrEmpty(FilePath) && RepositoryPath is not null)
            _history.Push((FilePath!, Revision));

        RepositoryPath = repositoryPath;
        FilePath = filePath;
        Revision = revision;
        Rows.Clear();
        SelectedRow = null;
        Notice = null;

        // These properties are computed rather than stored, so their change notifications are
        // raised by hand after the fields are set.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanShowHistory));
        ShowHistoryCommand.NotifyCanExecuteChanged();

        await ReloadAsync();

        // Selects the requested line only if no other load changed the view during the await. For
        // example, a second LoadAsync for another file would leave FilePath different, and
        // selection is skipped. If no row has that line number, the current selection stays.
        if (scrollToLine is { } line &&
            string.Equals(RepositoryPath, repositoryPath, PathUtilities.PathComparison) &&
            string.Equals(FilePath, filePath, StringComparison.Ordinal) &&
            Revision == revision)
        {
            SelectedRow = Rows.FirstOrDefault(r => r.LineNumber == line) ?? SelectedRow;
        }
    }

    [RelayCommand]
    private async Task ReloadAsync()
    {
        // Without a repository or file there is nothing to blame, so the no-file notice is shown
        // and no query runs.
        if (string.IsNullOrEmpty(RepositoryPath) || string.IsNullOrEmpty(FilePath))
        {
            Rows.Clear();
            SelectedRow = null;
            Notice = Localization.Get("BlameNoFile");
            return;
        }

        // Cancelling the earlier load means only one query's results can reach Rows.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;
        var generation = ++_loadGeneration;

        try
        {
            IsLoading = true;
            Notice = null;
            // Repository and file are captured before the await, so the query keeps using them
            // even if the properties change while it waits.
            var repositoryPath = RepositoryPath;
            var filePath = FilePath;
            var result = await _scheduler.RunAsync(
                repositoryPath!,
                GitWorkKind.LocalRead,
                token => _queries.GetBlameAsync(repositoryPath!, filePath!, Revision,
                    token,
                    UseLineRange ? RangeStart : null,
                    UseLineRange ? RangeEnd : null),
                cancellation.Token);
            // Drops the result if another reload started while this one awaited.
            if (generation != _loadGeneration || !ReferenceEquals(_loadCancellation, cancellation) || cancellation.IsCancellationRequested) return;

            string? previousCommit = null;
            var rows = new List<BlameRowViewModel>(result.Lines.Length);
            foreach (var line in result.Lines)
            {
                rows.Add(new BlameRowViewModel
                {
                    Line = line,
                    IsGroupStart = line.CommitId != previousCommit
                });
                previousCommit = line.CommitId;
            }

            Rows.Clear();
            Rows.AddRange(rows);
            if (Rows.Count == 0)
                Notice = Localization.Get("DiffNoChanges");
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // Only the latest load reports its error as the notice.
            if (generation == _loadGeneration && ReferenceEquals(_loadCancellation, cancellation))
                Notice = ex.Message;
        }
        finally
        {
            // Only the load that still owns the source clears it and the loading flag; a newer
            // reload has already disposed the older source and will clear the flag itself.
            if (generation == _loadGeneration && ReferenceEquals(_loadCancellation, cancellation))
            {
                _loadCancellation = null;
                IsLoading = false;
                cancellation.Dispose();
            }
        }
    }

    [RelayCommand]
    private async Task BlameParentAsync()
    {
        if (SelectedRow is not { } selected ||
            string.IsNullOrEmpty(RepositoryPath))
            return;

        // Uses the line's original path when present, so renamed files are followed. The commit id
        // plus "^" is git's notation for that commit's first parent.
        var path = selected.Line.OriginalPath ?? FilePath;
        if (path is null) return;
        await LoadAsync(RepositoryPath, path, selected.Line.CommitId + "^");
    }

    [RelayCommand]
    private async Task GoBackAsync()
    {
        // Sets the fields directly instead of calling LoadAsync, so the view being left is not
        // pushed back onto the stack.
        if (_history.Count == 0) return;
        var previous = _history.Pop();
        FilePath = previous.FilePath;
        Revision = previous.Revision;
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(CanGoBack));
        await ReloadAsync();
    }

    [RelayCommand]
    private async Task CopyCommitIdAsync()
    {
        if (SelectedRow is not null)
            await _shell.CopyTextAsync(SelectedRow.Line.CommitId);
    }

    [RelayCommand]
    private void ShowCommit()
    {
        if (SelectedRow is { Line: var line })
            CommitRequested?.Invoke(this, new CommitInfo { Id = line.CommitId, Summary = line.Summary, AuthorName = line.AuthorName ?? string.Empty, AuthorWhen = line.AuthorWhen ?? default });
    }

    /// <summary>
    /// LoadAsync calls NotifyCanExecuteChanged on this command after FilePath changes, so its
    /// enabled state follows CanShowHistory.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanShowHistory))]
    private void ShowHistory()
    {
        if (!string.IsNullOrEmpty(FilePath))
            HistoryRequested?.Invoke(this, FilePath);
    }
}
