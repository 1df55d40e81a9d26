/*
 * Holds status snapshots per repository path. Refresh loads one or many, with a background flag
 * and optional per-snapshot progress. Publish stores a snapshot directly, and a separate method
 * publishes after a successful fetch. Remote-tracking data can be marked stale, and StateChanged
 * reports changes.
 */
using System.Collections.Immutable;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

public interface IRepositoryStateService
{
    RepoStatusSnapshot? TryGet(string repositoryPath);
    event EventHandler<RepositoryStateChanged>? StateChanged;
    Task<RepoStatusSnapshot> RefreshAsync(string repositoryPath, bool isBackgroundRefresh, CancellationToken cancellationToken);
    Task<ImmutableArray<RepoStatusSnapshot>> RefreshManyAsync(
        IReadOnlyList<string> repositoryPaths, bool isBackgroundRefresh, IProgress<RepoStatusSnapshot>? progress, CancellationToken cancellationToken);
    void Publish(string repositoryPath, RepoStatusSnapshot snapshot);
    void PublishAfterSuccessfulFetch(string repositoryPath, RepoStatusSnapshot snapshot);
    void MarkRemoteTrackingStale(string repositoryPath);
    void Forget(string repositoryPath);
}
