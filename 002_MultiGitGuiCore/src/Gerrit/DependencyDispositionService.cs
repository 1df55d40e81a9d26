/*
 * Declares a class built on a GitClient, with an empty body.
 */
namespace MultiGitGui.Core.Gerrit;

using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

public sealed class DependencyDispositionService(GitClient git) {
}
