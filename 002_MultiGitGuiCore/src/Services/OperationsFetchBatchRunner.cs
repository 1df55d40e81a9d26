/*
 * Adapts the repository operations service to the fetch batch runner interface, passing every
 * argument to it unchanged.
 */
using MultiGitGui.Core.Git;

namespace MultiGitGui.Core.Services;

public sealed class OperationsFetchBatchRunner : IFetchBatchRunner
{
    private readonly RepositoryOperationsService _operations;

    public OperationsFetchBatchRunner(RepositoryOperationsService operations)
    {
        _operations = operations;
    }

    /// <summary>
    /// Returns the service's task directly, so progress reports, cancellation and any exception
    /// come from FetchAsync itself.
    /// </summary>
    public Task<BatchSummary> RunFetchAsync(
        IReadOnlyList<BatchTarget> targets,
        FetchRequest request,
        IProgress<BatchItemUpdate> progress,
        CancellationToken cancellationToken) =>
        _operations.FetchAsync(targets, request, progress, cancellationToken);
}
