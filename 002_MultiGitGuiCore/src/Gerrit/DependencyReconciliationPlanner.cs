/*
 * Declares an empty static class that imports the Models namespace.
 */
namespace MultiGitGui.Core.Gerrit;

using MultiGitGui.Core.Models;

public static class DependencyReconciliationPlanner {
}
