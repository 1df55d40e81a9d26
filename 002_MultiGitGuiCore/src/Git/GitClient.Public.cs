namespace MultiGitGui.Core.Git;

using LibGit2Sharp;
using MultiGitGui.Core.Models;

public sealed partial class GitClient {
}
