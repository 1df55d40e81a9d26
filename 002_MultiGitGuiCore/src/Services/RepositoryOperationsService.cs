/*
 * Holds the collaborators shared by every partial declaration of this service: git commands and
 * queries, the batch runner, published repository state, the hook service, the scheduler and the
 * metadata cache.
 */
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

// Repository-level orchestration over the single-repository git commands.
public sealed partial class RepositoryOperationsService
{
    private readonly IGitCommandService m_commands;
    private readonly IGitQueryService m_queries;
    private readonly IBatchOperationRunner m_runner;
    private readonly IRepositoryStateService m_state;
    private readonly IGerritHookService m_hooks;
    private readonly IRepositoryOperationScheduler m_scheduler;
    private readonly IRepositoryMetadataSnapshotCache m_metadata;
    /// <summary>
    /// Optional; null when no staging service was supplied to the constructor.
    /// </summary>
    private readonly StagingService? m_staging;

    /// <summary>
    /// Stores the dependencies as given, with no null checks.
    /// </summary>
    public RepositoryOperationsService(
        IGitCommandService commands,
        IGitQueryService queries,
        IBatchOperationRunner batch,
        IRepositoryStateService state,
        IGerritHookService gerritHooks,
        IRepositoryOperationScheduler scheduler,
        IRepositoryMetadataSnapshotCache metadata,
        StagingService? staging = null)
    {
        m_commands = commands;
        m_queries = queries;
        m_runner = batch;
        m_state = state;
        m_hooks = gerritHooks;
        m_scheduler = scheduler;
        m_metadata = metadata;
        m_staging = staging;
    }
}
