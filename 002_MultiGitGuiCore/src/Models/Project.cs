namespace MultiGitGui.Core.Models;

/// <summary>
/// A named group of repositories. Each project carries its own default remote and review-ref template.
/// Repositories can override them via <see cref="RepositoryEntry.RemoteOverride"/> /
/// <see cref="RepositoryEntry.ReviewRefTemplateOverride"/>.
/// </summary>
public sealed class Project
{
    /// <summary>
    /// Each new project gets a fresh id; a deserialized value replaces it.
    /// </summary>
    public string Id { get; set; } = IdGenerator.New();
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }

    /// <summary>
    /// Remote used for repositories in this project. Defaults to <c>origin</c>.
    /// </summary>
    public string DefaultRemote { get; set; } = "origin";

    /// <summary>
    /// Push-refspec template. The token <c>{branch}</c> stands for the local branch name. Examples:
    /// <list type="bullet">
    /// <item><c>refs/for/{branch}</c>   — code review refs.</item>
    /// <item><c>refs/heads/{branch}</c> — direct push to a remote branch.</item>
    /// </list>
    /// Each repository can override this with <see cref="RepositoryEntry.ReviewRefTemplateOverride"/>.
    /// </summary>
    public string ReviewRefTemplate { get; set; } = "refs/for/{branch}";

    /// <summary>
    /// Plain integer ordering key; nothing here keeps values unique or contiguous.
    /// </summary>
    public int SortOrder { get; set; }

    /// <summary>
    /// Last push mode used for this project, stored as a string.
    /// </summary>
    public string? LastPushMode { get; set; }

    /// <summary>
    /// Defaults to expanded, so projects without a stored value show open.
    /// </summary>
    public bool IsExpanded { get; set; } = true;
    /// <summary>
    /// Never null by default, but a setter can replace it with null.
    /// </summary>
    public List<RepositoryEntry> Repositories { get; set; } = new();
}
