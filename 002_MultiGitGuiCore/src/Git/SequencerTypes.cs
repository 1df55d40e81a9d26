namespace MultiGitGui.Core.Git;

public enum IndexStage
{
    /// <summary>
    /// Values 1 to 3 follow git's index stage numbers for the merge base, our side and their side.
    /// Stage 0 has no member.
    /// </summary>
    Base = 1,
    Ours = 2,
    Theirs = 3
}

public enum SquashDatePolicy
{
    Keep, Latest, Author, Refresh
}

public enum RebaseSessionPhase
{
    None,
    Captured,
    NeedsReconfirm,
    Running,
    EditStop,
    EmptyStop,
    ConflictStop,
    ErrorStop,
    Completed,
    Aborted,
    Degraded,
    Starting,
    Replaying,
    Pausing,
    Resuming,
    Aborting,
    Failed
}

public enum RebaseTodoAction
{
    Pick, Reword, Edit, Squash, Fixup, Drop,
    Label, Reset, Merge, UpdateRef, Exec, Break
}

public enum RebaseEmptyPolicy
{
    ImpliedStop,
    Keep,
    Drop
}

public enum RebaseReplayPause
{
    None,
    Edit,
    Conflict,
    Empty,
    Error
}

public enum RebaseAffectedRefKind
{
    LocalBranch,
    Tag,
    RemoteTracking,
    OtherWorktree
}

public enum RebaseAffectedRefDisposition
{
    WillUpdate,
    SkippedCheckedOut,
    SkippedUpdateRefsOff,
    WarningOnly
}

public enum SequencerOperation
{
    Merge,
    Rebase,
    CherryPick,
    Revert,
    ApplyMailbox
}

public enum SequencerAction
{
    Continue,
    Abort,
    Skip,
    Quit
}

public enum ResetMode
{
    Soft,
    Mixed,
    Hard,
    Keep,
    Merge
}
