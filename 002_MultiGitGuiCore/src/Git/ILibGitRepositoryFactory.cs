/*
 * Initializes LibGit2Sharp and opens its Repository objects by path.
 */
using LibGit2Sharp;

namespace MultiGitGui.Core.Git;

public interface ILibGitRepositoryFactory
{
    IReadOnlyList<string> Initialize();
    Repository Open(string path);
    bool RequiresRestartForConfigChange { get; }
}
