/*
 * Holds update metadata stored as JSON: UpdateManifest gives a version, a publish time and one
 * artifact each for source, Windows and macOS, and WindowsUpdateManifest describes one Windows
 * file with its size, hash and links. Strings start empty and artifacts as new instances, so a new
 * manifest has no null members.
 */
using System.Text.Json.Serialization;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Update;

namespace MultiGitGui.Core.Update;

public class UpdateManifest
{
    [JsonPropertyOrder(0)]
    public const int SchemaVersion = 1;

    /// <summary>
    /// JsonPropertyOrder fixes the order these members are written in, from IsSuccess through
    /// macOS.
    /// </summary>
    [JsonPropertyOrder(1)]
    public bool IsSuccess { get; set; }

    [JsonPropertyOrder(2)]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyOrder(3)]
    public string PublishedAt { get; set; } = string.Empty;

    [JsonPropertyOrder(4)]
    public UpdateArtifact Source { get; set; } = new UpdateArtifact();

    [JsonPropertyOrder(5)]
    public UpdateArtifact Windows { get; set; } = new UpdateArtifact();

    [JsonPropertyOrder(6)]
    public UpdateArtifact macOS { get; set; } = new UpdateArtifact();
}

public class WindowsUpdateManifest
{
    /// <summary>
    /// A manifest read from JSON without a platform keeps this default.
    /// </summary>
    public string Platform { get; set; } = "windows";

    public string Version { get; set; } = string.Empty;

    public string PublishedAt { get; set; } = string.Empty;

    public string File { get; set; } = string.Empty;

    public long Size { get; set; }

    public string Sha256 { get; set; } = string.Empty;

    public string DirectUrl { get; set; } = string.Empty;

    public string ChangelogUrl { get; set; } = string.Empty;
}
