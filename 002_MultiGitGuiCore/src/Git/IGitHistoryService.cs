/*
 * Read-only history access: a commit log shaped by a LogQuery, raw blob bytes at a revision and
 * path, and the path list of a revision's tree.
 */
using System.Collections.Immutable;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Git;

public interface IGitHistoryService
{
    Task<ImmutableArray<CommitInfo>> GetLogAsync(string repositoryPath, string repositoryName,
        LogQuery query, CancellationToken cancellationToken);

    Task<byte[]> ReadBlobAsync(string repositoryPath, string revision, string path,
        CancellationToken cancellationToken);

    Task<ImmutableArray<string>> ListTreeAsync(string repositoryPath, string revision,
        CancellationToken cancellationToken);
}
