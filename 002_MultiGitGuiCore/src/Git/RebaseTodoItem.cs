namespace MultiGitGui.Core.Git;

/// <summary>One row of a Git rebase todo list, written in rebase order (oldest first).</summary>
public sealed record RebaseTodoItem(
    string CommitId,
    RebaseTodoAction Action,
    string? Summary,
    string? NewMessage);
