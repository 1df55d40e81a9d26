/*
 * Exposes the resolved git executable, the attempts made to find it, an environment map, refresh
 * and validation against options, separate local and network timeouts, and an event when the
 * executable changes.
 */
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Core.Git;

public interface IGitEnvironment
{
    GitExecutableInfo Executable { get; }
    IReadOnlyList<string> ResolutionAttempts { get; }
    IReadOnlyDictionary<string, string> BuildEnvironment();
    Task<GitExecutableInfo> RefreshAsync(CancellationToken cancellationToken = default);
    Task<GitExecutableInfo> ValidateAsync(GitEnvironmentOptions options, CancellationToken cancellationToken);
    TimeSpan LocalTimeout { get; }
    TimeSpan NetworkTimeout { get; }
    event EventHandler<GitExecutableInfo>? ExecutableChanged;
}
