/*
 * Immutable settings that describe how the next rebase run starts, set through init-only
 * properties, with MessageFiles defaulting to an empty list.
 */
namespace MultiGitGui.Core.Git;

/// <summary>
/// Intent — how the next rebase run is configured.
/// </summary>
public sealed record RebaseStartIntent
{
    public string? TargetBranch { get; init; }
    public bool Root { get; init; }
    public string? Upstream { get; init; }
    public string? Onto { get; init; }
    public bool Interactive { get; init; }
    public string? TodoContent { get; init; }
    public IReadOnlyList<string> MessageFiles { get; init; } = [];
    public GitSwitch Autostash { get; init; }
    public GitSwitch Autosquash { get; init; }
    public GitSwitch RebaseMerges { get; init; }
    public bool ForceReplay { get; init; }
    public bool KeepEmpty { get; init; }
    public RebaseEmptyPolicy EmptyPolicy { get; init; }
    public GitSwitch ReapplyCherryPicks { get; init; }
    public GitSwitch UpdateRefs { get; init; }
    public GitSwitch GpgSign { get; init; }
    /// <summary>
    /// The squash-date policy; RebaseSquashDatePlanner.TryApply uses this kind of value to choose
    /// between keeping dates and adding exec lines.
    /// </summary>
    public SquashDatePolicy SquashDate { get; init; }
}
