/*
 * Shows one commit's details, its changed files and the diff of the selected file. LoadAsync
 * clears earlier state and queries the commit details through the scheduler as a local read. It
 * then fills Files and selects the first file, and that selection change loads the file's diff
 * into the shared DiffViewModel. Separate cancellation sources for details and for the file diff
 * let a newer request supersede an older one, and a finishing request resets the shared field and
 * busy flags only while it is still the current one. File diffs are requested against the stored
 * repository path and commit id, so those must be set before a file is selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.ViewModels;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MultiGitGui.App.ViewModels;

public sealed partial class CommitDetailsViewModel : ObservableObject
{
    private readonly IGitQueryService _queries;
    private readonly IRepositoryOperationScheduler _scheduler;
    /// <summary>
    /// Holds the source of the latest details load, or null when none is running. An older load
    /// compares it by reference to tell that it has been superseded.
    /// </summary>
    private CancellationTokenSource? _detailsCancellation;
    private CancellationTokenSource? _fileDiffCancellation;
    /// <summary>
    /// These are captured by LoadCoreAsync and read by LoadFileDiffAsync. A file diff can't be
    /// requested while either is null or empty.
    /// </summary>
    private string? _repositoryPath;
    private string? _commitId;

    public RangeObservableCollection<CommitFileChange> Files { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNoFiles))]
    private CommitDetails? _details;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNoFiles))]
    private bool _isLoading;

    [ObservableProperty]
    private CommitFileChange? _selectedFile;

    public CommitDetailsViewModel(
        IGitQueryService queries,
        IRepositoryOperationScheduler scheduler,
        DiffViewModel? diff)
    {
        _queries = queries;
        _scheduler = scheduler;
        Diff = diff;

        if (diff is not null)
        {
            // A change of context lines or whitespace handling re-runs the diff for the current
            // file with the new options. The returned task is discarded because failures are shown
            // through Diff itself.
            diff.OptionsChanged += (_, _) => _ = LoadFileDiffAsync(SelectedFile);
        }
    }

    public DiffViewModel? Diff { get; }

    /// <summary>Empty message shown only once the load finishes with zero files (never flashes on select).</summary>
    public bool ShowNoFiles => !IsLoading && Files.Count == 0;

    public Task LoadAsync(string repositoryPath, string commitId)
        => LoadCoreAsync(repositoryPath, commitId);

    public void Clear()
    {
        // Cancelling lets any in-flight load drop its result rather than fill the cleared view.
        _detailsCancellation?.Cancel();
        _fileDiffCancellation?.Cancel();
        _repositoryPath = null;
        _commitId = null;
        SelectedFile = null;
        Files.Clear();
        Details = null;
        Diff?.Clear();
        IsLoading = false;
        // Files changes don't raise ShowNoFiles, so it is raised by hand here and after every
        // change to Files below.
        OnPropertyChanged(nameof(ShowNoFiles));
    }

    private async Task LoadCoreAsync(string repositoryPath, string commitId)
    {
        _detailsCancellation?.Cancel();
        _detailsCancellation?.Dispose();
        _fileDiffCancellation?.Cancel();
        // If a file was selected, clearing it runs OnSelectedFileChanged(null), which stops any
        // running diff and resets Diff.IsBusy.
        SelectedFile = null;
        Files.Clear();
        Details = null;
        Diff?.Clear();
        OnPropertyChanged(nameof(ShowNoFiles));
        _repositoryPath = repositoryPath;
        _commitId = commitId;
        // With an empty path or commit id, the view stays cleared and no query runs.
        if (string.IsNullOrEmpty(repositoryPath) || string.IsNullOrEmpty(commitId))
        {
            _detailsCancellation = null;
            IsLoading = false;
            return;
        }

        var cancellation = new CancellationTokenSource();
        _detailsCancellation = cancellation;
        IsLoading = true;
        try
        {
        var details = await _scheduler.RunAsync(
            repositoryPath,
            GitWorkKind.LocalRead,
            token => _queries.GetCommitDetailsAsync(repositoryPath, commitId, token),
            cancellation.Token);
        // A load that was superseded while awaiting returns without touching the UI, and so does a
        // null result. The finally block still runs.
        if (cancellation.IsCancellationRequested || details is null) return;

        Details = details;
        Files.AddRange(details.Files);
        OnPropertyChanged(nameof(ShowNoFiles));

        if (!string.IsNullOrEmpty(details.DiffNotice))
        {
            Diff?.ShowNotice(details.DiffNotice);
        }
        else
        {
            // Selecting the first file starts its diff load. When a notice exists, no file is
            // selected, so the notice isn't replaced by a diff.
            SelectedFile = Files.FirstOrDefault();
        }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Diff?.ShowNotice(exception.Message);
        }
        finally
        {
            // Only the current load may turn off IsLoading. Otherwise an old load that finishes
            // late would hide the spinner of a newer one.
            if (ReferenceEquals(_detailsCancellation, cancellation))
            {
                IsLoading = false;
                _detailsCancellation = null;
            }

            cancellation.Dispose();
        }
    }

    partial void OnSelectedFileChanged(CommitFileChange? value) => _ = LoadFileDiffAsync(value);

    private async Task LoadFileDiffAsync(CommitFileChange? file)
    {
        _fileDiffCancellation?.Cancel();
        _fileDiffCancellation?.Dispose();
        // There is nothing to diff without a file, a DiffViewModel or a loaded commit. In that
        // case the previous diff's busy state is just cleared.
        if (file is null || Diff is null || string.IsNullOrEmpty(_repositoryPath) || string.IsNullOrEmpty(_commitId))
        {
            if (Diff is not null) Diff.IsBusy = false;
            _fileDiffCancellation = null;
            return;
        }

        // Copies are taken so the request and the load context use the commit that was current
        // when this diff started.
        var repositoryPath = _repositoryPath;
        var commitId = _commitId;
        var cancellation = new CancellationTokenSource();
        _fileDiffCancellation = cancellation;
        try
        {
            Diff.IsBusy = true;
            var document = await _scheduler.RunAsync(
                repositoryPath,
                GitWorkKind.LocalRead,
                token => _queries.GetDiffAsync(
                    repositoryPath,
                    new DiffRequest
                    {
                        Scope = DiffScope.Commit,
                        ToRevision = commitId,
                        Paths = [file.Path],
                        ContextLines = Diff.ContextLines,
                        IgnoreWhitespace = Diff.IgnoreWhitespace
                    },
                    token),
                cancellation.Token);
            // The scheduler may return normally after cancellation. A superseded diff must not
            // overwrite the newer one, so the token is checked again here.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            Diff.Show(document, new DiffLoadContext
            {
                RepositoryPath = repositoryPath,
                Scope = DiffScope.Commit,
                CommitId = commitId
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Errors arriving after cancellation come from a superseded request and are ignored.
            if (!cancellation.IsCancellationRequested) Diff.ShowNotice(exception.Message);
        }
        finally
        {
            if (ReferenceEquals(_fileDiffCancellation, cancellation))
            {
                Diff.IsBusy = false;
                _fileDiffCancellation = null;
            }

            cancellation.Dispose();
        }
    }
}
