/*
 * Runs work delegates per repository path and work kind, or unscoped by kind only, and each
 * delegate receives a CancellationToken. Repositories can be forgotten, and the scheduler state
 * can be read as a snapshot.
 */
namespace MultiGitGui.Core.Services;

public interface IRepositoryOperationScheduler
{
    Task<T> RunAsync<T>(string repositoryPath, GitWorkKind kind, Func<CancellationToken, Task<T>> work, CancellationToken cancellationToken);
    Task RunAsync(string repositoryPath, GitWorkKind kind, Func<CancellationToken, Task> work, CancellationToken cancellationToken);
    Task<T> RunUnscopedAsync<T>(GitWorkKind kind, Func<CancellationToken, Task<T>> work, CancellationToken cancellationToken);
    Task ForgetRepositoryAsync(string repositoryPath, CancellationToken cancellationToken = default);
    SchedulerSnapshot GetSnapshot();
}
