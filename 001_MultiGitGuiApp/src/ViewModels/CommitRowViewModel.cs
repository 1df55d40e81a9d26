/*
 * Wraps a CommitInfo for one timeline row, passing its fields through as read-only properties and
 * carrying an optional CommitGraphRow.
 */
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.App.ViewModels;

/// <summary>
/// UI model for a single commit in the timeline.
/// </summary>
public sealed class CommitRowViewModel
{
    public required CommitInfo Commit { get; init; }

    public string ShortId => Commit.ShortId;
    public string Summary => Commit.Summary;
    public string Author => Commit.AuthorName;
    /// <summary>
    /// Uses the committer time when set, otherwise the author time.
    /// </summary>
    public DateTimeOffset When => Commit.CommitterWhen ?? Commit.AuthorWhen;
    public string RepositoryName => Commit.RepositoryName;
    public string RepositoryPath => Commit.RepositoryPath;
    /// <summary>
    /// Joins refs with ", " (refs a and b give "a, b"); no refs give an empty string.
    /// </summary>
    public string Refs => Commit.Refs.Length > 0 ? string.Join(", ", Commit.Refs) : string.Empty;
    public bool IsMerge => Commit.IsMerge;
    public CommitGraphRow? Graph { get; init; }
}
