using MultiGitGui.Core.Models;

namespace MultiGitGui.App.ViewModels;

// Option value with a user-visible label; ToString returns the label.
public sealed record RebaseLabeledValue<T>(T Value, string Label)
{
    /// <summary>
    /// Item controls without a data template display ToString, so they show Label rather than the
    /// record's generated text.
    /// </summary>
    public override string ToString() => Label;
}

// Row type for rebase-workbench file lists: either a commit file (CommitFile != null), possibly
// with a matching conflict (ConflictChange), or a conflict with no commit file (CommitFile == null).
// Conflicted rows get the conflict mark appended to their DisplayPath.
public sealed class RebaseCommitFileRow
{
    public required string Path { get; init; }

    public required string DisplayPath { get; init; }

    public bool IsConflicted { get; init; }

    public CommitFileChange? CommitFile { get; init; }

    public FileChange? ConflictChange { get; init; }

    /// <summary>
    /// IsConflicted follows conflict being non-null, and the mark is appended only then; Path
    /// always comes from the commit file.
    /// </summary>
    public static RebaseCommitFileRow FromCommit(CommitFileChange file, FileChange? conflict, string conflictMark) =>
        new() { Path = file.Path, DisplayPath = conflict != null ? file.DisplayPath + conflictMark : file.DisplayPath, IsConflicted = conflict != null, CommitFile = file, ConflictChange = conflict };

    public static RebaseCommitFileRow FromConflict(FileChange conflict, string conflictMark) =>
        new() { Path = conflict.Path, DisplayPath = conflict.DisplayPath + conflictMark, IsConflicted = true, ConflictChange = conflict };
}
