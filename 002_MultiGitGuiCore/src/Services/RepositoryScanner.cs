using System.Collections.Immutable;
using System.IO;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Core.Services;

/// <summary>Progress report while a scan is running.</summary>
public sealed record ScanProgress(int DirectoriesVisited, int RepositoriesFound, string? CurrentDirectory);

/// <summary>The outcome of a completed scan.</summary>
public sealed record ScanOutcome
{
    public ImmutableArray<DiscoveredRepository> Repositories { get; init; } = ImmutableArray<DiscoveredRepository>.Empty;
    public int DirectoriesVisited { get; init; }
    public bool HitVisitLimit { get; init; }
    public bool HitDepthLimit { get; init; }
    public ImmutableArray<string> Warnings { get; init; } = ImmutableArray<string>.Empty;
    public bool WasCanceled { get; init; }
}

/// <summary>
/// Recursive filesystem scan for git repositories.
/// <para>
/// About symbolic links: a link is only followed when <see cref="ScanOptions.FollowSymbolicLinks"/>
/// is turned on, and then every link target is checked against real paths already visited, so a
/// link that points back into the tree (a cycle, bounded or not) can never make the scan run
/// forever. Turning the option off closes the question entirely.
/// </para>
/// </summary>
public sealed class RepositoryScanner : IRepositoryScanner
{
    /// <summary>Runs <see cref="Scan"/> on a worker thread, so the calling thread is never blocked.</summary>
    public Task<ScanOutcome> ScanAsync(
        string rootDirectory,
        ScanOptions options,
        IReadOnlySet<string> alreadyTrackedPaths,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        return Task.Run(() => Scan(rootDirectory, options, alreadyTrackedPaths, progress, cancellationToken), cancellationToken);
    }

    /// <summary>Scans synchronously. Independent of git.exe and of the GUI.</summary>
    private ScanOutcome Scan(
        string rootDirectory,
        ScanOptions options,
        IReadOnlySet<string> alreadyTrackedPaths,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        var root = PathUtilities.Normalize(rootDirectory);
        var warnings = ImmutableArray.CreateBuilder<string>();
        if (root.Length == 0 || !Directory.Exists(root))
        {
            return new ScanOutcome { Warnings = ImmutableArray.Create("The directory does not exist: " + rootDirectory) };
        }

        var found = new List<DiscoveredRepository>();
        var foundPaths = new HashSet<string>(PathUtilities.PathComparer);
        var visitedRealPaths = new HashSet<string>(PathUtilities.PathComparer);
        var ignored = new HashSet<string>(options.IgnoredDirectoryNames, StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((root, 0));

        var visited = 0;
        var hitVisitLimit = false;
        var hitDepthLimit = false;
        while (queue.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (directory, depth) = queue.Dequeue();

            // The limit is tested on the next dequeued entry, so exactly MaxVisitedDirectories
            // directories are scanned, and the flag is set only when work remained beyond them.
            if (visited >= options.MaxVisitedDirectories)
            {
                hitVisitLimit = true;
                break;
            }

            var realPath = ResolveRealPath(directory);
            // Identity is the link-resolved real path, so one directory reached as itself and
            // through a link is scanned once; the visit is counted only after this check, so
            // duplicates never use up the visit limit.
            if (!visitedRealPaths.Add(realPath))
            {
                continue; // Already scanned through another route (a link cycle or a duplicate entry).
            }

            visited++;
            // Reports come every 200 visits to keep progress traffic low; a final report with a
            // null directory always follows the loop.
            if (visited % 200 == 0)
            {
                progress?.Report(new ScanProgress(visited, found.Count, directory));
            }

            var repository = Inspect(directory, alreadyTrackedPaths);
            if (repository is not null)
            {
                // A bare repository that is excluded still stops descent below, so its objects and
                // refs folders are never walked as ordinary directories.
                if ((repository.Kind != DiscoveredRepositoryKind.Bare || options.IncludeBareRepositories)
                    && foundPaths.Add(repository.Path))
                {
                    found.Add(repository);
                }

                if (!options.DescendIntoRepositories)
                {
                    continue; // A repository is a tree of its own; do not descend into it.
                }
            }

            // The depth test comes after Inspect, so a directory at MaxDepth is still checked for
            // being a repository; only its children are cut off. With MaxDepth 0 only the root is
            // inspected.
            if (depth >= options.MaxDepth)
            {
                hitDepthLimit = true;
                continue;
            }

            IEnumerable<string> children;
            try
            {
                // EnumerateDirectories is lazy, so access errors inside this try are caught, but
                // an error raised while the foreach below pulls entries escapes it.
                children = Directory.EnumerateDirectories(directory);
            }
            catch (UnauthorizedAccessException)
            {
                warnings.Add("Skipped (access denied): " + directory);
                continue;
            }
            catch (Exception exception)
            {
                warnings.Add("Skipped (" + exception.Message + "): " + directory);
                continue;
            }

            foreach (var child in children)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = Path.GetFileName(child);
                // Skipping ".git" keeps the scan out of a standard repository's own git directory
                // when DescendIntoRepositories is on.
                if (name.Length == 0 || name == ".git" || ignored.Contains(name))
                {
                    continue;
                }

                // When links are not followed they are never queued; when they are, the real-path
                // check above stops cycles.
                if (!options.FollowSymbolicLinks && IsLink(child))
                {
                    continue;
                }

                queue.Enqueue((child, depth + 1));
            }
        }

        progress?.Report(new ScanProgress(visited, found.Count, null));
        return new ScanOutcome
        {
            Repositories = [.. found.OrderBy(r => r.Path, PathUtilities.PathComparer)],
            DirectoriesVisited = visited,
            HitVisitLimit = hitVisitLimit,
            HitDepthLimit = hitDepthLimit,
            Warnings = warnings.ToImmutable(),
        };
    }

