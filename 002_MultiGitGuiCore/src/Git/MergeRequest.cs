namespace MultiGitGui.Core.Git;

/// <summary>
/// Describes a revision merge into the checked-out branch.
/// </summary>
public sealed record MergeRequest
{
    /// <summary>
    /// Gets the revision to merge. It must not be empty.
    /// </summary>
    public required string Revision
    {
        // The required modifier only forces assignment in the object initializer; it does not
        // check the value for null or emptiness.
        get;
        init;
    }

    /// <summary>
    /// Gets a value indicating whether a non-fast-forward result always creates
    /// a merge commit.
    /// </summary>
    public bool NoFastForward
    {
        get;
        init;
    }

    /// <summary>
    /// Gets a value indicating whether the merge must fail instead of creating a
    /// merge commit when a fast-forward is impossible.
    /// </summary>
    public bool FastForwardOnly
    {
        get;
        init;
    }

    /// <summary>
    /// Gets a value indicating whether the whole merged delta is staged as one
    /// pending change rather than recording a merge commit. The source history
    /// is not recorded as a parent.
    /// </summary>
    public bool Squash
    {
        get;
        init;
    }

    /// <summary>
    /// Gets an optional commit message to record. When null or empty, Git
    /// chooses its default message.
    /// </summary>
    public string? Message
    {
        // Null and an empty string both select Git's default message, so callers need not tell
        // them apart.
        get;
        init;
    }
}
