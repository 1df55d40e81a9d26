/*
 * Declares a class wrapping an IGerritChangeApi passed to its constructor.
 */
namespace MultiGitGui.Core.Gerrit;

using MultiGitGui.Core.Git;

public sealed class GerritExpectedStateClient(IGerritChangeApi client) {
}
