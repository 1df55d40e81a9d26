namespace MultiGitGui.Core.Git;


public sealed partial class GitClient {
}
