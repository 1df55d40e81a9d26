namespace MultiGitGui.Core.Git;

using LibGit2Sharp;
using static GitNativeMethods;

public sealed partial class GitClient {
}
