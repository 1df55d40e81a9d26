/*
 * Runs a GitCommandRequest asynchronously through two entry points with the same signature,
 * RunAsync and RunCheckedAsync.
 */
namespace MultiGitGui.Core.Git;

public interface IGitProcessRunner
{
    Task<GitCommandResult> RunAsync(GitCommandRequest request, CancellationToken cancellationToken);
    Task<GitCommandResult> RunCheckedAsync(GitCommandRequest request, CancellationToken cancellationToken);
}
