namespace MultiGitGui.Core.Git;


internal static partial class GitRepositoryLogParsing {
}
