namespace MultiGitGui.Core.Gerrit.Batch;

/// <summary>Runs a planned Gerrit batch against the server, change by change.</summary>
public interface IGerritBatchRunner
{
    Task<GerritBatchSummary> RunAsync(GerritBatchPlan plan, CancellationToken cancellationToken);

    Task<GerritBatchSummary> RunAsync(GerritBatchPlan plan, IProgress<GerritProgressUpdate>? progress, CancellationToken cancellationToken);
}
