using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Gerrit;
using MultiGitGui.Core.Models;

namespace MultiGitGui.App.ViewModels.Dialogs.Gerrit;

/// <summary>
/// UI projection of a <see cref="GerritCherryPickRepositorySource"/> enriched with remote-discovery
/// state.
/// </summary>
public sealed partial class GerritCherryPickRepositoryItem : ObservableObject
{
    /// <summary>
    /// Source and its mirrored members are init-only, so the pass-through properties below never
    /// change and need no change notifications.
    /// </summary>
    public required GerritCherryPickRepositorySource Source { get; init; }

    public string Id => Source.Id;
    public string Path => Source.Path;
    public string EffectiveName => Source.EffectiveName;
    public string ProjectName => Source.ProjectName;
    public string? ConfiguredRemoteName => Source.ConfiguredRemoteName;
    public string? CurrentBranch => Source.CurrentBranch;
    public bool IsDirty => Source.IsDirty;
    public bool IsInterrupted => Source.IsInterrupted;
    public string? InterruptLabel => Source.InterruptLabel;

    /// <summary>True when this repository has a dirty or interrupted state worth showing as a badge.</summary>
    public bool HasStatusBadge => IsDirty || IsInterrupted;

    /// <summary>
    /// The remote actually used for fetch.
    /// </summary>
    [ObservableProperty]
    private string? _resolvedRemoteName;

    /// <summary>
    /// Human-readable hint displayed below the remote picker.
    /// </summary>
    [ObservableProperty]
    private string? _fetchHint;

    /// <summary>
    /// Non-null when the remote configured for this repository is not available.
    /// </summary>
    [ObservableProperty]
    private string? _remoteUnavailableLabel;

    /// <summary>
    /// Repository recommendation kind for the current Gerrit cherry-pick context.
    /// </summary>
    [ObservableProperty]
    private GerritRepositoryMatchKind? _recommendationKind;

    /// <summary>
    /// Short display label for the recommendation badge.
    /// </summary>
    [ObservableProperty]
    private string? _recommendationLabel;
}
