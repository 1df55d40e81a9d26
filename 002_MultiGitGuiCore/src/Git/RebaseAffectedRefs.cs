using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Git;

/// <summary>
/// One ref that a rebase abort will touch, and how. <see cref="Name"/> is the ref name for branches
/// and tags, or a worktree path for <see cref="RebaseAffectedRefKind.OtherWorktree"/> rows.
/// </summary>
/// <param name="Name">Ref name, or a worktree path.</param>
/// <param name="Kind">What sort of thing it is.</param>
/// <param name="Disposition">
/// Whether the abort will rewrite it (<see cref="RebaseAffectedRefDisposition.WillUpdate"/>),
/// skip it (<see cref="RebaseAffectedRefDisposition.SkippedCheckedOut"/>,
/// <see cref="RebaseAffectedRefDisposition.SkippedUpdateRefsOff"/>), or merely inform
/// (<see cref="RebaseAffectedRefDisposition.WarningOnly"/>).
/// </param>
public sealed record RebaseAffectedRef(
    string Name,
    RebaseAffectedRefKind Kind,
    RebaseAffectedRefDisposition Disposition);

/// <summary>
/// Maps the commits a rebase has rewritten onto the local branches, remote-tracking refs, tags and
/// other worktrees that reference them.
/// </summary>
public static class RebaseAffectedRefs
{
    /// <summary>
    /// Classifies every ref pointing at one of <paramref name="rewrittenCommitIds"/>. Branch rows come
    /// first in <paramref name="branches"/> order, then tag rows, then one
    /// <see cref="RebaseAffectedRefKind.OtherWorktree"/> row per other worktree whose HEAD is a
    /// rewritten commit. An empty id list gives an empty result.
    /// </summary>
    public static IReadOnlyList<RebaseAffectedRef> Classify(
        IReadOnlyList<string> rewrittenCommitIds,
        IReadOnlyList<BranchInfo> branches,
        IReadOnlyList<TagInfo> tags,
        IReadOnlyList<WorktreeInfo> worktrees,
        string repositoryPath,
        bool updateRefsEnabled,
        bool supportsUpdateRefs)
    {
        if (rewrittenCommitIds.Count == 0)
        {
            return [];
        }

        // Commit ids are compared case-insensitively throughout, so upper- and lower-case hex
        // forms of the same id match.
        var rewritten = new HashSet<string>(rewrittenCommitIds, StringComparer.OrdinalIgnoreCase);

        // A branch checked out in any worktree is skipped by the abort, whatever the worktree's path.
        var checkedOutBranches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every worktree counts here, including the one at repositoryPath, unlike the
        // other-worktree rows below.
        foreach (var worktree in worktrees)
        {
            if (worktree.Branch is { Length: > 0 } branch)
            {
                checkedOutBranches.Add(branch);
            }
        }

        var otherWorktrees = new List<RebaseAffectedRef>();
        foreach (var worktree in worktrees)
        {
            // The worktree being rebased is excluded, so only other worktrees produce warning
            // rows.
            if (PathUtilities.AreSame(worktree.Path, repositoryPath))
            {
                continue;
            }

            if (worktree.HeadCommitId is { Length: > 0 } head && rewritten.Contains(head))
            {
                otherWorktrees.Add(new RebaseAffectedRef(
                    worktree.Path,
                    RebaseAffectedRefKind.OtherWorktree,
                    RebaseAffectedRefDisposition.WarningOnly));
            }
        }

        var affected = new List<RebaseAffectedRef>();
        foreach (var branch in branches)
        {
            // A branch with no tip id is never reported.
            if (branch.TipCommitId is not { Length: > 0 } tip || !rewritten.Contains(tip))
            {
                continue;
            }

            // Remote-tracking refs are checked before the checked-out test and are only ever
            // warnings, since the abort does not move them.
            if (branch.IsRemote)
            {
                affected.Add(new RebaseAffectedRef(
                    branch.Name,
                    RebaseAffectedRefKind.RemoteTracking,
                    RebaseAffectedRefDisposition.WarningOnly));
                continue;
            }

            // This test comes before the update-refs test, so a checked-out branch is reported as
            // skipped for that reason even when update-refs is on.
            if (checkedOutBranches.Contains(branch.Name))
            {
                affected.Add(new RebaseAffectedRef(
                    branch.Name,
                    RebaseAffectedRefKind.LocalBranch,
                    RebaseAffectedRefDisposition.SkippedCheckedOut));
                continue;
            }

            // A branch is rewritten only when update-refs is both enabled and supported; either
            // one off yields the update-refs-off skip.
            var disposition = updateRefsEnabled && supportsUpdateRefs
                ? RebaseAffectedRefDisposition.WillUpdate
                : RebaseAffectedRefDisposition.SkippedUpdateRefsOff;

            affected.Add(new RebaseAffectedRef(
                branch.Name,
                RebaseAffectedRefKind.LocalBranch,
                disposition));
        }

        foreach (var tag in tags)
        {
            if (!rewritten.Contains(tag.TargetCommitId))
            {
                continue;
            }

            // The abort never rewrites a tag, so a matching one is only reported.
            affected.Add(new RebaseAffectedRef(
                tag.Name,
                RebaseAffectedRefKind.Tag,
                RebaseAffectedRefDisposition.WarningOnly));
        }

        // Worktree rows are collected first but appended last, keeping the branch, tag, worktree
        // order promised to callers.
        affected.AddRange(otherWorktrees);
        return affected;
    }
}
