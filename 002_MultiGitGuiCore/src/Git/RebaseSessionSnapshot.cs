namespace MultiGitGui.Core.Git;

public sealed record RebaseSessionSnapshot
{
    public required RebaseSessionPhase Phase { get; init; }
    /// <summary>
    /// Defaults to NativeRebaseState.None, so a snapshot built without native detection reads as
    /// having no native rebase.
    /// </summary>
    public NativeRebaseState Native { get; init; } = NativeRebaseState.None;
    public RebaseTodoDocument? CapturedTodo { get; init; }
    public RebaseTodoDocument? TransformedTodo { get; init; }
    public RebaseTodoReconciliation? Reconciliation { get; init; }
    /// <summary>
    /// Declared non-nullable but stays null unless an initializer sets it; the same holds for the
    /// other null! string fields.
    /// </summary>
    public string GitDir { get; init; } = null!;
    public string SessionDirectory { get; init; } = null!;
    public GitCommandResult? LastResult { get; init; }
    /// <summary>
    /// Starts as an empty list, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = [];

    // --- fields migrated from RebaseSessionState (schema 2) ---
    public string OriginalHead { get; init; } = null!;
    public string OriginalBranch { get; init; } = null!;
    public string TargetBranch { get; init; } = null!;
    public string Upstream { get; init; } = null!;
    public string Onto { get; init; } = null!;
    public string OntoHash { get; init; } = null!;
    public string CompletedHead { get; init; } = null!;
    public DateTimeOffset? StartedUtc { get; init; }
    public DateTimeOffset? FinishedUtc { get; init; }
    public int RewrittenCount { get; init; }
    public int ReplayIndex { get; init; }
    public int ReplayTotal { get; init; }
    public bool ReplayActive { get; init; }

    /// <summary>
    /// Needs an active replay flag and one of the in-flight phases (a stop included); a stale
    /// ReplayActive left in a finished or degraded phase does not count.
    /// </summary>
    public bool IsReplayInProgress =>
        ReplayActive && Phase is RebaseSessionPhase.Starting
            or RebaseSessionPhase.Running or RebaseSessionPhase.EditStop or RebaseSessionPhase.EmptyStop
            or RebaseSessionPhase.ConflictStop or RebaseSessionPhase.ErrorStop
            or RebaseSessionPhase.Replaying
            or RebaseSessionPhase.Resuming
            or RebaseSessionPhase.Pausing
            or RebaseSessionPhase.Aborting;

    /// <summary>
    /// Degraded is not in the IsReplayInProgress phase list, so a degraded snapshot never reports a
    /// replay in progress.
    /// </summary>
    public bool IsDegraded => Phase == RebaseSessionPhase.Degraded;

    public static RebaseSessionSnapshot None { get; } = new() { Phase = RebaseSessionPhase.None };
}
