using MultiGitGui.Core.Models;

namespace MultiGitGui.App.Services;

/// <summary>
/// Tells other screens when a rebase workbench session owns a repository, so they do not write to
/// it behind the session's back.
/// </summary>
public interface IRebaseSessionGuard
{
    /// <summary>True while a workbench session is active for the repository.</summary>
    bool IsBabysitting(string repositoryPath);

    bool BlocksLocalWrites(string repositoryPath);

    /// <summary>True when the session is stopped where a commit is allowed.</summary>
    bool AllowsCommit(string repositoryPath);

    /// <summary>The localized reason a local write is refused, or null when it may go ahead.</summary>
    string? GetLocalWriteBlockReason(string repositoryPath, RepositoryInterruptState interrupt, bool isCommit = false);
}
