namespace MultiGitGui.Core.Models;

/// <summary>
/// Snapshot of the sparse-checkout configuration for a single worktree.
/// </summary>
public sealed record SparseCheckoutState
{
    /// <summary>True when sparse-checkout is on for this worktree.</summary>
    public bool IsEnabled { get; init; }

    /// <summary>True for cone mode.</summary>
    public bool IsConeMode { get; init; }

    /// <summary>The sparse-checkout patterns. Empty list when none are configured.</summary>
    public IReadOnlyList<string> Patterns { get; init; } = Array.Empty<string>();

    /// <summary>Sentinel "not in sparse mode" value, so callers don't have to special-case the null case.</summary>
    public static SparseCheckoutState Disabled { get; } = new();
}
