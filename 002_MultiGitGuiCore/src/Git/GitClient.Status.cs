namespace MultiGitGui.Core.Git;

using LibGit2Sharp;
using MultiGitGui.Core.Diagnostics;

public sealed partial class GitClient {
}
