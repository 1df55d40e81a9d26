using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Read-only inspection of a repository through git: status, diffs, blame, history, refs and
/// blobs.
/// </summary>
public interface IGitQueryService
{
    Task<RepoStatusSnapshot> GetStatusAsync(string repositoryPath, bool isBackgroundRefresh, CancellationToken cancellationToken);
    Task<DiffDocument> GetDiffAsync(string repositoryPath, DiffRequest request, CancellationToken cancellationToken);
    Task<BlameResult> GetBlameAsync(
        string repositoryPath,
        string path,
        string? revision,
        CancellationToken cancellationToken,
        int? lineStart = null,
        int? lineEnd = null);
    /// <summary>Null when the commit cannot be read.</summary>
    Task<CommitDetails?> GetCommitDetailsAsync(string repositoryPath, string commitId, CancellationToken cancellationToken);
    Task<IReadOnlyList<CommitInfo>> GetUnpushedCommitsAsync(string repositoryPath, string upstream, CancellationToken cancellationToken);
    Task<IReadOnlyList<CommitInfo>> GetRangeCommitsAsync(
        string repositoryPath, string revisionRange, int take, CancellationToken cancellationToken);
    Task<string?> GetConfigValueAsync(string repositoryPath, string key, CancellationToken cancellationToken);
    Task<string?> ResolveRevisionAsync(string repositoryPath, string revision, CancellationToken cancellationToken);
    Task<IReadOnlyList<GrepMatch>> GrepAsync(string repositoryPath, GrepQuery query, CancellationToken cancellationToken);
    Task<IReadOnlyList<string>> FindFilesAsync(
        string repositoryPath, string pattern, int max, CancellationToken cancellationToken);
    /// <summary>Tracked and untracked, not ignored, files whose path or name contains <paramref name="needle"/>.</summary>
    Task<IReadOnlyList<string>> ListMatchingWorkingTreeFilesAsync(
        string repositoryPath, string needle, int max, CancellationToken cancellationToken);
    /// <summary>The paths a clean with <paramref name="request"/> would remove.</summary>
    Task<IReadOnlyList<string>> GetCleanCandidatesAsync(
        string repositoryPath, CleanRequest request, CancellationToken cancellationToken);
    Task<CheckoutCandidate> InspectCheckoutAsync(string repositoryPath, string branchName, CancellationToken cancellationToken);
    Task<byte[]?> ReadIndexStageAsync(string repositoryPath, string path, IndexStage stage, CancellationToken cancellationToken);
    Task<byte[]?> ReadBlobAsync(string repositoryPath, string revision, string path, CancellationToken cancellationToken);
    /// <summary>
    /// Per-file added/deleted line counts of the working tree against HEAD, keyed by path.
    /// </summary>
    Task<IReadOnlyDictionary<string, CommitFileChange>> GetHeadWorkTreeNumstatAsync(string repositoryPath, CancellationToken cancellationToken);
    /// <summary>
    /// Per-file added/deleted line counts of the working tree against <paramref name="revision"/>
    /// (blank means HEAD), keyed by path; empty when the revision is invalid or git fails.
    /// </summary>
    Task<IReadOnlyDictionary<string, CommitFileChange>> GetWorkTreeNumstatAsync(
        string repositoryPath, string revision, CancellationToken cancellationToken);
    /// <summary>
    /// The files whose working-tree content differs from <paramref name="revision"/> (blank means
    /// HEAD).
    /// </summary>
    Task<IReadOnlyList<FileChange>> GetWorkTreeChangesAsync(
        string repositoryPath, string revision, CancellationToken cancellationToken);
    Task<IReadOnlyList<BranchInfo>> GetBranchesAsync(string repositoryPath, CancellationToken cancellationToken);
    Task<IReadOnlyList<RemoteInfo>> GetRemotesAsync(string repositoryPath, CancellationToken cancellationToken);
    Task<IReadOnlyList<TagInfo>> GetTagsAsync(string repositoryPath, CancellationToken cancellationToken);
    Task<SparseCheckoutState> GetSparseCheckoutStateAsync(string repositoryPath, CancellationToken cancellationToken);
    Task<IReadOnlyList<StashInfo>> GetStashesAsync(string repositoryPath, CancellationToken cancellationToken);
    Task<IReadOnlyList<SubmoduleInfo>> GetSubmodulesAsync(string repositoryPath, CancellationToken cancellationToken);
    Task<IReadOnlyList<WorktreeInfo>> GetWorktreesAsync(string repositoryPath, CancellationToken cancellationToken);
}
