/*
 * Part of the commit-changes view model: it handles amend mode, commit templates and the GPG-sign
 * default, and starts the commit command. Amend work runs in two async stages.
 * RefreshAmendPreviewAsync asks the operations service which HEAD commits would be rewritten.
 * LoadAmendBaselineAsync reuses those previews to diff each work tree against HEAD's first parent,
 * then calls Rebuild. Each async loader records _scopeGeneration and its own
 * CancellationTokenSource before awaiting, and afterwards drops its result if either has changed,
 * so a late reply never lands on a newer scope.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.App.ViewModels;

public sealed partial class ChangesViewModel : ObservableObject
{
    /// <summary>
    /// Baseline revision used when HEAD has no first parent, and returned for repositories whose
    /// baseline could not be read.
    /// </summary>
    private const string EmptyTreeRevision = "4b825dc642cb6eb9a060e54bf8d69288fbee4904";

    /// <summary>
    /// Owned by the current LoadAmendBaselineAsync run; CancelAmendBaseline and the test hooks
    /// cancel and dispose it.
    /// </summary>
    private CancellationTokenSource? _amendBaselineCts;
    private readonly StagingService _staging;
    private readonly RepositoryOperationsService _operations;
    private readonly IGitQueryService _queries;
    private readonly IGitHistoryService _history;
    private readonly OperationCoordinator _coordinator;
    private readonly IDialogService _dialogs;
    private readonly IRepositoryMetadataSnapshotCache _metadata;
    private readonly ISettingsStore _settings;
    private readonly WindowLayoutState _layout;
    private readonly IDiffToolLauncher _diffToolLauncher;
    private readonly IShellService _shell;
    private readonly ITargetedRefresh _targeted;
    private readonly IRebaseSessionGuard _rebaseGuard;
    private CancellationTokenSource? _diffCancellation;
    private CancellationTokenSource? _amendCancellation;
    private CancellationTokenSource? _lineStatsCts;
    /// <summary>
    /// Snapshot taken by each async loader before awaiting; if it differs afterwards, the result
    /// belongs to an old scope and is discarded.
    /// </summary>
    private long _scopeGeneration;
    private bool _hasPreAmendUiSnapshot;
    private Dictionary<string, Dictionary<string, bool>>? _preAmendInclusion;
    private bool _applyHeadInclusion;
    private Dictionary<string, Dictionary<string, bool>>? _pendingInclusionRestore;

    [ObservableProperty]
    private FileChangeViewModel? _selectedChange;

    [ObservableProperty]
    private bool _amend;

    [ObservableProperty]
    private bool _keepOriginalMessages;

    [ObservableProperty]
    private bool _signOff;

    [ObservableProperty]
    private bool _allowEmpty;

    [ObservableProperty]
    private bool _noVerify;

    [ObservableProperty]
    private bool _gpgSign;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAmendWarning))]
    private bool _isInspectingAmend;

    [ObservableProperty]
    private bool _showFileList;

    [ObservableProperty]
    private double _fileListWidth;

    public const double FileListSplitterWidth = 4;
    public const double FileListMinWidth = 240;
    public const double FileListMaxFallbackWidth = 440;
    private double _fileListAvailableWidth;
    private bool _suppressSelectionChange;

    private async Task RefreshAmendPreviewAsync()
    {
        // Captured before the previous inspection is cancelled, so the staleness checks below
        // compare against the scope that started this run.
        var generation = _scopeGeneration;
        _amendCancellation?.Cancel();
        _amendCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _amendCancellation = cancellation;
        // Repositories shown in groups take priority; the scope's targets are used only when no
        // group exists.
        var targets = Groups.Select(g => g.Repository.ToTarget()).ToList();
        if (targets.Count == 0)
        {
            targets = _scope.Targets.ToList();
        }
        // With nothing to inspect, the preview and warning are cleared, but only if this run is
        // still the current inspection.
        if (targets.Count == 0)
        {
            if (IsCurrentAmendInspection(cancellation, generation))
            {
                AmendPreview.Clear();
                AmendWarningText = string.Empty;
                OnPropertyChanged(nameof(ShowAmendWarning));
                OnPropertyChanged(nameof(HasPublishedAmendTarget));
                EndAmendInspection(cancellation, generation);
            }
            return;
        }
        IsInspectingAmend = true;
        try
        {
            var previews = await _operations.InspectAmendAsync(targets, cancellation.Token);
            // Results are also dropped if amend mode was switched off while the inspection ran.
            // This return skips the two notifications at the end of the method.
            if (!IsCurrentAmendInspection(cancellation, generation) || !Amend)
            {
                return;
            }

            AmendPreview.Clear();
            AmendPreview.AddRange(previews);

            // A baseline load failure overrides the normal warning. Otherwise, for three previews
            // with one published, the text is AmendPublishedWarning(1, 3); with none published it
            // is AmendMultiRepoWarning(3, names).
            if (_amendBaselineError.Count > 0)
            {
                AmendWarningText = Localization.Get("AmendInspectFailed");
            }
            else
            {
                var published = previews.Count(i => i.IsPublished);
                var names = string.Join(", ", previews.Select(i => i.RepositoryName));
                AmendWarningText = published > 0
                ? Localization.Format("AmendPublishedWarning", published, previews.Count)
                : Localization.Format("AmendMultiRepoWarning", previews.Count, names);
            }
            // With one repository, exactly one error-free preview and a non-blank HEAD message,
            // that message replaces the editor text unless KeepOriginalMessages is set.
            if (_scope.IsSingleRepository && !KeepOriginalMessages && previews != null && previews.Count == 1)
            {
                var preview = previews[0];
                if (preview != null && preview.Error == null && !string.IsNullOrWhiteSpace(preview.FullMessage))
                {
                    CommitMessage = preview.FullMessage;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (IsCurrentAmendInspection(cancellation, generation))
            {
                AmendWarningText = Localization.Get("AmendInspectFailed");
            }
        }
        finally
        {
            EndAmendInspection(cancellation, generation);
        }
        // Reached after success, cancellation or failure, so the bindings see the final warning
        // state.
        OnPropertyChanged(nameof(ShowAmendWarning));
        OnPropertyChanged(nameof(HasPublishedAmendTarget));
    }

    private async Task LoadCommitTemplateAsync()
    {
        // A template is loaded only into an empty editor and only for a single-repository scope.
        if (!string.IsNullOrWhiteSpace(CommitMessage) || !_scope.IsSingleRepository)
        {
            return;
        }
        var generation = _scopeGeneration;
        var repository = _scope.SingleRepository;
        if (repository == null)
        {
            return;
        }
        try
        {
            var template = await _queries.GetConfigValueAsync(repository.RepositoryPath, "commit.template", CancellationToken.None);
            // An unset config value or a path that does not exist leaves the message untouched.
            if (string.IsNullOrWhiteSpace(template) || !File.Exists(template))
            {
                return;
            }
            var text = await File.ReadAllTextAsync(template);
            // Re-checked after both awaits: the scope, the repository and the still-empty message
            // must be unchanged, so text the user typed meanwhile is never overwritten.
            if (generation == _scopeGeneration && ReferenceEquals(repository, _scope.SingleRepository) && !string.IsNullOrWhiteSpace(text) && string.IsNullOrWhiteSpace(CommitMessage))
            {
                CommitMessage = text.TrimEnd();
            }
        }
        catch
        {
        }
    }

    private async Task LoadGpgSignDefaultAsync()
    {
        // In multi-repository scopes the first repository's config decides the default.
        var repository = _scope.SingleRepository ?? (_scope.Repositories.Count > 0 ? _scope.Repositories[0] : null);
        if (repository == null)
        {
            return;
        }

        var generation = _scopeGeneration;
        try
        {
            var value = await _queries.GetConfigValueAsync(repository.RepositoryPath, "commit.gpgsign", CancellationToken.None);
            var current = _scope.SingleRepository ?? (_scope.Repositories.Count > 0 ? _scope.Repositories[0] : null);
            if (generation == _scopeGeneration && ReferenceEquals(repository, current))
            {
                // Only a case-insensitive "true" enables signing; values such as "yes" or "1"
                // leave GpgSign false.
                GpgSign = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The field is cleared before cancelling, so a running LoadAmendBaselineAsync fails its
    /// ownership check and does not publish.
    /// </summary>
    private void CancelAmendBaseline()
    {
        var cts = _amendBaselineCts;
        _amendBaselineCts = null;
        cts?.Cancel();
        cts?.Dispose();
        _amendBaselineTracked.Clear();
        _amendBaselineRevision.Clear();
        _amendBaselineLoaded.Clear();
        _amendBaselineError.Clear();
        _amendHeadPaths.Clear();
    }

    private async Task LoadAmendBaselineAsync()
    {
        var generation = _scopeGeneration;
        _amendBaselineCts?.Cancel();
        _amendBaselineCts?.Dispose();
        var cts = new CancellationTokenSource();
        _amendBaselineCts = cts;

        try
        {
            var repositories = _scope.Repositories.ToList();
            if (repositories.Count == 0)
            {
                return;
            }

            // ToDictionary needs AmendPreview to hold at most one entry per repository path under
            // PathComparer.
            var previewByPath = AmendPreview.ToDictionary(i => i.RepositoryPath, i => i, PathUtilities.PathComparer);

            // Repositories load in parallel; each task returns a tuple of path, baseline, tracked
            // changes, head paths and error instead of throwing.
            var results = await Task.WhenAll(repositories.Select(async repo =>
            {
                try
                {
                    string baseline;
                    IReadOnlyList<string> headPaths;
                    // An error-free preview supplies the parent and head paths, which saves a HEAD
                    // query.
                    if (previewByPath.TryGetValue(repo.RepositoryPath, out var preview) && preview.Error == null)
                    {
                        baseline = string.IsNullOrEmpty(preview.FirstParentId) ? EmptyTreeRevision : preview.FirstParentId!;
                        headPaths = preview.HeadPaths;
                    }
                    else
                    {
                        var details = await _queries.GetCommitDetailsAsync(repo.RepositoryPath, "HEAD", cts.Token);
                        if (details == null)
                        {
                            return (repo.RepositoryPath, EmptyTreeRevision, Array.Empty<FileChange>(), Array.Empty<string>(), "Could not read HEAD.");
                        }
                        var firstParent = details.Commit.ParentIds.FirstOrDefault();
                        baseline = string.IsNullOrEmpty(firstParent) ? EmptyTreeRevision : firstParent;
                        headPaths = HeadPathsFromDetails(details);
                    }

                    // Tracked changes are computed against the parent rather than HEAD, so they
                    // include both HEAD's changes and current work-tree edits.
                    var tracked = await _queries.GetWorkTreeChangesAsync(repo.RepositoryPath, baseline, cts.Token);
                    return (repo.RepositoryPath, baseline, tracked, headPaths, (string?)null);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so Task.WhenAll faults and the outer catch ends the
                    // load without publishing anything.
                    throw;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    return (repo.RepositoryPath, EmptyTreeRevision, Array.Empty<FileChange>(), Array.Empty<string>(), ex.Message);
                }
            }));

            // Results are published only if this run is not cancelled, the scope is unchanged and
            // this token source is still the active one.
            if (cts.IsCancellationRequested || generation != _scopeGeneration || !ReferenceEquals(_amendBaselineCts, cts))
            {
                return;
            }

            // All five collections are replaced together. A repository lands either in the error
            // map or in the success maps, never both.
            _amendBaselineTracked.Clear();
            _amendBaselineRevision.Clear();
            _amendBaselineLoaded.Clear();
            _amendBaselineError.Clear();
            _amendHeadPaths.Clear();
            var hadFailures = false;
            foreach (var (path, baseline, tracked, headPaths, error) in results)
            {
                if (error != null)
                {
                    _amendBaselineError[path] = error;
                    hadFailures = true;
                    continue;
                }

                _amendBaselineTracked[path] = tracked;
                _amendBaselineRevision[path] = baseline;
                _amendBaselineLoaded.Add(path);
                _amendHeadPaths[path] = new HashSet<string>(headPaths, StringComparer.Ordinal);
            }

            if (hadFailures)
            {
                AmendWarningText = Localization.Get("AmendInspectFailed");
                OnPropertyChanged(nameof(ShowAmendWarning));
            }

            // Rebuild runs after the maps are filled, so the file list reflects the new baselines.
            Rebuild();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The field is cleared only if this run still owns it. A newer run's source is left
            // alone, and this run's source is disposed either way.
            if (ReferenceEquals(_amendBaselineCts, cts))
            {
                _amendBaselineCts = null;
                cts.Dispose();
            }
            else
            {
                cts.Dispose();
            }
        }
    }

    /// <summary>
    /// Repositories whose groups have no tracked changes are left out of the result.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<FileChange>> GetBaselineTrackedByRepository()
    {
        var result = new Dictionary<string, IReadOnlyList<FileChange>>(PathUtilities.PathComparer);
        foreach (var group in Groups)
        {
            var tracked = group.Tracked.Select(c => c.Change).ToList();
            if (tracked.Count > 0)
                result[group.Repository.RepositoryPath] = tracked;
        }
        return result;
    }

    public void SetAmendBaselineForTest(string repositoryPath, IReadOnlyList<FileChange> baselineTracked, string baselineRevision, IReadOnlyList<string>? headPaths = null)
    {
        // Cancels both background loaders so an in-flight load cannot overwrite the injected
        // baseline.
        _amendBaselineCts?.Cancel();
        _amendBaselineCts?.Dispose();
        _amendBaselineCts = null;
        CancelAmendInspection();
        _amendBaselineTracked[repositoryPath] = baselineTracked;
        _amendBaselineRevision[repositoryPath] = baselineRevision;
        _amendBaselineLoaded.Add(repositoryPath);
        _amendBaselineError.Remove(repositoryPath);
        // When no head paths are given, the baseline changes' non-empty paths stand in for them.
        var heads = headPaths ?? baselineTracked.Select(c => c.Path).Where(p => p.Length > 0).ToList();
        _amendHeadPaths[repositoryPath] = new HashSet<string>(heads, StringComparer.Ordinal);
        _applyHeadInclusion = true;
    }

    public void ClearAmendBaselineForTest()
    {
        CancelAmendBaseline();
    }

    public void SetAmendBaselineFailureForTest(string repositoryPath, string error)
    {
        // Removes the repository from every success map so it shows only as failed.
        _amendBaselineCts?.Cancel();
        _amendBaselineCts?.Dispose();
        _amendBaselineCts = null;
        _amendBaselineTracked.Remove(repositoryPath);
        _amendBaselineRevision.Remove(repositoryPath);
        _amendBaselineLoaded.Remove(repositoryPath);
        _amendHeadPaths.Remove(repositoryPath);
        _amendBaselineError[repositoryPath] = error;
        AmendWarningText = Localization.Get("AmendInspectFailed");
    }

    public bool IsAmendBaselineLoadedForTest(string repositoryPath)
    {
        return _amendBaselineLoaded.Contains(repositoryPath);
    }

    public string? GetAmendBaselineErrorForTest(string repositoryPath)
    {
        return _amendBaselineError.TryGetValue(repositoryPath, out var e) ? e : null;
    }

    public void DiscardAmendUiSnapshotForTest()
    {
        DiscardPreAmendUiSnapshot();
    }

    private static IReadOnlyList<string> HeadPathsFromDetails(CommitDetails details)
    {
        // A rename contributes both names; a.txt renamed to b.txt yields {b.txt, a.txt}. Ordinal
        // comparison and the set remove duplicates.
        if (details.Files.IsDefaultOrEmpty)
        {
            return Array.Empty<string>();
        }
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in details.Files)
        {
            if (file.Path.Length > 0) set.Add(file.Path);
            var orig = file.OriginalPath;
            if (orig != null && orig.Length > 0) set.Add(orig);
        }
        return [.. set];
    }

    /// <summary>
    /// Generates CommitCommand, whose CanExecute is bound to CanCommit. RunBusyAsync wraps the
    /// actual commit work.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCommit))]
    private Task CommitAsync()
    {
        return RunBusyAsync(CommitCoreAsync);
    }
}
