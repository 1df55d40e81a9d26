/*
 * Declares an empty public static class importing the Diagnostics namespace.
 */
namespace MultiGitGui.Core.Release;

using MultiGitGui.Core.Diagnostics;

public static class ReleaseHistoryRenderer {
}
