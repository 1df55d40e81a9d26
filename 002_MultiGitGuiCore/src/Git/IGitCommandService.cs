/*
 * Declares one async method per git operation, and each returns a Task of GitCommandResult, so
 * callers get a command result rather than parsed data. Every method takes a CancellationToken as
 * its last parameter. All but CloneAsync and InitAsync take the repository path first. Options
 * arrive either as request types (fetch, pull, checkout, merge, rebase, clean, commit, stash, tag,
 * clone) or as plain arguments.
 */
namespace MultiGitGui.Core.Git;

public interface IGitCommandService
{
    Task<GitCommandResult> FetchAsync(string repositoryPath, FetchRequest request, CancellationToken cancellationToken);

    Task<GitCommandResult> PullAsync(string repositoryPath, PullRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Push takes a PushPlanItem rather than a request type.
    /// </summary>
    Task<GitCommandResult> PushAsync(string repositoryPath, PushPlanItem plan, CancellationToken cancellationToken);

    Task<GitCommandResult> CheckoutAsync(string repositoryPath, CheckoutRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Checkout comes in two forms: one driven by a CheckoutRequest and one that takes a bare
    /// revision string.
    /// </summary>
    Task<GitCommandResult> CheckoutRevisionAsync(string repositoryPath, string revision, CancellationToken cancellationToken);
    /// <summary>
    /// startPoint is nullable by signature, and the checkout flag is passed separately from the
    /// branch name.
    /// </summary>
    Task<GitCommandResult> CreateBranchAsync(string repositoryPath, string name, string? startPoint, bool checkout, CancellationToken cancellationToken);
    Task<GitCommandResult> DeleteBranchAsync(string repositoryPath, string name, bool force, CancellationToken cancellationToken);
    /// <summary>
    /// Deleting a remote branch takes the remote and the branch as separate strings, unlike
    /// DeleteBranchAsync, which takes one name and a force flag.
    /// </summary>
    Task<GitCommandResult> DeleteRemoteBranchAsync(string repositoryPath, string remote, string branch, CancellationToken cancellationToken);
    Task<GitCommandResult> RenameBranchAsync(string repositoryPath, string oldName, string newName, CancellationToken cancellationToken);
    Task<GitCommandResult> SetUpstreamAsync(string repositoryPath, string branch, string upstream, CancellationToken cancellationToken);
    Task<GitCommandResult> MergeAsync(string repositoryPath, MergeRequest request, CancellationToken cancellationToken);
    Task<GitCommandResult> RebaseAsync(string repositoryPath, RebaseRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// One call pairs a SequencerAction (continue, abort, skip, quit) with a SequencerOperation
    /// (merge, rebase, cherry-pick, revert, mailbox apply), both declared in SequencerTypes.cs. The
    /// signature itself does not limit which pairs may be passed.
    /// </summary>
    Task<GitCommandResult> RunSequencerAsync(string repositoryPath, SequencerOperation operation, SequencerAction action, CancellationToken cancellationToken);
    /// <summary>
    /// mode is one of Soft, Mixed, Hard, Keep or Merge, matching git reset's modes, and revision
    /// names the target.
    /// </summary>
    Task<GitCommandResult> ResetAsync(string repositoryPath, ResetMode mode, string revision, CancellationToken cancellationToken);
    Task<GitCommandResult> CleanAsync(string repositoryPath, CleanRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// StageAsync and StagePathsAsync share one parameter list, while StageAllAsync takes no paths
    /// at all.
    /// </summary>
    Task<GitCommandResult> StageAsync(string repositoryPath, IReadOnlyList<string> paths, CancellationToken cancellationToken);
    Task<GitCommandResult> StageAllAsync(string repositoryPath, CancellationToken cancellationToken);
    Task<GitCommandResult> UnstageAsync(string repositoryPath, IReadOnlyList<string> paths, CancellationToken cancellationToken);
    Task<GitCommandResult> DiscardWorkingTreeAsync(string repositoryPath, IReadOnlyList<string> paths, CancellationToken cancellationToken);
    Task<GitCommandResult> RemoveUntrackedAsync(string repositoryPath, IReadOnlyList<string> paths, CancellationToken cancellationToken);
    /// <summary>
    /// RestoreStagedAsync takes no path list, unlike the path-based restore methods that follow it.
    /// </summary>
    Task<GitCommandResult> RestoreStagedAsync(string repositoryPath, CancellationToken cancellationToken);
    Task<GitCommandResult> StagePathsAsync(string repositoryPath, IReadOnlyList<string> paths, CancellationToken cancellationToken);
    Task<GitCommandResult> RestoreFromHeadAsync(string repositoryPath, IReadOnlyList<string> paths, CancellationToken cancellationToken);
    /// <summary>
    /// Both revision-based restores take the revision before the paths, and their names differ only
    /// by Staged.
    /// </summary>
    Task<GitCommandResult> RestoreStagedFromRevisionAsync(string repositoryPath, string revision, IReadOnlyList<string> paths, CancellationToken cancellationToken);
    Task<GitCommandResult> RestoreFromRevisionAsync(string repositoryPath, string revision, IReadOnlyList<string> paths, CancellationToken cancellationToken);
    Task<GitCommandResult> RemoveCachedAsync(string repositoryPath, IReadOnlyList<string> paths, CancellationToken cancellationToken);
    /// <summary>
    /// The patch is passed as a string, and its target and direction use types nested in
    /// PatchBuilder.
    /// </summary>
    Task<GitCommandResult> ApplyPatchAsync(string repositoryPath, string patch, PatchBuilder.ApplyTarget target, PatchBuilder.ApplyDirection direction, CancellationToken cancellationToken);
    Task<GitCommandResult> CommitAsync(string repositoryPath, CommitRequest request, CancellationToken cancellationToken);
    Task<GitCommandResult> StashSaveAsync(string repositoryPath, StashRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// A stash entry is chosen by an int index, and pop and restoreIndex are independent flags.
    /// </summary>
    Task<GitCommandResult> StashApplyAsync(string repositoryPath, int index, bool pop, bool restoreIndex, CancellationToken cancellationToken);
    Task<GitCommandResult> StashDropAsync(string repositoryPath, int index, CancellationToken cancellationToken);
    Task<GitCommandResult> CreateTagAsync(string repositoryPath, TagRequest request, CancellationToken cancellationToken);
    Task<GitCommandResult> DeleteTagAsync(string repositoryPath, string name, CancellationToken cancellationToken);
    /// <summary>
    /// One method covers pushing a tag to a named remote, with a delete flag on the same call.
    /// </summary>
    Task<GitCommandResult> PushTagAsync(string repositoryPath, string remote, string name, bool delete, CancellationToken cancellationToken);
    Task<GitCommandResult> AddRemoteAsync(string repositoryPath, string name, string url, CancellationToken cancellationToken);
    Task<GitCommandResult> RemoveRemoteAsync(string repositoryPath, string name, CancellationToken cancellationToken);
    Task<GitCommandResult> RenameRemoteAsync(string repositoryPath, string name, string newName, CancellationToken cancellationToken);
    /// <summary>
    /// The pushUrl flag is the only thing that sets this call apart from a plain URL change.
    /// </summary>
    Task<GitCommandResult> SetRemoteUrlAsync(string repositoryPath, string name, string url, bool pushUrl, CancellationToken cancellationToken);
    /// <summary>
    /// Cherry-pick and revert both take a list of revisions and a noCommit flag. IGitRebaseCommands
    /// has its own CherryPickAsync, which takes a CherryPickRequest instead.
    /// </summary>
    Task<GitCommandResult> CherryPickAsync(string repositoryPath, IReadOnlyList<string> revisions, bool noCommit, CancellationToken cancellationToken);
    Task<GitCommandResult> RevertAsync(string repositoryPath, IReadOnlyList<string> revisions, bool noCommit, CancellationToken cancellationToken);
    /// <summary>
    /// This plural form takes no path. UpdateSubmoduleAsync further down takes one path and adds a
    /// remote flag.
    /// </summary>
    Task<GitCommandResult> UpdateSubmodulesAsync(string repositoryPath, bool initialize, bool recursive, CancellationToken cancellationToken);
    Task<GitCommandResult> AddSubmoduleAsync(string repositoryPath, string url, string path, string? branch, CancellationToken cancellationToken);
    /// <summary>
    /// paths is the only nullable path list in this interface.
    /// </summary>
    Task<GitCommandResult> SyncSubmodulesAsync(string repositoryPath, IReadOnlyList<string>? paths, bool recursive, CancellationToken cancellationToken);
    Task<GitCommandResult> DeinitSubmoduleAsync(string repositoryPath, string path, bool force, CancellationToken cancellationToken);
    Task<GitCommandResult> UpdateSubmoduleAsync(string repositoryPath, string path, bool initialize, bool recursive, bool remote, CancellationToken cancellationToken);
    Task<GitCommandResult> SetSubmoduleBranchAsync(string repositoryPath, string path, string? branch, CancellationToken cancellationToken);
    /// <summary>
    /// Clone and init take no repository path: clone takes only a CloneRequest, and init takes a
    /// directory, an optional initial branch and a bare flag.
    /// </summary>
    Task<GitCommandResult> CloneAsync(CloneRequest request, CancellationToken cancellationToken);
    Task<GitCommandResult> InitAsync(string directory, string? initialBranch, bool bare, CancellationToken cancellationToken);
    /// <summary>
    /// branch and startPoint are nullable, and createBranch and detach are separate flags.
    /// </summary>
    Task<GitCommandResult> AddWorktreeAsync(string repositoryPath, string worktreePath, string? branch, string? startPoint, bool createBranch, bool detach, CancellationToken cancellationToken);
    Task<GitCommandResult> RemoveWorktreeAsync(string repositoryPath, string worktreePath, bool force, CancellationToken cancellationToken);
    Task<GitCommandResult> LockWorktreeAsync(string repositoryPath, string worktreePath, CancellationToken cancellationToken);
    Task<GitCommandResult> UnlockWorktreeAsync(string repositoryPath, string worktreePath, CancellationToken cancellationToken);
    Task<GitCommandResult> PruneWorktreesAsync(string repositoryPath, CancellationToken cancellationToken);
    Task<GitCommandResult> MoveWorktreeAsync(string repositoryPath, string worktreePath, string newPath, CancellationToken cancellationToken);
    /// <summary>
    /// Sparse checkout: init and set take a cone flag, and add takes patterns only. List returns
    /// its output inside a GitCommandResult rather than as a collection.
    /// </summary>
    Task<GitCommandResult> SparseCheckoutInitAsync(string repositoryPath, bool cone, CancellationToken cancellationToken);
    Task<GitCommandResult> SparseCheckoutSetAsync(string repositoryPath, IReadOnlyList<string> patterns, bool cone, CancellationToken cancellationToken);
    Task<GitCommandResult> SparseCheckoutAddAsync(string repositoryPath, IReadOnlyList<string> patterns, CancellationToken cancellationToken);
    Task<GitCommandResult> SparseCheckoutListAsync(string repositoryPath, CancellationToken cancellationToken);
    Task<GitCommandResult> SparseCheckoutDisableAsync(string repositoryPath, CancellationToken cancellationToken);
    /// <summary>
    /// side is a ConflictSide applied to one conflicted path.
    /// </summary>
    Task<GitCommandResult> ResolveConflictAsync(string repositoryPath, string path, ConflictSide side, CancellationToken cancellationToken);
}
