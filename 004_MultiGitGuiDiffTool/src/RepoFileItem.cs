/*
 * A row is either a header, holding only a title, or a file change with its status glyph and an
 * icon picked from the file name. No constructor sets both, so Change is null exactly for headers.
 * Text members fall back through the change and the title to empty strings. Every Is flag is false
 * on a header because a null change matches no kind or area.
 */
using MultiGitGui.Core.Models;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Helpers;

namespace MultiGitGui.DiffTool;

/// <summary>One row of the repo-mode file list: either a group header or one changed file.</summary>
public sealed class RepoFileItem
{
    public RepoFileItem(string groupTitle)
    {
        IsGroupHeader = true;
        GroupTitle = groupTitle;
    }

    public RepoFileItem(FileChange change, string statusGlyph)
    {
        Change = change;
        StatusGlyph = statusGlyph;
        IconKind = FileTreeIcons.KindForNode(Path.GetFileName(change.Path), isDirectory: false);
    }

    public bool IsGroupHeader { get; }

    public string? GroupTitle { get; }

    public FileChange? Change { get; }

    public string StatusGlyph { get; } = string.Empty;

    public FileTreeIconKind IconKind { get; }

    public string Display => Change?.DisplayPath ?? GroupTitle ?? string.Empty;

    public string Tooltip => Change?.Path ?? string.Empty;

    /// <summary>Git's own description of a conflict, else the change kind.</summary>
    public string StatusTooltip => Change is null ? string.Empty : Change.ConflictDescription ?? Change.Kind.ToString();

    /// <summary>
    /// Untracked files count as added, and copies as renamed.
    /// </summary>
    public bool IsAdded => Change?.Kind is ChangeKind.Added or ChangeKind.Untracked;

    public bool IsDeleted => Change?.Kind == ChangeKind.Deleted;

    public bool IsRenamed => Change?.Kind is ChangeKind.Renamed or ChangeKind.Copied;

    public bool IsConflict => Change?.Area == ChangeArea.Conflicted;
}
