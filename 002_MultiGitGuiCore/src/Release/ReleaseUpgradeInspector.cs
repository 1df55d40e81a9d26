/*
 * Declares an empty public static class in the Release namespace.
 */
namespace MultiGitGui.Core.Release;

using MultiGitGui.Core.Diagnostics;

public static class ReleaseUpgradeInspector {
}
