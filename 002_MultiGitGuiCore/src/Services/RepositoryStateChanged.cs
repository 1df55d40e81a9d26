using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

/// <summary>A snapshot of a repository changed without anyone asking for it.</summary>
/// <param name="RepositoryPath">The repository's path.</param>
public sealed record RepositoryStateChanged(string RepositoryPath, RepoStatusSnapshot Snapshot);
