/*
 * Provides merge and rebase batches, plus the revision inspection that the prepared forms are
 * built from. Each batch has a prepared form that reconfirms state before writing and a direct
 * form that does not. Both forms run through RunLocalWriteAsync, so conflicts end as
 * NeedsAttention, and a success invalidates branches and recent commits. InspectRevisionAsync
 * validates the revision once, then reads status and resolves the revision per repository in
 * parallel, reporting progress as each repository finishes.
 */
using System.Collections.Concurrent;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

public sealed partial class RepositoryOperationsService
{
    /// <summary>
    /// Prepared merge. Identities cover all plans, but only plans without a BlockingIssue become
    /// targets, so blocked repositories never enter the batch.
    /// </summary>
    public Task<BatchSummary> MergeAsync(
        PreparedOperation<RevisionInspection> prepared,
        MergeRequest request,
        IProgress<BatchItemUpdate>? progress,
        CancellationToken cancellationToken)
    {
        var identities = prepared.Plans
            .ToDictionary(p => p.Identity.RepositoryPath, p => p.Identity, PathUtilities.PathComparer);
        var targets = prepared.Plans.Where(p => p.BlockingIssue is null)
            .Select(p => new BatchTarget { RepositoryPath = p.Item.RepositoryPath, RepositoryName = p.Item.RepositoryName })
            .ToList();

        return RunLocalWriteAsync(targets, "Merge " + request.Revision, progress,
            (target, token) => m_commands.MergeAsync(target.RepositoryPath, request, token),
            cancellationToken, "merge",
            new[] { RepositoryMetadataField.Branches, RepositoryMetadataField.RecentCommits },
            async (target, token) =>
            {
                // Fails for a target without an identity. Passes when status is readable, the
                // branch is unchanged and the merge revision still resolves to the recorded
                // SourceCommit, so a revision that has moved since inspection stops the write.
                if (!identities.TryGetValue(target.RepositoryPath, out var identity))
                    return false;

                var status = await m_queries.GetStatusAsync(target.RepositoryPath, true, token);
                var current = await m_queries.ResolveRevisionAsync(target.RepositoryPath, request.Revision, token);
                return !status.IsFaulted &&
                       string.Equals(status.CurrentBranch, identity.CurrentBranch, StringComparison.Ordinal) &&
                       string.Equals(current, identity.SourceCommit, StringComparison.Ordinal);
            });
    }

    /// <summary>
    /// Direct merge without identity reconfirmation.
    /// </summary>
    public Task<BatchSummary> MergeAsync(IReadOnlyList<BatchTarget> targets, MergeRequest request,
        IProgress<BatchItemUpdate>? progress, CancellationToken cancellationToken)
    {
        return RunLocalWriteAsync(targets, "Merge " + request.Revision, progress,
            (target, token) => m_commands.MergeAsync(target.RepositoryPath, request, token),
            cancellationToken, "merge",
            new[] { RepositoryMetadataField.Branches, RepositoryMetadataField.RecentCommits });
    }

    /// <summary>
    /// Same shape as the prepared merge, with request.Upstream as the revision that must still
    /// resolve to the recorded commit.
    /// </summary>
    public Task<BatchSummary> RebaseAsync(
        PreparedOperation<RevisionInspection> prepared,
        RebaseRequest request,
        IProgress<BatchItemUpdate>? progress,
        CancellationToken cancellationToken)
    {
        var identities = prepared.Plans
            .ToDictionary(p => p.Identity.RepositoryPath, p => p.Identity, PathUtilities.PathComparer);
        var targets = prepared.Plans.Where(p => p.BlockingIssue is null)
            .Select(p => new BatchTarget { RepositoryPath = p.Item.RepositoryPath, RepositoryName = p.Item.RepositoryName })
            .ToList();

        return RunLocalWriteAsync(targets, "Rebase onto " + request.Upstream, progress,
            (target, token) => m_commands.RebaseAsync(target.RepositoryPath, request, token),
            cancellationToken, "rebase",
            new[] { RepositoryMetadataField.Branches, RepositoryMetadataField.RecentCommits },
            async (target, token) =>
            {
                if (!identities.TryGetValue(target.RepositoryPath, out var identity))
                    return false;

                var status = await m_queries.GetStatusAsync(target.RepositoryPath, true, token);
                var current = await m_queries.ResolveRevisionAsync(target.RepositoryPath, request.Upstream, token);
                return !status.IsFaulted &&
                       string.Equals(status.CurrentBranch, identity.CurrentBranch, StringComparison.Ordinal) &&
                       string.Equals(current, identity.SourceCommit, StringComparison.Ordinal);
            });
    }

