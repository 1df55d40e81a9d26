using System.Collections.Generic;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Describes which untracked files should be removed by <c>git clean</c>.
/// </summary>
public sealed record CleanRequest
{
    /// <summary>
    /// Gets a value indicating whether untracked directories are removed.
    /// </summary>
    public bool IncludeDirectories
    {
        // Defaults to true, so a request that never sets this still removes untracked directories.
        get;
        init;
    } = true;

    /// <summary>
    /// Gets a value indicating whether ignored files are removed as well.
    /// </summary>
    public bool IncludeIgnored
    {
        get;
        init;
    }

    /// <summary>
    /// Gets a value indicating whether only ignored files are removed.
    /// </summary>
    public bool OnlyIgnored
    {
        get;
        init;
    }

    /// <summary>
    /// Gets a value indicating whether the clean operation reports deletions
    /// without deleting files.
    /// </summary>
    public bool DryRun
    {
        get;
        init;
    }

    /// <summary>
    /// Gets optional repository-relative paths to scope the command. An empty
    /// list applies the command to the whole repository.
    /// </summary>
    public IReadOnlyList<string> Paths
    {
        // Defaults to an empty list rather than null. Record equality compares this list by
        // reference, not by its contents.
        get;
        init;
    } = [];
}
