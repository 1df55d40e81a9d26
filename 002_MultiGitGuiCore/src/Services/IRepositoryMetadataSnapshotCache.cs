/*
 * Caches typed metadata snapshots per repository path and field. Readers use TryGet or
 * GetOrRefreshAsync, which takes a loader delegate. Writers publish values, invalidate fields or
 * mark them stale, and forget a repository. A per-field generation number can also be read.
 */
namespace MultiGitGui.Core.Services;

public enum RepositoryMetadataField
{
    Remotes,
    Branches,
    Stashes,
    SparseState,
    RecentCommits,
    InitDefaultBranch
}

public interface IRepositoryMetadataSnapshotCache
{
    RepositoryMetadataSnapshot<T>? TryGet<T>(string repositoryPath, RepositoryMetadataField field);
    Task<RepositoryMetadataSnapshot<T>> GetOrRefreshAsync<T>(string repositoryPath, RepositoryMetadataField field, Func<CancellationToken, Task<T>> load, CancellationToken cancellationToken);
    void Publish<T>(string repositoryPath, RepositoryMetadataField field, T value);
    void Invalidate(string repositoryPath, params RepositoryMetadataField[] fields);
    void MarkStale(string repositoryPath, RepositoryMetadataField field);
    void Forget(string repositoryPath);
    long GetGeneration(string repositoryPath, RepositoryMetadataField field);
}
