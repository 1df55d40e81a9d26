/*
 * Implements the local write batches for checkout and commit, plus the read-only inspections that
 * feed them. Inspections run per repository through the scheduler as local reads. The write
 * methods hand a BatchOperationDefinition to the batch runner: its Preflight delegate decides run,
 * skip or fail, and its Execute delegate performs the git commands. State passes from Preflight to
 * Execute through per-call dictionaries keyed by repository path under the shared path comparer.
 * After each write, status is refreshed and published, and on success the cached metadata for that
 * repository is invalidated.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

public sealed partial class RepositoryOperationsService
{
    /// <summary>
    /// Inspects every target in parallel, each through the scheduler as a local read keyed by
    /// repository path. Task.WhenAll returns results in the order of the targets. An exception from
    /// any one inspection propagates out of the await.
    /// </summary>
    public async Task<ImmutableArray<CheckoutCandidate>> InspectCheckoutAsync(
        IReadOnlyList<BatchTarget> targets,
        string branch,
        CancellationToken cancellationToken)
    {
        var candidates = await Task.WhenAll(
            targets.Select(target => m_scheduler.RunAsync(
                target.RepositoryPath,
                GitWorkKind.LocalRead,
                token => m_queries.InspectCheckoutAsync(target.RepositoryPath, branch, token),
                cancellationToken)));
        return candidates.ToArray().ToImmutableArray();
    }

    /// <summary>
    /// Checkout from a prepared operation. It builds one target per plan and forwards the prepared
    /// operation, so the core overload can reconfirm each repository's identity before writing.
    /// </summary>
    public Task<BatchSummary> CheckoutAsync(
        PreparedOperation<CheckoutCandidate> prepared,
        string branch,
        IReadOnlyList<CheckoutDecision> decisions,
        bool force,
        IProgress<BatchItemUpdate>? progress,
        CancellationToken cancellationToken)
    {
        // Repository paths come from the plan identities, which are also the keys used by the
        // identity lookup in the core overload.
        var targets = prepared.Plans
            .Select(plan => new BatchTarget
            {
                RepositoryPath = plan.Identity.RepositoryPath, RepositoryName = plan.Item.RepositoryPath
            })
            .ToList();
        return CheckoutAsync(targets, branch, decisions, force, progress, cancellationToken, prepared);
    }

    /// <summary>
    /// Core checkout batch. decisions holds per-repository choices: skip, create from HEAD, or
    /// which remote to track. When prepared is given, identity reconfirmation is turned on.
    /// </summary>
    public Task<BatchSummary> CheckoutAsync(
        IReadOnlyList<BatchTarget> targets,
        string branch,
        IReadOnlyList<CheckoutDecision> decisions,
        bool force,
        IProgress<BatchItemUpdate>? progress,
        CancellationToken cancellationToken,
        PreparedOperation<CheckoutCandidate>? prepared = null)
    {
        // ToDictionary throws on duplicate paths under the path comparer, so decisions may hold at
        // most one entry per repository.
        var decisionByPath = decisions.ToDictionary(d => d.RepositoryPath, PathUtilities.PathComparer);
        // A ConcurrentDictionary lets the Preflight delegates of different targets store
        // candidates without a lock. It carries each inspected candidate from Preflight to
        // Execute.
        var candidateByPath =
            new ConcurrentDictionary<string, CheckoutCandidate>(PathUtilities.PathComparer);
        // Null when no prepared operation was passed, which leaves ReconfirmIdentity unset.
        var identityByPath = prepared?.Plans
            .ToDictionary(plan => plan.Identity.RepositoryPath, plan => plan.Identity, PathUtilities.PathComparer);

        return m_runner.RunAsync(
            new BatchOperationDefinition
            {
                OperationName = "Checkout " + branch,
                Targets = targets,
                WorkKind = GitWorkKind.LocalWrite,
                CancelPolicy = BatchCancelPolicy.StopDispatchOnly,
                Progress = progress,
                ReconfirmIdentity = identityByPath is null
                    ? null
                    : async (target, token) =>
                    {
                        // A target with no prepared identity fails reconfirmation.
                        if (!identityByPath.TryGetValue(target.RepositoryPath, out var identity))
                            return false;

                        var status = await m_queries.GetStatusAsync(target.RepositoryPath, true, token);
                        // The repository still matches only if all of these hold: status reads
                        // cleanly, HEAD and the current branch equal those recorded when the plan
                        // was prepared, and the plan targeted this same branch. Comparisons are
                        // ordinal, so a case difference is a mismatch.
                        return !status.IsFaulted &&
                               string.Equals(status.HeadCommitId, identity.SourceCommit, StringComparison.Ordinal) &&
                               string.Equals(status.CurrentBranch, identity.CurrentBranch, StringComparison.Ordinal) &&
                               string.Equals(identity.TargetRef, branch, StringComparison.Ordinal);
                    },
                Preflight = async (target, token) =>
                {
                    // An explicit skip decision wins before any git call is made.
                    if (decisionByPath.TryGetValue(target.RepositoryPath, out var decision) && decision.Skip)
                        return BatchPreflightDecision.Skip("Skipped by choice.");

                    var candidate = await m_queries.InspectCheckoutAsync(target.RepositoryPath, branch, token);
                    // Stored even when the candidate carries an error. Execute reads it back with
                    // the indexer, which throws for a target that never reached this point.
                    candidateByPath[target.RepositoryPath] = candidate;

                    // The checks run in this order. An inspection error is therefore reported
                    // before branch state is looked at, and an already-current branch is skipped
                    // even if a merge or conflicts are pending.
                    if (candidate.Error is not null)
                        return BatchPreflightDecision.Fail(candidate.Error);
                    if (candidate.IsCurrentBranch)
                        return BatchPreflightDecision.Skip("Already on " + branch + ".");
                    if (candidate.Interrupt != RepositoryInterruptState.None)
                        return BatchPreflightDecision.Fail("An unfinished " + DescribeInterrupt(candidate.Interrupt) +
                                                           " has to be resolved first.");
                    if (candidate.HasConflicts)
                        return BatchPreflightDecision.Fail("The repository has unresolved conflicts.");

                    var hasDecision = decisionByPath.TryGetValue(target.RepositoryPath, out var entry);
                    // The branch exists neither locally nor on any remote. It runs only when the
                    // user chose to create it from HEAD, otherwise it is skipped; Execute then
                    // takes its final branch and sets CreateIfMissing.
                    if (!candidate.HasLocalBranch && candidate.RemotesWithBranch.Count == 0)
                        return hasDecision && entry!.CreateFromHead
                            ? BatchPreflightDecision.Run
                            : BatchPreflightDecision.Skip("No branch named " + branch +
                                                          " exists locally or on any remote.");

                    // With no local branch and several remotes carrying it, the user must name a
                    // remote, and an empty TrackRemote counts as no choice. Example: a branch on
                    // origin and upstream with no decision fails with "exists on origin,
                    // upstream".
                    if (!candidate.HasLocalBranch && candidate.IsAmbiguous)
                        if (!hasDecision || string.IsNullOrEmpty(entry!.TrackRemote))
                            return BatchPreflightDecision.Fail(branch + " exists on " +
                                                               string.Join(", ", candidate.RemotesWithBranch) +
                                                               ". Choose which remote to track.");

                    return BatchPreflightDecision.Run;
                },
                Execute = async (target, token) =>
                {
                    // Uses the indexer rather than TryGetValue, so it depends on the entry that
                    // Preflight stored.
                    var candidate = candidateByPath[target.RepositoryPath];
                    decisionByPath.TryGetValue(target.RepositoryPath, out var decision);

                    CheckoutRequest request;
                    // A local branch wins over remotes. A remote-only branch tracks the chosen
                    // remote, or the first listed remote when there is no non-empty choice. When
                    // neither exists, the branch is created.
                    if (candidate.HasLocalBranch)
                        request = new CheckoutRequest { Branch = branch, Force = force };
                    else if (candidate.RemotesWithBranch.Count > 0)
                        request = new CheckoutRequest
                        {
                            Branch = branch,
                            TrackRemote = decision?.TrackRemote is { Length: > 0 } trackRemote
                                ? trackRemote
                                : candidate.RemotesWithBranch[0],
                            Force = force
                        };
                    else
                        request = new CheckoutRequest { Branch = branch, CreateIfMissing = true, Force = force };

                    var result = await m_commands.CheckoutAsync(target.RepositoryPath, request, token);
                    // Status is refreshed whether or not checkout succeeded, so the published
                    // state also reflects a failed checkout. The refreshed branch label feeds the
                    // success message, falling back to the requested name when the label is null.
                    var status = await RefreshQuietlyAsync(target.RepositoryPath, token);
                    if (result.Succeeded)
                        InvalidateMetadata(target, RepositoryMetadataField.Branches);

                    // A dirty working tree gets its own actionable message. Every other failure
                    // goes through DescribeFailure.
                    return !result.Succeeded
                        ? result.FailureKind == GitFailureKind.DirtyWorkingTree
                            ? BatchItemOutcome.Failed(
                                "Local changes would be overwritten. Commit, stash or discard them first.", result)
                            : BatchItemOutcome.Failed(DescribeFailure(result), result)
                        : BatchItemOutcome.Success(result, "Now on " + (status?.BranchLabel ?? branch));
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// Overload with an empty inclusion map. No repository has an entry, so a plain commit is
    /// skipped unless Amend or AllowEmpty is set.
    /// </summary>
    public Task<BatchSummary> CommitAsync(
        IReadOnlyList<BatchTarget> targets,
        CommitRequest request,
        IProgress<BatchItemUpdate>? progress,
        CancellationToken cancellationToken,
        bool allowAmendPublished = false)
    {
        return CommitAsync(targets, request,
            new Dictionary<string, IReadOnlyList<string>>(PathUtilities.PathComparer), progress, cancellationToken,
            allowAmendPublished);
    }

    /// <summary>
    /// Overload without rename baselines, so an amend removes no rename source paths from the
    /// index.
    /// </summary>
    public Task<BatchSummary> CommitAsync(
        IReadOnlyList<BatchTarget> targets,
        CommitRequest request,
        IReadOnlyDictionary<string, IReadOnlyList<string>> inclusionByRepository,
        IProgress<BatchItemUpdate>? progress,
        CancellationToken cancellationToken,
        bool allowAmendPublished = false)
    {
        return CommitAsync(targets, request, inclusionByRepository, null, progress, cancellationToken,
            allowAmendPublished);
    }

    /// <summary>
    /// Full commit batch. inclusionByRepository lists the paths to stage for each repository.
    /// baselineTrackedByRepository supplies tracked changes that amend uses to find renames.
    /// allowAmendPublished lets amend proceed on a commit the upstream already contains.
    /// </summary>
    public Task<BatchSummary> CommitAsync(
        IReadOnlyList<BatchTarget> targets,
        CommitRequest request,
        IReadOnlyDictionary<string, IReadOnlyList<string>> inclusionByRepository,
        IReadOnlyDictionary<string, IReadOnlyList<FileChange>>? baselineTrackedByRepository,
        IProgress<BatchItemUpdate>? progress,
        CancellationToken cancellationToken,
        bool allowAmendPublished = false)
    {
        _ = m_staging;

        return m_runner.RunAsync(
            new BatchOperationDefinition
            {
                OperationName = request.Amend ? "Amend commit" : "Commit",
                Targets = targets,
                WorkKind = GitWorkKind.LocalWrite,
                Progress = progress,
                Preflight = async (target, token) =>
                {
                    // A faulted status or unresolved conflicts fail the repository before any file
                    // is touched.
                    var status = await m_queries.GetStatusAsync(target.RepositoryPath, true, token);
                    if (status.IsFaulted)
                        return BatchPreflightDecision.Fail(status.Error);
                    if (status.HasConflicts)
                        return BatchPreflightDecision.Fail(
                            "The repository has unresolved conflicts, so it cannot be committed.");
                    inclusionByRepository.TryGetValue(target.RepositoryPath, out var inclusion);
                    // With nothing included, a plain commit is skipped; amend and AllowEmpty
                    // commits may run with no paths.
                    if ((inclusion is not { Count: > 0 }) && !request.Amend && !request.AllowEmpty)
                        return BatchPreflightDecision.Skip("No files are included in the commit.");
                    // Amend is skipped when HEAD counts as published, meaning it has an upstream
                    // and is not ahead of it. Example: Ahead 0 with an upstream skips, Ahead 1
                    // runs. A branch without an upstream is never treated as published here.
                    if (request.Amend && !allowAmendPublished && status.HasUpstream && status.Ahead == 0)
                        return BatchPreflightDecision.Skip(
                            "HEAD is already on its upstream, so amend was skipped.");
                    return BatchPreflightDecision.Run;
                },
                Execute = async (target, token) =>
                {
                    // The inclusion is read again at execution time. paths becomes an empty list
                    // when the repository has no entry.
                    inclusionByRepository.TryGetValue(target.RepositoryPath, out var inclusion);
                    var paths = inclusion ?? [];

                    // Same rule as in Preflight, checked again against the list actually used.
                    if (paths.Count == 0 && !request.Amend && !request.AllowEmpty)
                        return BatchItemOutcome.Skipped("No files are included in the commit.");

                    // Amend path. It restores the staged state of all paths from HEAD's first
                    // parent, then stages only the selected paths before the amend commit.
                    if (request.Amend)
                    {
                        var head = await m_queries.GetCommitDetailsAsync(target.RepositoryPath, "HEAD", token);
                        if (head is null)
                            return BatchItemOutcome.Failed("Could not read HEAD, so amend cannot proceed.");

                        // A commit with no parents makes FirstOrDefault yield null, and the fixed
                        // revision id below is used instead.
                        var parent = head.Commit.ParentIds.FirstOrDefault();
                        var parentRevision = string.IsNullOrEmpty(parent)
                            ? "4b825dc642cb6eb9a060e54bf8d69288fbee4904"
                            : parent;

                        var restore = await m_commands.RestoreStagedFromRevisionAsync(target.RepositoryPath,
                            parentRevision,
                            ["."],
                            token);
                        // An empty-index error, as recognized by StagingService, is tolerated. Any
                        // other restore failure stops the amend before the commit.
                        if (!restore.Succeeded && !StagingService.IsEmptyIndexError(restore.FailureSummary))
                            return BatchItemOutcome.Failed(DescribeFailure(restore), restore);

                        if (paths.Count > 0)
                        {
                            var selectionStage =
                                await m_commands.StagePathsAsync(target.RepositoryPath, paths, token);
                            if (!selectionStage.Succeeded)
                                return BatchItemOutcome.Failed(DescribeFailure(selectionStage), selectionStage);
                        }

                        // For each selected path that the baseline marks as a rename, the rename's
                        // original path is removed from the index, so it is not carried over from
                        // the parent's index into the amend.
                        if (baselineTrackedByRepository is not null &&
                            baselineTrackedByRepository.TryGetValue(target.RepositoryPath, out var baselineTracked) &&
                            baselineTracked is { Count: > 0 })
                        {
                            // Matching against the selected paths is ordinal and case-sensitive.
                            var selected = new HashSet<string>(paths, StringComparer.Ordinal);
                            foreach (var change in baselineTracked)
                                if (change.Kind == ChangeKind.Renamed &&
                                    !string.IsNullOrEmpty(change.OriginalPath) &&
                                    selected.Contains(change.Path))
                                {
                                    var removeSource =
                                        await m_commands.RemoveCachedAsync(target.RepositoryPath,
                                            new[] { change.OriginalPath }, token);
                                    // Empty-index errors are tolerated here as well. Any other
                                    // failure stops the amend, even if earlier rename sources were
                                    // already removed.
                                    if (!removeSource.Succeeded &&
                                        !StagingService.IsEmptyIndexError(removeSource.FailureSummary))
                                        return BatchItemOutcome.Failed(DescribeFailure(removeSource), removeSource);
                                }
                        }
                    }
                    else
                    {
                        // Plain commit. Everything staged is unstaged first, so only the included
                        // paths end up in the commit, whatever was staged before.
                        var reset = await m_commands.RestoreStagedAsync(target.RepositoryPath, token);
                        if (!reset.Succeeded && !StagingService.IsEmptyIndexError(reset.FailureSummary))
                            return BatchItemOutcome.Failed(DescribeFailure(reset), reset);

                        if (paths.Count > 0)
                        {
                            var stage = await m_commands.StagePathsAsync(target.RepositoryPath, paths, token);
                            if (!stage.Succeeded)
                                return BatchItemOutcome.Failed(DescribeFailure(stage), stage);
                        }
                    }

                    // Amend always commits with AllowEmpty set, so an amend with no file changes
                    // still reaches the commit call.
                    var commitRequest = request.Amend ? request with { AllowEmpty = true } : request;

                    var result = await m_commands.CommitAsync(target.RepositoryPath, commitRequest, token);
                    // Refreshed regardless of outcome, so the published status shows the index
                    // after staging even when the commit failed.
                    var status = await RefreshQuietlyAsync(target.RepositoryPath, token);
                    if (result.Succeeded)
                    {
                        // Only recent commits are invalidated; the branch list stays cached.
                        InvalidateMetadata(target, RepositoryMetadataField.RecentCommits);
                        return BatchItemOutcome.Success(result);
                    }
                    // Gerrit's commit-msg hook can reject a commit that was built correctly; a bare
                    // exit code would send people hunting for an unrelated problem.
                    return result.FailureKind == GitFailureKind.HookRejected
                        ? BatchItemOutcome.Failed("A Git hook rejected the commit: " + result.FailureSummary,
                            result)
                        : BatchItemOutcome.Failed(DescribeFailure(result), result);
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// Gathers, in parallel, what an amend needs to know about each repository. Failures are
    /// returned as an AmendInspection with Error set instead of being thrown; only cancellation
    /// propagates.
    /// </summary>
    public async Task<IReadOnlyList<AmendInspection>> InspectAmendAsync(IReadOnlyList<BatchTarget> targets,
        CancellationToken cancellationToken)
    {
        return await Task.WhenAll(targets.Select(async target =>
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
                            return new AmendInspection
                            {
                                RepositoryPath = target.RepositoryPath,
                                RepositoryName = target.RepositoryName,
                                Error = status.Error
                            };

                        var head = await m_queries.GetCommitDetailsAsync(target.RepositoryPath, "HEAD", token);
                        if (head is null)
                            return new AmendInspection
                            {
                                RepositoryPath = target.RepositoryPath,
                                RepositoryName = target.RepositoryName,
                                Error = "Could not read HEAD."
                            };

                        // IsPublished follows the same rule as the commit preflight's amend guard:
                        // an upstream is present and Ahead is 0. HasStaged is also true when there
                        // are only unstaged changes.
                        return new AmendInspection
                        {
                            RepositoryPath = target.RepositoryPath,
                            RepositoryName = target.RepositoryName,
                            HeadSummary = head.Commit.Summary,
                            HeadBody = head.Commit.Body,
                            HeadCommitId = head.Commit.Id,
                            HasUpstream = status.HasUpstream,
                            Ahead = status.Ahead,
                            IsPublished = status.HasUpstream && status.Ahead == 0,
                            HasStaged = status.StagedCount > 0 || status.UnstagedCount > 0,
                            FirstParentId = head.Commit.ParentIds.FirstOrDefault(),
                            HeadPaths = HeadPathsFrom(head.Files)
                        };
                    },
                    cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any exception other than cancellation, including one from the scheduler, becomes
                // an error entry, so one repository cannot fail the whole inspection.
                return new AmendInspection
                    { RepositoryPath = target.RepositoryPath, RepositoryName = target.RepositoryName, Error = ex.Message };
            }
        }));
    }

    /// <summary>
    /// Collects every path HEAD touched, including original paths, as a distinct ordinal set, and
    /// drops empty paths. Example: a rename from a.txt to b.txt plus an edit to c.txt yields a.txt,
    /// b.txt and c.txt, in no guaranteed order.
    /// </summary>
    private static IReadOnlyList<string> HeadPathsFrom(IReadOnlyList<CommitFileChange> files)
    {
        // Returns the shared empty array without allocating a set.
        if (files.Count == 0) return Array.Empty<string>();

        var paths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var change in files)
        {
            if (change.Path.Length > 0) paths.Add(change.Path);
            var original = change.OriginalPath;
            if (original is not null && original.Length > 0) paths.Add(original);
        }

        return paths.ToArray();
    }
}
