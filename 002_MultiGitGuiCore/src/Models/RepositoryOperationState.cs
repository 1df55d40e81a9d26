/*
 * Lists the states of a repository operation, from Idle to RequiresAttention.
 */
namespace MultiGitGui.Core.Models;

public enum RepositoryOperationState
{
    Idle,
    Pending,
    Preflight,
    Running,
    Success,
    Skipped,
    Failed,
    Canceled,
    RequiresAttention
}
