/*
 * Scans a root directory for repositories with progress and cancellation, or inspects a single
 * directory. Both take the set of already tracked paths. Found repositories are standard, bare,
 * worktree or submodule.
 */
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Core.Services;

public enum DiscoveredRepositoryKind
{
    Standard,
    Bare,
    Worktree,
    Submodule
}

public interface IRepositoryScanner
{
    Task<ScanOutcome> ScanAsync(string rootDirectory, ScanOptions options,
        IReadOnlySet<string> alreadyTrackedPaths,
        IProgress<ScanProgress>? progress, CancellationToken cancellationToken);

    DiscoveredRepository? Inspect(string directory, IReadOnlySet<string> alreadyTrackedPaths);
}
