using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Ui.Services;
using MultiGitGui.Ui.ViewModels;

namespace MultiGitGui.App.Services;

/// <summary>
/// Read side of the image/binary diff panes.
///
/// Revisions are read through the <see cref="IGitHistoryService"/> blob
/// reader; working-tree sides are read from disk inside the repository root.
/// </summary>
public sealed class GitDiffMediaSource : IDiffMediaSource
{
    private IGitHistoryService history;

    public GitDiffMediaSource(IGitHistoryService history)
    {
        this.history = history;
    }

    /// <summary>
    /// Returns one side's bytes, or null when that side has no content. Commit scope with an empty
    /// or missing commit id falls through to the HEAD versus working-tree default.
    /// </summary>
    public async Task<byte[]?> ReadSideAsync(
        DiffLoadContext context,
        string path,
        bool oldSide,
        CancellationToken cancellationToken)
    {
        // Resolve the revision per diff mode:
        //   Commit: old = "<commit>^", new = "<commit>"
        //   Staged: old = HEAD,        new = the index (":0")
        //   WorkingTree / HeadToWorkingTree:
        //           old = the index, else HEAD; new = the working tree (filesystem)
        //   Anything else:
        //           old = HEAD,        new = the working tree (filesystem)
        if (context.Scope == DiffScope.Commit &&
            context.CommitId is { Length: > 0 } commitId)
        {
            // Example: commit abc123 reads abc123^, its first parent, for the old side and abc123
            // for the new side.
            string revision = oldSide ? commitId + "^" : commitId;
            return await this.history.ReadBlobAsync(
                context.RepositoryPath, revision, path, cancellationToken);
        }

        if (context.Scope == DiffScope.Staged)
        {
            return oldSide
                ? await this.history.ReadBlobAsync(context.RepositoryPath, "HEAD", path, cancellationToken)
                : await this.history.ReadBlobAsync(context.RepositoryPath, ":0", path, cancellationToken);
        }

        if (context.Scope is DiffScope.WorkingTree or DiffScope.HeadToWorkingTree)
        {
            if (oldSide)
            {
                // Prefer the index (:0 includes staged deletions), else HEAD.
                byte[]? index = await this.history.ReadBlobAsync(
                    context.RepositoryPath, ":0", path, cancellationToken);
                if (index is not null)
                {
                    return index;
                }

                return await this.history.ReadBlobAsync(
                    context.RepositoryPath, "HEAD", path, cancellationToken);
            }

            return await ReadWorkingTreeAsync(context.RepositoryPath, path, cancellationToken);
        }

        return oldSide
            ? await this.history.ReadBlobAsync(context.RepositoryPath, "HEAD", path, cancellationToken)
            : await ReadWorkingTreeAsync(context.RepositoryPath, path, cancellationToken);
    }

    /// <summary>
    /// Returns null when the path resolves outside the root prefix, when the file is missing, or on
    /// an I/O, access or argument error.
    /// </summary>
    private static async Task<byte[]?> ReadWorkingTreeAsync(
        string repositoryPath,
        string path,
        CancellationToken cancellationToken)
    {
        try
        {
            // Both paths are normalized first, so .. segments resolve before the prefix test.
            // Example: root C:\r with path ..\x gives C:\x, which is rejected.
            string rootFull = Path.GetFullPath(repositoryPath);
            string full = Path.GetFullPath(Path.Combine(repositoryPath, path));
            if (!full.StartsWith(rootFull, PathUtilities.PathComparison))
            {
                return null;
            }

            if (!File.Exists(full))
            {
                return null;
            }

            return await File.ReadAllBytesAsync(full, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
        {
            return null;
        }
    }
}
