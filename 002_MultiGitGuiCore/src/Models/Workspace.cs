/*
 * Holds the workspace state: a schema version that defaults to CurrentSchemaVersion, the last
 * selected project id, and the projects, whose repositories AllRepositories flattens in project
 * order.
 */
using System.Text.Json.Serialization;

namespace MultiGitGui.Core.Models;

public sealed class Workspace
{
    public const int CurrentSchemaVersion = 5;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string? LastSelectedProjectId { get; set; }
    public List<Project> Projects { get; set; } = new();

    /// <summary>All projects in the workspace.</summary>
    public IEnumerable<Project> AllProjects() => Projects;

    /// <summary>All repositories across every project.</summary>
    public IEnumerable<RepositoryEntry> AllRepositories() =>
        Projects.SelectMany(p => p.Repositories);

    /// <summary>
    /// Matches ids by exact ordinal comparison and returns null when none match.
    /// </summary>
    public Project? FindProject(string projectId) =>
        Projects.FirstOrDefault(p => string.Equals(p.Id, projectId, StringComparison.Ordinal));
}
