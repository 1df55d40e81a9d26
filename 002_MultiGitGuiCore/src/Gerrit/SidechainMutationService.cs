/*
 * Declares a class built from a GitClient and a GerritConflictWorkflowService.
 */
namespace MultiGitGui.Core.Gerrit;

using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

public sealed class SidechainMutationService(GitClient git, GerritConflictWorkflowService conflictWorkflow) {
}
