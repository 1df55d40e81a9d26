using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

/// <summary>
/// Facts a plan depended on; a change in one makes a plan difference Material.
/// </summary>
public enum MaterialFactKind
{
    SourceCommit,
    CurrentBranch,
    Remote,
    TargetRef,
    StashCommitId,
    CleanSignature,
    SparseBaseline,
    Published
}
