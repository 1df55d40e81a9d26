/*
 * Backs the fetch dialog for a batch of repositories. When shown, it runs a background task from
 * the base class that reads each target's remotes through the metadata snapshot cache, merges
 * their names into Remotes and may preselect one. Accept then closes the dialog with a
 * FetchRequest built from the bound options.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class FetchDialogViewModel : AsyncGitDialogViewModelBase<FetchRequest>
{
    private readonly IRepositoryMetadataSnapshotCache metadata;
    private readonly IGitQueryService queries;
    /// <summary>
    /// Repositories the dialog acts on; their order also decides how snapshot results are matched
    /// back to repositories in OnShownAsync.
    /// </summary>
    private readonly IReadOnlyList<BatchTarget> targets;

    public FetchDialogViewModel(
        IRepositoryMetadataSnapshotCache metadata,
        IGitQueryService queries,
        IReadOnlyList<BatchTarget> targets,
        string defaultRemote,
        ILocalizationService localization,
        IDialogService dialogs)
        : base(localization, dialogs)
    {
        this.metadata = metadata;
        this.queries = queries;
        this.targets = targets;
        Remotes = [];
        // Assigning the backing fields directly sets the starting options without raising change
        // notifications or running OnRemoteChanged; recurse stays off.
        remote = defaultRemote;
        allRemotes = true;
        prune = true;
        tags = true;
    }

    public RangeObservableCollection<string> Remotes { get; }

    public override async Task OnShownAsync(CancellationToken cancellationToken)
    {
        await RunBackgroundAsync(async token =>
        {
            var progress = BeginWork(targets.Count);
            // The ordinal sorted set drops remotes shared by several repositories and orders the
            // rest by code point, so "Upstream" sorts before "origin".
            var names = new SortedSet<string>(StringComparer.Ordinal);
            // Each target's remotes come from the cache entry for its path, with GetRemotesAsync
            // for that path supplied as the query the cache can run.
            var snapshots = await ParallelWork.MapAsync(
                targets,
                8,
                (target, innerToken) => metadata.GetOrRefreshAsync(
                    target.RepositoryPath,
                    RepositoryMetadataField.Remotes,
                    innerToken2 => queries.GetRemotesAsync(target.RepositoryPath, innerToken2),
                    innerToken),
                token);
            // Snapshots are read by the same index as targets, so this relies on MapAsync
            // returning results in input order; progress is reported once per repository.
            for (var index = 0; index < targets.Count; index++)
            {
                foreach (var remote in snapshots[index].Value)
                {
                    names.Add(remote.Name);
                }

                var target = targets[index];
                progress.Report(new RepositoryWorkUpdate(target.RepositoryPath, target.RepositoryName));
            }

            // Only names not yet listed are appended, so showing the dialog again never duplicates
            // entries and never removes a remote.
            foreach (var name in names.Where(name => !Remotes.Contains(name, StringComparer.Ordinal)))
            {
                Remotes.Add(name);
            }
            // Preselection happens only while InputVersion is zero and Remote is not among the
            // gathered names; for example "main" with remotes {"upstream","origin"} becomes
            // "origin".
            if (InputVersion == 0 && names.Count > 0 && !names.Contains(Remote, StringComparer.Ordinal))
            {
                Remote = names.First();
            }
        });
    }

    [ObservableProperty]
    private string remote;

    [ObservableProperty]
    private bool allRemotes;

    [ObservableProperty]
    private bool prune;

    [ObservableProperty]
    private bool tags;

    [ObservableProperty]
    private bool recurse;

    [RelayCommand]
    private void Accept()
        => Close(new FetchRequest
        {
            Remote = AllRemotes ? null : Remote.Trim(),
            AllRemotes = AllRemotes,
            Prune = Prune,
            Tags = Tags,
            Recurse = Recurse
        });

    /// <summary>
    /// Runs from the generated Remote setter; only changes made while IsRefreshing is true are
    /// passed to MarkEdited.
    /// </summary>
    partial void OnRemoteChanged(string value)
    {
        if (IsRefreshing)
        {
            MarkEdited();
        }
    }
}
