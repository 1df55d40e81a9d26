/*
 * Provides stash save, apply or pop of the newest stash, and a hard reset of each branch onto its
 * upstream. Stash save takes per-repository file selections and passes their paths to the stash
 * command. The upstream reset fetches first and resets only after that, optionally cleaning
 * untracked and ignored files. The upstream name is carried from Preflight to Execute.
 */
using System.Collections.Concurrent;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

public sealed partial class RepositoryOperationsService
{
    /// <summary>
    /// inclusionByRepository maps a repository to the file changes to stash; repositories without
    /// entries are skipped.
    /// </summary>
    public Task<BatchSummary> StashAsync(
        IReadOnlyList<BatchTarget> targets,
        StashRequest request,
        IReadOnlyDictionary<string, IReadOnlyList<FileChange>> inclusionByRepository,
        IProgress<BatchItemUpdate>? progress,
        CancellationToken cancellationToken)
    {
        return m_runner.RunAsync(
            new BatchOperationDefinition
            {
                OperationName = "Stash",
                Targets = targets,
                WorkKind = GitWorkKind.LocalWrite,
                Progress = progress,
                Preflight = async (target, token) =>
                {
                    var status = await m_queries.GetStatusAsync(target.RepositoryPath, true, token);
                    if (status.IsFaulted)
                        return BatchPreflightDecision.Fail(status.Error);

                    inclusionByRepository.TryGetValue(target.RepositoryPath, out var changes);
                    return changes is { Count: > 0 }
                        ? BatchPreflightDecision.Run
                        : BatchPreflightDecision.Skip("Nothing to stash.");
                },
                Execute = async (target, token) =>
                {
                    inclusionByRepository.TryGetValue(target.RepositoryPath, out var changes);
                    if (changes is null || changes.Count == 0)
                        return BatchItemOutcome.Skipped("Nothing to stash.");

                    // Paths are deduplicated and sorted ordinally, so a file listed in more than
                    // one area is passed once. Example: b, a, b gives a, b.
                    var paths = changes.Select(f => f.Path).Distinct(StringComparer.Ordinal)
                        .OrderBy(p => p, StringComparer.Ordinal).ToList();
                    // Untracked files are included only when some selected change is untracked, by
                    // area or by kind. Ignored files are always excluded.
                    var includesUntracked = changes.Any(f =>
                        f.Area == ChangeArea.Untracked || f.Kind == ChangeKind.Untracked);

                    var effective = request with
                    {
                        Paths = paths,
                        IncludeUntracked = includesUntracked,
                        IncludeIgnored = false
                    };

                    var result = await m_commands.StashSaveAsync(target.RepositoryPath, effective, token);
                    // The status refresh runs either way, and its result is not used.
                    await RefreshQuietlyAsync(target.RepositoryPath, token);
                    if (result.Succeeded)
                        InvalidateMetadata(target, RepositoryMetadataField.Stashes);

                    return result.Succeeded
                        ? BatchItemOutcome.Success(result)
                        : BatchItemOutcome.Failed(DescribeFailure(result), result);
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// Applies or pops stash@{0} in every repository that has at least one stash.
    /// </summary>
    public Task<BatchSummary> StashPopAsync(
        IReadOnlyList<BatchTarget> targets,
        bool pop,
        bool restoreIndex,
        IProgress<BatchItemUpdate>? progress,
        CancellationToken cancellationToken)
    {
        return m_runner.RunAsync(
            new BatchOperationDefinition
            {
                OperationName = pop ? "Pop stash" : "Apply stash",
                Targets = targets,
                WorkKind = GitWorkKind.LocalWrite,
                Progress = progress,
                Preflight = async (target, token) =>
                {
                    var stashes = await m_queries.GetStashesAsync(target.RepositoryPath, token);
                    return stashes.Count > 0
                        ? BatchPreflightDecision.Run
                        : BatchPreflightDecision.Skip("The stash stack is empty.");
                },
                Execute = async (target, token) =>
                {
                    var result = await m_commands.StashApplyAsync(target.RepositoryPath, 0, pop, restoreIndex, token);
                    var status = await RefreshQuietlyAsync(target.RepositoryPath, token);
                    if (result.Succeeded)
                        InvalidateMetadata(target, RepositoryMetadataField.Stashes);

                    return ClassifyWriteResult(result, status, pop ? "stash pop" : "stash apply");
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// WorkKind is Network because each item fetches before resetting. removeUntracked adds a clean
    /// that also removes untracked directories and ignored files.
    /// </summary>
    public Task<BatchSummary> HardResetToUpstreamAsync(
        IReadOnlyList<BatchTarget> targets,
        bool removeUntracked,
        IProgress<BatchItemUpdate>? progress,
        CancellationToken cancellationToken)
    {
        var upstreamByPath = new ConcurrentDictionary<string, string>(PathUtilities.PathComparer);

        return m_runner.RunAsync(
            new BatchOperationDefinition
            {
                OperationName = removeUntracked ? "One-click clean" : "Hard reset to upstream",
                Targets = targets,
                WorkKind = GitWorkKind.Network,
                CancelPolicy = BatchCancelPolicy.StopDispatchOnly,
                Progress = progress,
                Preflight = async (target, token) =>
                {
                    // Interrupted repositories fail and branches without an upstream skip;
                    // conflicts are not checked here.
                    var status = await m_queries.GetStatusAsync(target.RepositoryPath, true, token);
                    if (status.IsFaulted)
                        return BatchPreflightDecision.Fail(status.Error);
                    if (status.Interrupt != RepositoryInterruptState.None)
                        return BatchPreflightDecision.Fail("An unfinished " + DescribeInterrupt(status.Interrupt) +
                                                           " has to be resolved first.");
                    if (!status.HasUpstream)
                        return BatchPreflightDecision.Skip("The branch has no upstream to reset to.");

                    // The null-forgiving operator assumes Upstream is set whenever HasUpstream is
                    // true. The name is kept for the success message.
                    upstreamByPath[target.RepositoryPath] = status.Upstream!;
                    return BatchPreflightDecision.Run;
                },
                Execute = async (target, token) =>
                {
                    // When Preflight stored no upstream, the target is skipped with the same
                    // message.
                    if (!upstreamByPath.TryGetValue(target.RepositoryPath, out var upstream))
                        return BatchItemOutcome.Skipped("The branch has no upstream to reset to.");

                    // Fetches with no named remote, pruning on and tags off. A failed fetch stops
                    // before any reset.
                    var fetch = await m_commands.FetchAsync(target.RepositoryPath,
                        new FetchRequest { Remote = null, AllRemotes = false, Prune = true, Tags = false }, token);
                    if (!fetch.Succeeded)
                        return BatchItemOutcome.Failed(
                            "Fetch failed, so nothing was reset: " + DescribeFailure(fetch), fetch);

                    // Hard reset to the branch's upstream, using the @{upstream} revision.
                    var reset = await m_commands.ResetAsync(target.RepositoryPath, ResetMode.Hard, "@{upstream}", token);
                    if (!reset.Succeeded)
                    {
                        // Failure paths use the normal publish; only the full success path below
                        // publishes as after a successful fetch.
                        await RefreshQuietlyAsync(target.RepositoryPath, token);
                        return BatchItemOutcome.Failed(DescribeFailure(reset), reset);
                    }

                    if (removeUntracked)
                    {
                        var clean = await m_commands.CleanAsync(target.RepositoryPath,
                            new CleanRequest { IncludeDirectories = true, IncludeIgnored = true }, token);
                        if (!clean.Succeeded)
                        {
                            await RefreshQuietlyAsync(target.RepositoryPath, token);
                            return BatchItemOutcome.Failed(DescribeFailure(clean), clean);
                        }
                    }

                    await RefreshQuietlyAsync(target.RepositoryPath, token, afterSuccessfulFetch: true);
                    // The outcome carries the reset result, not the clean result.
                    return BatchItemOutcome.Success(reset, "Reset to " + upstream);
                }
            },
            cancellationToken);
    }
}
