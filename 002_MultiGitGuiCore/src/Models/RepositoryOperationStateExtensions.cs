namespace MultiGitGui.Core.Models;

/// <summary>
/// Extension methods for <see cref="RepositoryOperationState"/>.
/// </summary>
public static class RepositoryOperationStateExtensions
{
    /// <summary>
    /// Returns <c>true</c> if the state represents a terminal (non-transient) outcome,
    /// from Success through RequiresAttention.
    /// </summary>
    public static bool IsTerminal(this RepositoryOperationState state) =>
        state is >= RepositoryOperationState.Success
               and <= RepositoryOperationState.RequiresAttention;

    /// <summary>
    /// Returns <c>true</c> if the state represents a problem that needs operator awareness —
    /// i.e. Failed or RequiresAttention.
    /// </summary>
    public static bool IsProblem(this RepositoryOperationState state) =>
        state is RepositoryOperationState.Failed
               or RepositoryOperationState.RequiresAttention;
}
