/*
 * Git commands grouped for rebase work: starting a rebase, driving the sequencer, amending,
 * committing, forced checkouts and branch moves, cherry-picking, updating refs, resetting and
 * stashing. Several signatures match IGitCommandService exactly. CherryPickAsync here takes a
 * CherryPickRequest instead of a revision list.
 */
namespace MultiGitGui.Core.Git;

public interface IGitRebaseCommands
{
    Task<GitCommandResult> RebaseAsync(string repositoryPath, RebaseRequest request, CancellationToken cancellationToken);
    Task<GitCommandResult> RunSequencerAsync(string repositoryPath, SequencerOperation operation, SequencerAction action, CancellationToken cancellationToken);

    /// <summary>
    /// This overload adds a map of environment overrides. Here the token is not the last parameter,
    /// so callers must pass it before the map.
    /// </summary>
    Task<GitCommandResult> RunSequencerAsync(
        string repositoryPath,
        SequencerOperation operation,
        SequencerAction action,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string> environmentOverrides);
    Task<GitCommandResult> AmendMessageOnlyAsync(string repositoryPath, string message, CancellationToken cancellationToken);
    /// <summary>
    /// messageFile defaults to null, so callers may leave it out, and the token comes before it.
    /// </summary>
    Task<GitCommandResult> CommitAllowEmptyReuseMessageAsync(string repositoryPath, CancellationToken cancellationToken, string? messageFile = null);

    Task<GitCommandResult> ForceCheckoutRevisionAsync(string repositoryPath, string revision, CancellationToken cancellationToken);

    Task<GitCommandResult> ForceMoveBranchAsync(string repositoryPath, string branch, string revision, CancellationToken cancellationToken);
    Task<GitCommandResult> CherryPickAsync(string repositoryPath, CherryPickRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// UpdateRefAsync accepts a null value by signature.
    /// </summary>
    Task<GitCommandResult> UpdateRefAsync(string repositoryPath, string name, string? value, CancellationToken cancellationToken);
    Task<GitCommandResult> ResetAsync(string repositoryPath, ResetMode mode, string revision, CancellationToken cancellationToken);
    Task<GitCommandResult> CommitAsync(string repositoryPath, CommitRequest request, CancellationToken cancellationToken);
    Task<GitCommandResult> StashSaveAsync(string repositoryPath, StashRequest request, CancellationToken cancellationToken);
    Task<GitCommandResult> StashApplyAsync(string repositoryPath, int index, bool pop, bool restoreIndex, CancellationToken cancellationToken);
}
