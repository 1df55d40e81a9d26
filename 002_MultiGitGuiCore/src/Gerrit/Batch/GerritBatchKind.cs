namespace MultiGitGui.Core.Gerrit.Batch;

/// <summary>The operation a Gerrit batch applies to each of its changes.</summary>
public enum GerritBatchKind
{
    Review,
    Topic,
    Reviewer,
    Submit,
    Abandon,
    Restore,
    SetWip,
    SetReady,
    SetPrivate,
    UnsetPrivate
}
