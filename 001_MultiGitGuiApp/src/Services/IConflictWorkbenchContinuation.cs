using MultiGitGui.App.ViewModels;
using MultiGitGui.Core.Models;

namespace MultiGitGui.App.Services;

/// <summary>Continues the interrupted operation once the conflict workbench has resolved every file.</summary>
public interface IConflictWorkbenchContinuation
{
    Task ConfirmAndContinueAsync(RepositoryStatusViewModel repository, RepoStatusSnapshot? snapshot);
}
