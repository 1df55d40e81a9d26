/*
 * Wraps Git LFS per repository, except GetVersionAsync, which takes no path and returns a nullable
 * string. Queries return parsed lists or a flag, while the track, untrack, pull, fetch, prune and
 * locks commands return a raw GitCommandResult.
 */
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Git;

public interface IGitLfsService
{
    Task<string?> GetVersionAsync(CancellationToken cancellationToken);

    Task<bool> IsEnabledAsync(string repositoryPath, CancellationToken cancellationToken);

    Task<IReadOnlyList<LfsTrackPattern>> ListTrackPatternsAsync(string repositoryPath, CancellationToken cancellationToken);

    Task<IReadOnlyList<LfsFileInfo>> ListFilesAsync(string repositoryPath, CancellationToken cancellationToken);

    Task<GitCommandResult> TrackAsync(string repositoryPath, IReadOnlyList<string> patterns, CancellationToken cancellationToken);
    Task<GitCommandResult> UntrackAsync(string repositoryPath, IReadOnlyList<string> patterns, CancellationToken cancellationToken);

    Task<GitCommandResult> PullAsync(string repositoryPath, CancellationToken cancellationToken);
    /// <summary>
    /// Only FetchAsync names a remote; PullAsync takes none.
    /// </summary>
    Task<GitCommandResult> FetchAsync(string repositoryPath, string remote, CancellationToken cancellationToken);
    Task<GitCommandResult> PruneAsync(string repositoryPath, CancellationToken cancellationToken);
    Task<GitCommandResult> LocksAsync(string repositoryPath, CancellationToken cancellationToken);
}
