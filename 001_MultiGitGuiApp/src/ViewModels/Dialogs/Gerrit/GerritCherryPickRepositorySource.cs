/*
 * Describes one local repository offered as a cherry-pick target: its identity, configured remote,
 * current branch, and dirty or interrupted state. GerritCherryPickRepositoryItem wraps it and
 * exposes these values for display.
 */
using MultiGitGui.Core.Models;

namespace MultiGitGui.App.ViewModels.Dialogs.Gerrit;

/// <summary>
/// A local repository candidate contributed to a Gerrit cherry-pick dialog.
/// </summary>
public sealed class GerritCherryPickRepositorySource
{
    public required string Id { get; init; }
    public required string Path { get; init; }
    public required string EffectiveName { get; init; }
    public required string ProjectName { get; init; }
    public string? ConfiguredRemoteName { get; init; }
    public string? CurrentBranch { get; init; }
    public bool IsDirty { get; init; }
    public bool IsInterrupted { get; init; }
    public string? InterruptLabel { get; init; }
    /// <summary>
    /// Remotes is the only settable member, so the list can be replaced after creation; it starts
    /// empty rather than null.
    /// </summary>
    public List<RemoteInfo> Remotes { get; set; } = [];
}
