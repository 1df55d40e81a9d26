/*
 * Batches that apply or pop a chosen stash per repository, reset to a revision, or clean untracked
 * files. The stash batch confirms the selected entry in Preflight and passes the confirmed index
 * to Execute through a shared dictionary. Reset runs through RunLocalWriteAsync; clean builds its
 * outcome from the lines the command returned.
 */
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

public sealed partial class RepositoryOperationsService
{
    public Task<BatchSummary> StashApplyManyAsync(
        IReadOnlyList<BatchTarget> targets,
        IReadOnlyList<StashSelection> selections,
        bool pop,
        bool restoreIndex,
        IProgress<BatchItemUpdate>? progress,
        CancellationToken cancellationToken)
    {
        // Each repository may have a different stash per row.
        var indexByPath = selections.ToDictionary(s => s.RepositoryPath, s => s.Index, PathUtilities.PathComparer);
        // Both maps throw on duplicate repository paths in selections.
        var commitIdByPath = selections.ToDictionary(s => s.RepositoryPath, s => s.CommitId, PathUtilities.PathComparer);

        return m_runner.RunAsync(
            new BatchOperationDefinition
            {
                OperationName = pop ? "Pop stash" : "Apply stash",
                Targets = targets,
                WorkKind = GitWorkKind.LocalWrite,
                Progress = progress,
                Preflight = async (target, token) =>
                {
                    // Targets without a selection are skipped.
                    if (!indexByPath.TryGetValue(target.RepositoryPath, out var index))
                        return BatchPreflightDecision.Skip("No stash selected.");

                    var stashes = await m_queries.GetStashesAsync(target.RepositoryPath, token);
                    if (stashes.Count == 0)
                        return BatchPreflightDecision.Skip("The stash stack is empty.");

                    // A recorded commit id takes priority over the index, and the index is used
                    // only when no id was recorded. Stash indexes shift as entries are pushed or
                    // dropped, so matching by id finds the entry at its current position. Example:
                    // a selection at stash@{2} with commit X that now sits at position 1 resolves
                    // to index 1.
                    var confirmedCommitId = commitIdByPath.GetValueOrDefault(target.RepositoryPath);
                    var confirmed = confirmedCommitId is { Length: > 0 }
                        ? stashes.FirstOrDefault(s => string.Equals(s.CommitId, confirmedCommitId, StringComparison.Ordinal))
                        : stashes.FirstOrDefault(s => s.Index == index);
                    if (confirmed is null)
                        return BatchPreflightDecision.Skip($"stash@{{{index}}} is not on the stack.");

                    // Writes back the current position so Execute applies the confirmed entry.
                    indexByPath[target.RepositoryPath] = confirmed.Index;
                    return BatchPreflightDecision.Run;
                },
                Execute = async (target, token) =>
                {
                    // The indexer relies on Preflight having stored an index for this target.
                    var index = indexByPath[target.RepositoryPath];
                    var result = await m_commands.StashApplyAsync(target.RepositoryPath, index, pop, restoreIndex, token);
                    var status = await RefreshQuietlyAsync(target.RepositoryPath, token);
                    if (result.Succeeded)
                        InvalidateMetadata(target, RepositoryMetadataField.Stashes);

                    return ClassifyWriteResult(result, status, pop ? "stash pop" : "stash apply");
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// Uses the shared local-write runner; only recent commits are invalidated on success. The full
    /// operation name, such as "Reset Hard to HEAD~1", becomes the label in messages.
    /// </summary>
    public Task<BatchSummary> ResetAsync(IReadOnlyList<BatchTarget> targets, ResetMode mode, string revision,
        IProgress<BatchItemUpdate>? progress, CancellationToken cancellationToken)
    {
        return RunLocalWriteAsync(targets, $"Reset {mode} to {revision}", progress,
            (target, token) => m_commands.ResetAsync(target.RepositoryPath, mode, revision, token), cancellationToken,
            invalidateOnSuccess: new[] { RepositoryMetadataField.RecentCommits });
    }

    /// <summary>
    /// No preflight. A dry run skips the status refresh.
    /// </summary>
    public Task<BatchSummary> CleanAsync(IReadOnlyList<BatchTarget> targets, CleanRequest request,
        IProgress<BatchItemUpdate>? progress, CancellationToken cancellationToken)
    {
        return m_runner.RunAsync(
            new BatchOperationDefinition
            {
                OperationName = request.DryRun ? "Preview clean" : "Clean",
                Targets = targets,
                WorkKind = GitWorkKind.LocalWrite,
                Progress = progress,
                Execute = async (target, token) =>
                {
                    var result = await m_commands.CleanAsync(target.RepositoryPath, request, token);
                    if (!request.DryRun)
                        await RefreshQuietlyAsync(target.RepositoryPath, token);

                    // The success text counts output lines; for example, three lines give "3
                    // entries". Lines() is called again each time the count is needed.
                    return !result.Succeeded
                        ? BatchItemOutcome.Failed(DescribeFailure(result), result)
                        : BatchItemOutcome.Success(result,
                            result.Lines().Length == 0
                                ? "Nothing to remove."
                                : result.Lines().Length + " " + (result.Lines().Length == 1 ? "entry" : "entries"));
                }
            },
            cancellationToken);
    }
}
