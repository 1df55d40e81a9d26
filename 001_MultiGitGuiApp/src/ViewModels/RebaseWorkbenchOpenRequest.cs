using MultiGitGui.Core.Git;

namespace MultiGitGui.App.ViewModels;

// Immutable request to open the rebase workbench.
public sealed record RebaseWorkbenchOpenRequest
{
    /// <summary>
    /// Left at the enum's zero value when an object initializer omits it.
    /// </summary>
    public RebaseWorkbenchPreset Preset { get; init; }
    /// <summary>
    /// No factory sets TargetBranch, so it stays null unless an initializer or with-expression
    /// supplies it.
    /// </summary>
    public string? TargetBranch { get; init; }
    public string? Upstream { get; init; }
    public string? Onto { get; init; }
    public bool Root { get; init; }
    public bool Autosquash { get; init; }
    /// <summary>
    /// Only ForCommit sets the focus fields; the other factories leave them null and ArmSplit
    /// false.
    /// </summary>
    public string? FocusCommitId { get; init; }
    public RebaseTodoAction? FocusAction { get; init; }
    public bool ArmSplit { get; init; }

    // Linear rebase onto the given upstream.
    public static RebaseWorkbenchOpenRequest Linear(string? upstream = null) =>
        new() { Preset = RebaseWorkbenchPreset.Linear, Upstream = upstream };

    // Interactive rebase onto the given upstream, optionally with autosquash.
    public static RebaseWorkbenchOpenRequest Interactive(string? upstream = null, bool autosquash = false) =>
        new() { Preset = RebaseWorkbenchPreset.Interactive, Upstream = upstream, Autosquash = autosquash };

    // Interactive rebase focused on one commit with the given action pre-selected.
    public static RebaseWorkbenchOpenRequest ForCommit(string commitId, RebaseTodoAction action, bool root, string? upstream, bool armSplit = false) =>
        new() { Preset = RebaseWorkbenchPreset.Interactive, Root = root, Upstream = upstream, FocusCommitId = commitId, FocusAction = action, ArmSplit = armSplit };
}
