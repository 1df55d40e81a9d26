/*
 * Each public method builds git arguments and passes them to the private RunAsync, which wraps
 * them in a GitCommandRequest for the injected IGitProcessRunner. The log flag sets both Log and
 * the inverse IsBackgroundRead, and the network flag picks the network timeout. The read methods
 * turn a failed run into null, false or an empty list. The commands that change or move data
 * return the GitCommandResult for the caller to judge. Track patterns are read straight from the
 * .gitattributes file, not through git.
 */
using System.IO;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Runs the git-lfs extension (<c>git lfs ...</c>) for one repository at a time.
/// </summary>
public sealed class GitLfsService : IGitLfsService
{
    private readonly IGitProcessRunner _runner;

    public GitLfsService(IGitProcessRunner runner)
    {
        _runner = runner;
    }

    /// <summary>The first line of <c>git lfs version</c>, e.g. <c>git-lfs/3.4.1 (...)</c>.</summary>
    public async Task<string?> GetVersionAsync(CancellationToken cancellationToken)
    {
        // Runs in the temp folder because the version needs no repository.
        var result = await RunAsync(Path.GetTempPath(), ["lfs", "version"], "Read Git LFS version", false, false, cancellationToken).ConfigureAwait(false);
        return result.Succeeded ? result.Lines().FirstOrDefault() : null;
    }

    /// <summary>Whether the LFS filter is configured (<c>git lfs install</c> has run).</summary>
    public async Task<bool> IsEnabledAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        var result = await RunAsync(repositoryPath, ["config", "--get", "filter.lfs.clean"], "Read Git LFS filter", false, false, cancellationToken).ConfigureAwait(false);
        // git config --get fails when the key is unset, so an unconfigured repository gives false,
        // as does a set but blank value.
        return result.Succeeded && result.Trimmed().Length > 0;
    }

    /// <summary>The rows of the repository's root <c>.gitattributes</c> that use the LFS filter.</summary>
    public async Task<IReadOnlyList<LfsTrackPattern>> ListTrackPatternsAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        var file = Path.Combine(repositoryPath, ".gitattributes");
        if (!File.Exists(file))
        {
            return [];
        }

        var patterns = new List<LfsTrackPattern>();
        // Only the repository's root .gitattributes is read. Nested files are not consulted.
        foreach (var line in await File.ReadAllLinesAsync(file, cancellationToken).ConfigureAwait(false))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('#'))
            {
                continue;
            }

            // The first space or tab separates the pattern from its attributes, and a line with no
            // attributes is skipped.
            var split = trimmed.IndexOfAny([' ', '\t']);
            if (split < 0)
            {
                continue;
            }

            var attributes = trimmed[(split + 1)..].Trim();
            // Attributes must include the exact token "filter=lfs". "*.psd filter=lfs diff=lfs
            // -text" yields pattern "*.psd" with attributes "filter=lfs diff=lfs -text", while
            // "*.bin -filter" is skipped.
            if (attributes.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).Contains("filter=lfs"))
            {
                patterns.Add(new LfsTrackPattern { Pattern = trimmed[..split], Attributes = attributes });
            }
        }

        return patterns;
    }

    /// <summary>
    /// Parses <c>git lfs ls-files --all</c>: <c>&lt;oid&gt; &lt;*|-&gt; &lt;path&gt;</c>, where
    /// <c>*</c> means the content is in the working tree.
    /// </summary>
    public async Task<IReadOnlyList<LfsFileInfo>> ListFilesAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        var result = await RunAsync(repositoryPath, ["lfs", "ls-files", "--all"], "List Git LFS files", false, false, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            return [];
        }

        var files = new List<LfsFileInfo>();
        foreach (var line in result.Lines())
        {
            // A limit of three parts keeps spaces inside the path. "4d7a21 * assets/big file.bin"
            // gives oid "4d7a21", downloaded true and path "assets/big file.bin". Lines in any
            // other shape are dropped.
            var parts = line.Split(' ', 3);
            if (parts.Length == 3 && parts[1] is "*" or "-")
            {
                files.Add(new LfsFileInfo { Oid = parts[0], Path = parts[2], IsDownloaded = parts[1] == "*" });
            }
        }

        return files;
    }

    public Task<GitCommandResult> TrackAsync(string repositoryPath, IReadOnlyList<string> patterns, CancellationToken cancellationToken) =>
        RunAsync(repositoryPath, ["lfs", "track", .. patterns], "Track with Git LFS", true, false, cancellationToken);

    public Task<GitCommandResult> UntrackAsync(string repositoryPath, IReadOnlyList<string> patterns, CancellationToken cancellationToken) =>
        RunAsync(repositoryPath, ["lfs", "untrack", .. patterns], "Untrack from Git LFS", true, false, cancellationToken);

    public Task<GitCommandResult> PullAsync(string repositoryPath, CancellationToken cancellationToken) =>
        RunAsync(repositoryPath, ["lfs", "pull"], "Git LFS pull", true, true, cancellationToken);

    public Task<GitCommandResult> FetchAsync(string repositoryPath, string remote, CancellationToken cancellationToken)
    {
        // The remote name is validated before it reaches the command line, so an invalid name
        // throws instead of running git.
        GitValidation.ValidateRemoteName(remote).ThrowIfInvalid(nameof(remote));
        return RunAsync(repositoryPath, ["lfs", "fetch", remote], "Git LFS fetch", true, true, cancellationToken);
    }

    public Task<GitCommandResult> PruneAsync(string repositoryPath, CancellationToken cancellationToken) =>
        RunAsync(repositoryPath, ["lfs", "prune"], "Git LFS prune", true, false, cancellationToken);

    /// <summary>
    /// Listing locks asks the LFS server, so it is a logged network run even though it changes
    /// nothing.
    /// </summary>
    public Task<GitCommandResult> LocksAsync(string repositoryPath, CancellationToken cancellationToken) =>
        RunAsync(repositoryPath, ["lfs", "locks"], "List Git LFS locks", true, true, cancellationToken);

    /// <summary>
    /// Every request sets Log and IsBackgroundRead to opposite values, so a command is either
    /// logged or recorded as a quiet background read.
    /// </summary>
    private Task<GitCommandResult> RunAsync(
        string workingDirectory,
        IReadOnlyList<string> arguments,
        string label,
        bool log,
        bool network,
        CancellationToken cancellationToken) =>
        _runner.RunAsync(
            new GitCommandRequest
            {
                WorkingDirectory = workingDirectory,
                Arguments = arguments,
                IsNetworkOperation = network,
                IsBackgroundRead = !log,
                Log = log,
                Label = label,
            },
            cancellationToken);
}
