/*
 * Holds init-only delegates that the app shell supplies, so the rebase editor can select a
 * repository, switch page or tab, open the conflict or push flows, and launch worktree diffs.
 */
using MultiGitGui.App.ViewModels;

namespace MultiGitGui.App.Services;

/// <summary>
/// App-shell hooks handed to the inline git rebase editor.
/// </summary>
public sealed class RebaseWorkbenchCallbacks
{
    public Action<RepositoryStatusViewModel> SelectRepository { get; init; }

    public Action<bool> ShowCommitPage { get; init; }

    public Action ShowHistoryTab { get; init; }

    public Func<RepositoryStatusViewModel, Task> OpenConflicts { get; init; }

    public Func<RepositoryStatusViewModel, Task> OpenForceWithLeasePush { get; init; }

    public Func<string, string> LaunchWorktreeDiff { get; init; }
}
