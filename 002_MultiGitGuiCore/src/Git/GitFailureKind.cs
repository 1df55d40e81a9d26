namespace MultiGitGui.Core.Git;

/// <summary>
/// Coarse category of a failed git run, chosen by <see cref="GitFailureClassifier"/> or set on a
/// synthetic result. <see cref="None"/> means the run succeeded.
/// </summary>
public enum GitFailureKind
{
    None,
    Canceled,
    Timeout,
    ExecutableMissing,
    Authentication,
    Network,
    NonFastForward,
    HookRejected,
    Conflict,
    DirtyWorkingTree,
    LockContention,
    RefNotFound,
    NotARepository,
    RemoteRejected,
    Other
}
