namespace MultiGitGui.Core.Git;

using LibGit2Sharp;

public sealed partial class GitClient {
}