    /// <summary>
    /// Direct rebase without identity reconfirmation.
    /// </summary>
    public Task<BatchSummary> RebaseAsync(IReadOnlyList<BatchTarget> targets, RebaseRequest request,
        IProgress<BatchItemUpdate>? progress, CancellationToken cancellationToken)
    {
        return RunLocalWriteAsync(targets, "Rebase onto " + request.Upstream, progress,
            (target, token) => m_commands.RebaseAsync(target.RepositoryPath, request, token),
            cancellationToken, "rebase",
            new[] { RepositoryMetadataField.Branches, RepositoryMetadataField.RecentCommits });
    }

    /// <summary>
    /// Returns one inspection per target, in target order. Errors become inspection entries; only
    /// cancellation propagates.
    /// </summary>
    public async Task<IReadOnlyList<RevisionInspection>> InspectRevisionAsync(
        IReadOnlyList<BatchTarget> targets,
        string revision,
        CancellationToken cancellationToken,
        IProgress<BatchItemUpdate>? progress = null)
    {
        // An invalid revision is rejected for every target with the same error and no git call,
        // yet a progress update is still sent for each target.
        var validation = GitValidation.ValidateRevision(revision);
        if (!validation.IsValid)
        {
            var rejectedInspections = targets.Select(target => new RevisionInspection
            {
                RepositoryPath = target.RepositoryPath,
                RepositoryName = target.RepositoryName,
                Error = validation.Error
            }).ToArray();

            foreach (var target in targets)
                progress?.Report(new BatchItemUpdate
                {
                    Target = target,
                    State = RepositoryOperationState.Running
                });
            return rejectedInspections;
        }

        var inspections = await Task.WhenAll(targets.Select(async target =>
        {
            try
            {
                return await m_scheduler.RunAsync(
                    target.RepositoryPath,
                    GitWorkKind.LocalRead,
                    async token =>
                    {
                        var status = await m_queries.GetStatusAsync(target.RepositoryPath, true, token);
                        if (status.IsFaulted)
                            return new RevisionInspection
                            {
                                RepositoryPath = target.RepositoryPath, RepositoryName = target.RepositoryName,
                                Error = status.Error
                            };

                        var resolved = await m_queries.ResolveRevisionAsync(target.RepositoryPath, revision, token);
                        // Resolved is true only for a non-empty id; otherwise Error names the
                        // revision. Example: a missing "feature/x" gives Resolved false and
                        // "Revision 'feature/x' was not found." IsDirty counts staged and unstaged
                        // changes together.
                        return new RevisionInspection
                        {
                            RepositoryPath = target.RepositoryPath, RepositoryName = target.RepositoryName,
                            Resolved = resolved is { Length: > 0 }, ResolvedId = resolved,
                            IsDirty = status.StagedCount + status.UnstagedCount > 0, HasConflicts = status.HasConflicts,
                            Interrupt = status.Interrupt, CurrentBranch = status.CurrentBranch,
                            Error = resolved is { Length: > 0 } ? null : "Revision '" + revision + "' was not found."
                        };
                    },
                    cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return new RevisionInspection
                {
                    RepositoryPath = target.RepositoryPath, RepositoryName = target.RepositoryName, Error = ex.Message
                };
            }
            finally
            {
                // Runs in finally, so one progress update is sent per target whether its
                // inspection succeeded, failed or was cancelled.
                progress?.Report(new BatchItemUpdate
                {
                    Target = target,
                    State = RepositoryOperationState.Running
                });
            }
        }));
        return inspections;
    }
}
