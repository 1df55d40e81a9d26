namespace MultiGitGui.Core.Gerrit.Batch;

/// <summary>How one change of a Gerrit batch ended.</summary>
public enum GerritChangeOutcomeKind
{
    Succeeded,
    Failed,
    Skipped,
    Canceled,
    /// <summary>The server's outcome is unknown; the change may or may not have been modified.</summary>
    Uncertain,
    /// <summary>Some parts applied (for example some reviewers) and others did not.</summary>
    Partial
}
