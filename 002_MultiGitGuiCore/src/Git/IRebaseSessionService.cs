using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Every call returns the session state afterwards, so the caller redraws from the snapshot rather
/// than tracking phases itself.
/// </summary>
public interface IRebaseSessionService
{
    Task<RebaseSessionSnapshot> InspectAsync(string repositoryPath, CancellationToken cancellationToken);

    Task<RebaseSessionSnapshot> CaptureTodoAsync(string repositoryPath, RebaseStartSpec spec, RebaseTodoTransformIntent intent, CancellationToken cancellationToken);

    /// <summary>
    /// acceptReconciliation confirms a plan that changed since capture; otherwise the session can
    /// stop in NeedsReconfirm.
    /// </summary>
    Task<RebaseSessionSnapshot> StartAsync(string repositoryPath, RebaseStartSpec spec, RebaseTodoTransformIntent intent, bool acceptReconciliation, CancellationToken cancellationToken, IProgress<RebaseReplayProgress>? progress = null);

    Task<RebaseSessionSnapshot> ContinueAsync(string repositoryPath, CancellationToken cancellationToken, IProgress<RebaseReplayProgress>? progress = null);

    Task<RebaseSessionSnapshot> SkipAsync(string repositoryPath, CancellationToken cancellationToken, IProgress<RebaseReplayProgress>? progress = null);

    /// <summary>
    /// Keeps a commit that became empty instead of dropping it.
    /// </summary>
    Task<RebaseSessionSnapshot> KeepEmptyAsync(string repositoryPath, CancellationToken cancellationToken, IProgress<RebaseReplayProgress>? progress = null);

    Task<RebaseSessionSnapshot> AbortAsync(string repositoryPath, CancellationToken cancellationToken);

    /// <summary>
    /// Forgets the recorded session state; unlike AbortAsync it does not undo the rebase.
    /// </summary>
    Task<RebaseSessionSnapshot> ClearAsync(string repositoryPath, CancellationToken cancellationToken);
}
