/*
 * Queues background fetches for batch targets with a reason and can suspend them for foreground
 * work, for all repositories when no paths are given. It keeps a last result per repository path,
 * raises item changes and is disposed asynchronously.
 */
namespace MultiGitGui.Core.Services;

public interface IBackgroundFetchService : IAsyncDisposable
{
    event EventHandler<BackgroundFetchItemChanged>? ItemChanged;
    void Enqueue(IReadOnlyList<BatchTarget> targets, string reason);
    void SuspendForForeground(IReadOnlyList<string>? repositoryPaths = null);
    void ResumeAndEnqueue(IReadOnlyList<BatchTarget> targets, string reason);
    BackgroundFetchItemChanged? TryGetLastResult(string repositoryPath);
    void Forget(string repositoryPath);
}

public enum BackgroundFetchItemState
{
    Pending, Running, Succeeded, Failed, Skipped, Canceled
}
