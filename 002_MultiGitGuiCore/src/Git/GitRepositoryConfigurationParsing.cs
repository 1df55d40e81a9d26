/*
 * Declares an empty internal static class in the Git namespace.
 */
namespace MultiGitGui.Core.Git;


internal static class GitRepositoryConfigurationParsing {
}
