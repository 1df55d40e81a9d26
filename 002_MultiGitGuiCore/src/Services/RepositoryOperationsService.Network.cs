/*
 * Defines the fetch, pull and push batches, together with helpers the other batch methods rely on.
 * The helpers cover a generic local-write runner, classification of a write result against
 * refreshed status, failure and interrupt wording, quiet status refresh, metadata invalidation,
 * and the identity snapshot for a prepared push. Each write runs the git command, then
 * RefreshQuietlyAsync publishes status to the state service, then metadata is invalidated on
 * success, then a BatchItemOutcome is built. Push takes two steps: the public overload turns a
 * prepared operation into a plan plus an identity check, and the private overload runs the batch
 * from that plan.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

public sealed partial class RepositoryOperationsService
{
    /// <summary>
    /// Fetch uses TerminateRunning cancellation. Pull and push here use StopDispatchOnly.
    /// </summary>
    public Task<BatchSummary> FetchAsync(IReadOnlyList<BatchTarget> targets, FetchRequest request,
        IProgress<BatchItemUpdate>? progress, CancellationToken cancellationToken)
    {
        return m_runner.RunAsync(
            new BatchOperationDefinition
            {
                OperationName = "Fetch",
                Targets = targets,
                WorkKind = GitWorkKind.Network,
                CancelPolicy = BatchCancelPolicy.TerminateRunning,
                Progress = progress,
                Preflight = async (target, token) =>
                {
                    // Repositories without any remote are skipped rather than failed.
                    var remotes = await m_queries.GetRemotesAsync(target.RepositoryPath, token);
                    return remotes.Count == 0
                        ? BatchPreflightDecision.Skip("No remote configured.")
                        : BatchPreflightDecision.Run;
                },
                Execute = async (target, token) =>
                {
                    // AllRemotes clears the remote. Otherwise a per-target override beats the
                    // request's remote. Example: request Remote origin with a target override of
                    // mirror fetches mirror.
                    var perRepository = request with
                    {
                        Remote = request.AllRemotes ? null : (target.RemoteOverride ?? request.Remote)
                    };
                    var result = await m_commands.FetchAsync(target.RepositoryPath, perRepository, token);
                    // Passes the success flag, so a successful fetch publishes through
                    // PublishAfterSuccessfulFetch and a failed one through the normal Publish.
                    await RefreshQuietlyAsync(target.RepositoryPath, token, result.Succeeded);
                    // A successful fetch drops both the cached branches and the cached remotes.
                    if (result.Succeeded)
                        InvalidateMetadata(target, RepositoryMetadataField.Branches,
                            RepositoryMetadataField.Remotes);

                    return result.Succeeded
                        ? BatchItemOutcome.Success(result)
                        : BatchItemOutcome.Failed(DescribeFailure(result), result);
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// Pull result is classified against refreshed status, so conflicts or an unfinished operation
    /// left behind become NeedsAttention instead of Failed.
    /// </summary>
    public Task<BatchSummary> PullAsync(IReadOnlyList<BatchTarget> targets, PullRequest request,
        IProgress<BatchItemUpdate>? progress, CancellationToken cancellationToken)
    {
        return m_runner.RunAsync(
            new BatchOperationDefinition
            {
                OperationName = "Pull",
                Targets = targets,
                WorkKind = GitWorkKind.Network,
                CancelPolicy = BatchCancelPolicy.StopDispatchOnly,
                Progress = progress,
                Preflight = async (target, token) =>
                {
                    // Preflight order: faulted status fails; an interrupt or conflicts fail;
                    // detached HEAD skips; no upstream skips unless the request names a remote;
                    // local changes skip unless autostash is on.
                    var status = await m_queries.GetStatusAsync(target.RepositoryPath, true, token);
                    if (status.IsFaulted)
                        return BatchPreflightDecision.Fail(status.Error);
                    if (status.Interrupt != RepositoryInterruptState.None)
                        return BatchPreflightDecision.Fail("An unfinished " + DescribeInterrupt(status.Interrupt) +
                                                           " has to be resolved first.");
                    if (status.HasConflicts)
                        return BatchPreflightDecision.Fail("The repository has unresolved conflicts.");
                    if (status.IsDetached)
                        return BatchPreflightDecision.Skip("HEAD is detached, so there is nothing to pull into.");
                    if (!status.HasUpstream && request.Remote is null)
                        return BatchPreflightDecision.Skip("The branch has no upstream.");
                    if (!request.Autostash && status.UnstagedCount + status.StagedCount > 0)
                        return BatchPreflightDecision.Skip(
                            "The working tree has local changes. Enable autostash or commit them first.");
                    return BatchPreflightDecision.Run;
                },
                Execute = async (target, token) =>
                {
                    // The target override always beats request.Remote; pull has no all-remotes
                    // case.
                    var perRepository = request with { Remote = target.RemoteOverride ?? request.Remote };
                    var result = await m_commands.PullAsync(target.RepositoryPath, perRepository, token);
                    var status = await RefreshQuietlyAsync(target.RepositoryPath, token);
                    if (result.Succeeded)
                        InvalidateMetadata(target, RepositoryMetadataField.Branches, RepositoryMetadataField.Remotes);
                    // The label "pull" fills the NeedsAttention and conflict messages.
                    return ClassifyWriteResult(result, status, "pull");
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// Prepared push. It captures each plan's identity and item by repository path, then runs the
    /// private overload with a reconfirmation delegate.
    /// </summary>
    public Task<BatchSummary> PushAsync(
        PreparedOperation<PushPlanItem> prepared,
        IProgress<BatchItemUpdate>? progress,
        CancellationToken cancellationToken)
    {
        // ToDictionary throws if two plans share a repository path under the path comparer.
        var identityByPath = prepared.Plans
            .ToDictionary(p => p.Identity.RepositoryPath, p => p.Identity, PathUtilities.PathComparer);
        var itemByPath = prepared.Plans
            .ToDictionary(p => p.Identity.RepositoryPath, p => p.Item, PathUtilities.PathComparer);

        var plansList = new List<PushPlanItem>();
        plansList.AddRange(prepared.Plans.Select(p => p.Item));

        return PushAsync(plansList, progress, cancellationToken, new Func<BatchTarget, CancellationToken, Task<bool>>(
            async (target, token) =>
            {
                // A target with no prepared identity passes reconfirmation here, whereas the
                // checkout, merge and rebase checks return false.
                if (!identityByPath.TryGetValue(target.RepositoryPath, out var identity))
                    return true;

                var status = await m_queries.GetStatusAsync(target.RepositoryPath, true, token);
                // Reconfirmation requires a readable status, an unchanged HEAD and branch, and a
                // plan remote and target ref equal to those in the identity. When Published was
                // recorded, it must match the current state. That comparison only applies when an
                // upstream existed at preparation, because BuildPushIdentity records null
                // otherwise.
                return !status.IsFaulted &&
                       string.Equals(status.HeadCommitId, identity.SourceCommit, StringComparison.Ordinal) &&
                       string.Equals(status.CurrentBranch, identity.CurrentBranch, StringComparison.Ordinal) &&
                       itemByPath.TryGetValue(target.RepositoryPath, out var item) &&
                       string.Equals(item.Remote, identity.Remote, StringComparison.Ordinal) &&
                       string.Equals(item.TargetRef, identity.TargetRef, StringComparison.Ordinal) &&
                       (!identity.Published.HasValue ||
                        identity.Published.Value == (!status.HasUpstream || status.Ahead == 0));
            }));
    }

    /// <summary>
    /// Runs the push batch directly from plan items. Preflight makes no git call and relies
    /// entirely on the plan's CanPush, Problem and IsUpToDate.
    /// </summary>
    private Task<BatchSummary> PushAsync(IReadOnlyList<PushPlanItem> plan, IProgress<BatchItemUpdate>? progress,
        CancellationToken cancellationToken,
        Func<BatchTarget, CancellationToken, Task<bool>> reconfirmIdentity)
    {
        // Keyed by repository path; duplicate paths in plan make ToDictionary throw.
        var byPath = plan.ToDictionary(p => p.RepositoryPath, PathUtilities.PathComparer);
        var targets = plan.Select(p => new BatchTarget
            { RepositoryPath = p.RepositoryPath, RepositoryName = p.RepositoryName }).ToList();

        return m_runner.RunAsync(
            new BatchOperationDefinition
            {
                OperationName = "Push",
                Targets = targets,
                WorkKind = GitWorkKind.Network,
                CancelPolicy = BatchCancelPolicy.StopDispatchOnly,
                Progress = progress,
                ReconfirmIdentity = reconfirmIdentity,
                Preflight = (target, _) =>
                {
                    if (!byPath.TryGetValue(target.RepositoryPath, out var item))
                        return Task.FromResult(BatchPreflightDecision.Fail("No push plan was prepared."));
                    // Problem is read with the null-forgiving operator, so a plan that cannot push
                    // is expected to carry a problem text.
                    if (!item.CanPush)
                        return Task.FromResult(BatchPreflightDecision.Skip(item.Problem!));
                    return item.IsUpToDate
                        ? Task.FromResult(BatchPreflightDecision.Skip("Already up to date with the remote."))
                        : Task.FromResult(BatchPreflightDecision.Run);
                },
                Execute = async (target, token) =>
                {
                    var item = byPath[target.RepositoryPath];
                    var result = await m_commands.PushAsync(target.RepositoryPath, item, token);
                    // The refreshed status is not used here; the outcome depends only on the push
                    // result.
                    await RefreshQuietlyAsync(target.RepositoryPath, token);
                    if (result.Succeeded)
                    {
                        InvalidateMetadata(target, RepositoryMetadataField.Branches);
                        return BatchItemOutcome.Success(result, "Pushed to " + item.Remote + " " + item.TargetRef);
                    }

                    // Non-fast-forward and authentication failures get specific guidance; this
                    // authentication text replaces DescribeFailure's version.
                    return result.FailureKind switch
                    {
                        GitFailureKind.NonFastForward => BatchItemOutcome.Failed(
                            "The remote rejected the push because it is not a fast-forward. Pull or rebase first.",
                            result),
                        GitFailureKind.Authentication => BatchItemOutcome.Failed(
                            "Authentication failed. Check the credential helper configured for this remote.", result),
                        _ => BatchItemOutcome.Failed(DescribeFailure(result), result)
                    };
                }
            },
            cancellationToken);
    }


    /// <summary>
    /// Shared runner for local writes that have no preflight. It runs execute, refreshes status,
    /// invalidates the given fields on success and classifies the result. operationLabel, when set,
    /// replaces operationName in the messages, for example "merge" instead of "Merge main".
    /// </summary>
    private Task<BatchSummary> RunLocalWriteAsync(
        IReadOnlyList<BatchTarget> targets,
        string operationName,
        IProgress<BatchItemUpdate>? progress,
        Func<BatchTarget, CancellationToken, Task<GitCommandResult>> execute,
        CancellationToken cancellationToken,
        string? operationLabel = null,
        RepositoryMetadataField[]? invalidateOnSuccess = null,
        Func<BatchTarget, CancellationToken, Task<bool>>? reconfirmIdentity = null)
    {
        return m_runner.RunAsync(
            new BatchOperationDefinition
            {
                OperationName = operationName,
                Targets = targets,
                WorkKind = GitWorkKind.LocalWrite,
                CancelPolicy = BatchCancelPolicy.StopDispatchOnly,
                Progress = progress,
                ReconfirmIdentity = reconfirmIdentity,
                Execute = async (target, token) =>
                {
                    var result = await execute(target, token);
                    var status = await RefreshQuietlyAsync(target.RepositoryPath, token);
                    if (result.Succeeded && invalidateOnSuccess is { Length: > 0 })
                        InvalidateMetadata(target, invalidateOnSuccess);
                    return ClassifyWriteResult(result, status, operationLabel ?? operationName);
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// Turns a command result plus fresh status into an outcome. Status is checked first, so a
    /// write that reports success but leaves conflicts or an interrupt becomes NeedsAttention, not
    /// Success.
    /// </summary>
    internal static BatchItemOutcome ClassifyWriteResult(
        GitCommandResult result,
        RepoStatusSnapshot? status,
        string operation)
    {
        // Without usable status, a success becomes NeedsAttention because the result cannot be
        // checked, and a failure stays Failed.
        if (status is null || status.IsFaulted)
            return result.Succeeded
                ? BatchItemOutcome.NeedsAttention(
                    "The " + operation + " finished, but the repository status could not be refreshed.",
                    "Refresh the repository and check that the working tree matches what you expect.", result)
                : BatchItemOutcome.Failed(DescribeFailure(result), result);

        var interrupted = status.Interrupt != RepositoryInterruptState.None;
        var conflicted = status.HasConflicts;

        if (result.Succeeded && !interrupted && !conflicted)
            return BatchItemOutcome.Success(result);

        // Conflicts or an interrupt give NeedsAttention whether the command succeeded or not, and
        // conflicts take the message. Example: a pull that leaves 1 conflict reads "The pull
        // stopped with 1 conflicted file."
        if (conflicted || interrupted)
        {
            var state = !conflicted && interrupted
                ? "An unfinished " + DescribeInterrupt(status.Interrupt) + " was left behind."
                : "The " + operation + " stopped with " + status.ConflictCount + " conflicted " +
                  (status.ConflictCount == 1 ? "file" : "files") + ".";
            return BatchItemOutcome.NeedsAttention(state,
                "Resolve the conflicts and continue, or abort to restore the previous state.", result);
        }

        // Reached only by a failed command that left no conflicts and no interrupt.
        return BatchItemOutcome.Failed(DescribeFailure(result), result);
    }

    /// <summary>
    /// Maps failure kinds to user text; unlisted kinds return FailureSummary unchanged. The timeout
    /// text leaves out the summary.
    /// </summary>
    private static string DescribeFailure(GitCommandResult result)
    {
        return result.FailureKind switch
        {
            GitFailureKind.Authentication => "Authentication failed: " + result.FailureSummary +
                                             ". Terminal prompts are disabled, so a credential helper or an SSH key has to be configured.",
            GitFailureKind.Network => "The remote could not be reached: " + result.FailureSummary,
            GitFailureKind.LockContention => "Another Git process is using this repository: " + result.FailureSummary,
            GitFailureKind.NotARepository => "Git does not accept this directory: " + result.FailureSummary,
            GitFailureKind.Timeout => "The command timed out. The timeout can be raised in Settings.",
            _ => result.FailureSummary
        };
    }

    /// <summary>
    /// States not listed fall back to the generic word "operation".
    /// </summary>
    internal static string DescribeInterrupt(RepositoryInterruptState state) => state switch
    {
        RepositoryInterruptState.Merge => "merge",
        RepositoryInterruptState.Rebase => "rebase",
        RepositoryInterruptState.CherryPick => "cherry-pick",
        RepositoryInterruptState.Revert => "revert",
        RepositoryInterruptState.Bisect => "bisect",
        RepositoryInterruptState.ApplyMailbox => "patch application",
        _ => "operation"
    };

    /// <summary>
    /// A null result means no sequencer operation applies to the state.
    /// </summary>
    private static SequencerOperation? MapInterrupt(RepositoryInterruptState state)
    {
        return SequencerCommand.Map(state);
    }

    /// <summary>
    /// Reads status and publishes it. Any exception other than cancellation is turned into a
    /// published, faulted snapshot that is returned instead of thrown.
    /// </summary>
    private async Task<RepoStatusSnapshot?> RefreshQuietlyAsync(string repositoryPath, CancellationToken cancellationToken,
        bool afterSuccessfulFetch = false)
    {
        try
        {
            var snapshot = await m_queries.GetStatusAsync(repositoryPath, false, cancellationToken);
            if (afterSuccessfulFetch)
                m_state.PublishAfterSuccessfulFetch(repositoryPath, snapshot);
            else
                m_state.Publish(repositoryPath, snapshot);
            return snapshot;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, so it reaches the caller instead of being published as a
            // faulted status.
            throw;
        }
        catch (Exception ex)
        {
            var faulted = RepoStatusSnapshot.Faulted(repositoryPath, ex.Message);
            m_state.Publish(repositoryPath, faulted);
            return faulted;
        }
    }

    internal void InvalidateMetadata(BatchTarget target, params RepositoryMetadataField[] fields)
    {
        m_metadata.Invalidate(target.RepositoryPath, fields);
    }

    /// <summary>
    /// Records what a push was prepared against. Published is null without an upstream, otherwise
    /// true only when HEAD is not ahead. Example: an upstream with Ahead 2 gives false.
    /// </summary>
    public static MaterialIdentity BuildPushIdentity(
        BatchTarget target,
        RepoStatusSnapshot status,
        PushPlanItem item)
    {
        return new MaterialIdentity
        {
            RepositoryPath = target.RepositoryPath,
            SourceCommit = status.HeadCommitId,
            CurrentBranch = status.CurrentBranch,
            TargetRef = item.TargetRef,
            Remote = item.Remote,
            Published = status.HasUpstream ? status.Ahead == 0 : null
        };
    }

    /// <summary>
    /// Uses cached state for the git directory, preferring the common dir; without a cached
    /// snapshot it passes null. Returns the inspection's warning, which may be null.
    /// </summary>
    public async Task<string?> InspectGerritHookAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        var status = m_state.TryGet(repositoryPath);
        var inspection = await m_scheduler.RunAsync(
            repositoryPath,
            GitWorkKind.LocalRead,
            token => m_hooks.InspectAsync(repositoryPath, status?.GitCommonDir ?? status?.GitDir, token),
            cancellationToken);
        return inspection.Warning;
    }
}
