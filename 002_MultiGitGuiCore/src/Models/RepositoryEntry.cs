using System.Text.Json.Serialization;

namespace MultiGitGui.Core.Models;

public sealed class RepositoryEntry
{
    /// <summary>
    /// Fresh id per instance; deserialization overwrites it with the stored one.
    /// </summary>
    public string Id { get; set; } = IdGenerator.New();
    public string Path { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool IsExpanded { get; set; } = true;

    /// <summary>
    /// Per-repo push remote. When non-null, takes precedence over the owning
    /// <see cref="Project.DefaultRemote"/>.
    /// </summary>
    public string? RemoteOverride { get; set; }

    /// <summary>Per-repo override of <see cref="Project.ReviewRefTemplate"/>. Same <c>{branch}</c> token format.</summary>
    public string? ReviewRefTemplateOverride { get; set; }

    /// <summary>Optional per-repo notes.</summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Derived, so it is not serialized; a blank or whitespace display name falls back to the last
    /// path segment.
    /// </summary>
    [JsonIgnore]
    public string EffectiveName => string.IsNullOrWhiteSpace(DisplayName) ? PathUtilities.LeafName(Path) : DisplayName;
}
