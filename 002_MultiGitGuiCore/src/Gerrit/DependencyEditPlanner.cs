/*
 * Declares an empty public static class in the Gerrit namespace.
 */
namespace MultiGitGui.Core.Gerrit;

public static class DependencyEditPlanner {
}
