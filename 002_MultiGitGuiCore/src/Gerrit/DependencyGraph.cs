/*
 * Defines node states, immutable node and edge records for a dependency graph, and an empty static
 * builder class.
 */
namespace MultiGitGui.Core.Gerrit;

public enum DependencyGraphNodeState {
  InLocalGraph,
  Resolved,
  Missing,
  InvalidNumber,
  Malformed
}

public sealed record DependencyGraphNode(
  int Number,
  string Project,
  string Branch,
  string Subject,
  string Status,
  DependencyGraphNodeState State,
  string? LocalCommit);

/// <summary>
/// Edges link two change numbers; Depth may be null, and the ancestor result commits are exposed
/// read-only.
/// </summary>
public sealed record DependencyGraphEdge(
  int AncestorNumber,
  int DescendantNumber,
  int? Depth,
  string ResultantCommit,
  IReadOnlyList<string> AncestorResultCommits);

public static class DependencyGraphBuilder {
}