    /// <summary>Checks one directory and, when it is a git repository, describes it. Cheap: a few reads, no git.exe.</summary>
    public DiscoveredRepository? Inspect(string directory, IReadOnlySet<string> alreadyTrackedPaths)
    {
        var normalized = PathUtilities.Normalize(directory);
        if (normalized.Length == 0)
        {
            return null;
        }

        var dotGit = Path.Combine(normalized, ".git");
        if (Directory.Exists(dotGit))
        {
            return Build(normalized, DiscoveredRepositoryKind.Standard, dotGit, alreadyTrackedPaths);
        }

        if (File.Exists(dotGit))
        {
            var gitDir = ReadGitFile(dotGit, normalized);
            // A redirect target containing a "modules" path segment is taken for a submodule; any
            // other target, or an unreadable one, for a worktree.
            var kind = gitDir?.Contains(Path.DirectorySeparatorChar + "modules" + Path.DirectorySeparatorChar, PathUtilities.PathComparison) == true
                ? DiscoveredRepositoryKind.Submodule
                : DiscoveredRepositoryKind.Worktree;
            // gitDir can be null when the redirect file has no usable line; Build then leaves
            // branch and origin empty but still reports the directory.
            return Build(normalized, kind, gitDir, alreadyTrackedPaths);
        }

        // No .git entry at all. This could be a bare repository; the folder itself is the git
        // directory. A HEAD file plus objects and refs folders identifies a git directory
        // reliably without running anything.
        return LooksBare(normalized) ? Build(normalized, DiscoveredRepositoryKind.Bare, normalized, alreadyTrackedPaths) : null;
    }

    /// <summary>
    /// All three entries are required; a folder holding only a HEAD file is not treated as a
    /// repository.
    /// </summary>
    private static bool LooksBare(string path) =>
        File.Exists(Path.Combine(path, "HEAD"))
        && Directory.Exists(Path.Combine(path, "objects"))
        && Directory.Exists(Path.Combine(path, "refs"));

    private static DiscoveredRepository Build(string path, DiscoveredRepositoryKind kind, string? gitDir, IReadOnlySet<string> alreadyTrackedPaths)
    {
        return new DiscoveredRepository
        {
            Path = path,
            Kind = kind,
            GitDir = gitDir,
            CurrentBranch = gitDir is null ? null : ReadHeadBranch(gitDir),
            OriginUrl = gitDir is null ? null : ReadOriginUrl(gitDir),
            AlreadyTracked = alreadyTrackedPaths.Contains(path),
        };
    }

    /// <summary>Reads the target of a worktree or submodule redirect file: a line "gitdir: &lt;path&gt;".</summary>
    private static string? ReadGitFile(string gitFilePath, string repositoryDirectory)
    {
        try
        {
            foreach (var line in File.ReadLines(gitFilePath))
            {
                // Only the first "gitdir:" line counts; an empty value after it yields null rather
                // than reading further lines.
                if (!line.StartsWith("gitdir:", StringComparison.Ordinal))
                {
                    continue;
                }

                var target = line["gitdir:".Length..].Trim();
                if (target.Length == 0)
                {
                    return null;
                }

                // A relative target is taken relative to the repository directory, not the process
                // working directory.
                return PathUtilities.Normalize(Path.IsPathRooted(target) ? target : Path.Combine(repositoryDirectory, target));
            }
        }
        catch (Exception)
        {
            // fall through
        }

        return null;
    }

    private static string? ReadHeadBranch(string gitDir)
    {
        try
        {
            var head = Path.Combine(gitDir, "HEAD");
            if (!File.Exists(head))
            {
                return null;
            }

            var text = File.ReadAllText(head).Trim();
            // A detached HEAD holds a commit id rather than a ref, so it yields null. Example:
            // "ref: refs/heads/main" gives "main".
            return text.StartsWith("ref: refs/heads/", StringComparison.Ordinal) ? text["ref: refs/heads/".Length..] : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? ReadOriginUrl(string gitDir)
    {
        try
        {
            var config = Path.Combine(gitDir, "config");
            if (!File.Exists(config))
            {
                return null;
            }

            var inOrigin = false;
            foreach (var raw in File.ReadLines(config))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    // Spaces are dropped before comparing, so "[remote "origin"]" matches
                    // regardless of spacing; any other section header ends the origin section.
                    inOrigin = line.Replace(" ", string.Empty, StringComparison.Ordinal)
                        .Equals("[remote\"origin\"]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if (!inOrigin)
                {
                    continue;
                }

                var equals = line.IndexOf('=', StringComparison.Ordinal);
                // equals > 0 skips lines that start with "="; the first url line in the origin
                // section wins.
                if (equals > 0 && line[..equals].Trim().Equals("url", StringComparison.OrdinalIgnoreCase))
                {
                    return line[(equals + 1)..].Trim();
                }
            }
        }
        catch (Exception)
        {
            // fall through
        }

        return null;
    }

    private static bool IsLink(string path)
    {
        try
        {
            return new DirectoryInfo(path).LinkTarget is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The real (link-resolved) path of a directory, or the path itself when it cannot be resolved.</summary>
    private static string ResolveRealPath(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            // ResolveLinkTarget returns null for a plain directory, so FullName is used then; the
            // trailing separator is trimmed so both forms compare equal in the visited set.
            return PathUtilities.TrimTrailingSeparator(info.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? info.FullName);
        }
        catch (Exception)
        {
            return PathUtilities.TrimTrailingSeparator(path);
        }
    }
}
