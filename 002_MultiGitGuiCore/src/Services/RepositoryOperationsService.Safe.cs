/*
 * Resolves an interrupted operation in each repository with the chosen sequencer action. Preflight
 * reads status, stores it for Execute, and skips repositories with nothing in progress. Execute
 * maps the interrupt to a sequencer operation, runs the action and classifies the result against
 * refreshed status.
 */
using System.Collections.Concurrent;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

public sealed partial class RepositoryOperationsService
{
    public Task<BatchSummary> ResolveInterruptedAsync(
        IReadOnlyList<BatchTarget> targets,
        SequencerAction action,
        IProgress<BatchItemUpdate>? progress,
        CancellationToken cancellationToken)
    {
        return RunResolveInterruptedAsync(targets, action, progress, cancellationToken);
    }

    private Task<BatchSummary> RunResolveInterruptedAsync(IReadOnlyList<BatchTarget> targets, SequencerAction action,
        IProgress<BatchItemUpdate>? progress,
        CancellationToken cancellationToken)
    {
        // Carries each target's Preflight status into Execute.
        var statusByPath = new ConcurrentDictionary<string, RepoStatusSnapshot>(PathUtilities.PathComparer);

        return m_runner.RunAsync(
            new BatchOperationDefinition
            {
                OperationName = action + " interrupted operation",
                Targets = targets,
                WorkKind = GitWorkKind.LocalWrite,
                Progress = progress,
                Preflight = async (target, token) =>
                {
                    var status = await m_queries.GetStatusAsync(target.RepositoryPath, true, token);
                    statusByPath[target.RepositoryPath] = status;
                    if (status.IsFaulted)
                        return BatchPreflightDecision.Fail(status.Error);
                    return status.Interrupt == RepositoryInterruptState.None
                        ? BatchPreflightDecision.Skip("No operation is in progress.")
                        : BatchPreflightDecision.Run;
                },
                Execute = async (target, token) =>
                {
                    var status = statusByPath[target.RepositoryPath];
                    // The mapping may yield null for a state without a sequencer operation, which
                    // is skipped rather than failed.
                    var operation = MapInterrupt(status.Interrupt);
                    if (operation is null)
                        return BatchItemOutcome.Skipped("No operation is in progress.");
                    // Skipping is refused for a merge before any git call.
                    if (action == SequencerAction.Skip && operation == SequencerOperation.Merge)
                        return BatchItemOutcome.Skipped("A merge cannot be skipped.");

                    var result = await m_commands.RunSequencerAsync(target.RepositoryPath, operation.Value, action, token);
                    var refreshed = await RefreshQuietlyAsync(target.RepositoryPath, token);
                    // The operation name in lower case becomes the label in outcome messages, for
                    // example "merge".
                    return ClassifyWriteResult(result, refreshed, operation.Value.ToString().ToLowerInvariant());
                }
            },
            cancellationToken);
    }
}
