/*
 * Values returned by the add-worktree dialog when it is accepted.
 */
namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed record AddWorktreeDialogResult(
	string WorktreePath,
	string Branch,
	string? StartPoint,
	bool CreateBranch,
	bool Detach);
