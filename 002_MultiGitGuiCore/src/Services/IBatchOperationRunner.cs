/*
 * Two runners that return a BatchSummary: one runs a general operation definition, and the other
 * fetches a target list with per-item progress. BatchCancelPolicy separates stopping dispatch from
 * also terminating running work.
 */
using MultiGitGui.Core.Git;

namespace MultiGitGui.Core.Services;

public interface IBatchOperationRunner
{
    Task<BatchSummary> RunAsync(BatchOperationDefinition definition, CancellationToken cancellationToken);
}

public interface IFetchBatchRunner
{
    Task<BatchSummary> RunFetchAsync(IReadOnlyList<BatchTarget> targets, FetchRequest request,
        IProgress<BatchItemUpdate> progress, CancellationToken cancellationToken);
}

public enum BatchCancelPolicy
{
    StopDispatchOnly,
    TerminateRunning
}
