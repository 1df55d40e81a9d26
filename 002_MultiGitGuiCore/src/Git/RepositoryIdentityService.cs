using System.Collections.Concurrent;
using System.IO;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Finds which repository a path belongs to (<c>git rev-parse</c>) and caches the answer per
/// normalized path. A path git does not accept yields an invalid identity carrying git's message.
/// </summary>
public sealed class RepositoryIdentityService : IRepositoryIdentityService
{
    private readonly IGitProcessRunner _runner;
    /// <summary>
    /// Keys are normalized and compared with PathComparer, so two spellings of one folder share a
    /// single entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, RepositoryIdentity> _cache = new(PathUtilities.PathComparer);

    public RepositoryIdentityService(IGitProcessRunner runner)
    {
        _runner = runner;
    }

    public async Task<RepositoryIdentity?> GetAsync(string path, CancellationToken cancellationToken)
    {
        var key = PathUtilities.Normalize(path);
        // Two calls for the same uncached path can both run git. The later write replaces the
        // earlier one.
        if (_cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var identity = await ResolveAsync(key, cancellationToken).ConfigureAwait(false);
        // Failures are not cached: the folder may become a repository later.
        if (identity.IsValid)
        {
            _cache[key] = identity;
        }

        return identity;
    }

    /// <summary>
    /// This uses the same normalization as GetAsync, so it removes the same key.
    /// </summary>
    public void Invalidate(string path) => _cache.TryRemove(PathUtilities.Normalize(path), out _);

    public void InvalidateAll() => _cache.Clear();

    private async Task<RepositoryIdentity> ResolveAsync(string path, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(path))
        {
            return RepositoryIdentity.Invalid(path, "The folder does not exist.");
        }

        // One rev-parse prints the three answers, one per line, in argument order.
        var dirs = await RevParseAsync(path, ["--is-bare-repository", "--absolute-git-dir", "--git-common-dir"], cancellationToken).ConfigureAwait(false);
        if (!dirs.Succeeded)
        {
            return RepositoryIdentity.Invalid(path, dirs.FailureSummary);
        }

        var lines = dirs.Lines();
        // Fewer than three lines cannot be indexed below, so the identity is invalid.
        if (lines.Length < 3)
        {
            return RepositoryIdentity.Invalid(path, "git rev-parse gave no repository paths.");
        }

        var isBare = lines[0] == "true";
        var gitDir = PathUtilities.Normalize(lines[1]);
        // --git-common-dir may be relative to the folder git ran in.
        var commonDir = PathUtilities.Normalize(Path.IsPathRooted(lines[2]) ? lines[2] : Path.Combine(path, lines[2]));
        // A bare repository has no work tree, so its git dir stands in as the root.
        var workTree = gitDir;
        if (!isBare)
        {
            // --show-toplevel runs only for non-bare repositories, because a bare one has no top
            // level to show.
            var top = await RevParseAsync(path, ["--show-toplevel"], cancellationToken).ConfigureAwait(false);
            if (!top.Succeeded)
            {
                return RepositoryIdentity.Invalid(path, top.FailureSummary);
            }

            workTree = PathUtilities.Normalize(top.Trimmed());
        }

        return new RepositoryIdentity
        {
            InputPath = path,
            WorkTreeRoot = workTree,
            GitDir = gitDir,
            GitCommonDir = commonDir,
            IsBare = isBare,
        };
    }

    private Task<GitCommandResult> RevParseAsync(string path, string[] arguments, CancellationToken cancellationToken) =>
        _runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = path,
                Arguments = ["rev-parse", .. arguments],
                IsBackgroundRead = true,
                Log = false,
                Label = "Identify repository",
            },
            cancellationToken);
}
