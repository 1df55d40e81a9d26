namespace MultiGitGui.App.ViewModels;

// Immutable request to reset to a commit row, or to its parent when UseParent is set.
public sealed record OverviewCommitResetRequest(OverviewCommitRowViewModel Row, bool UseParent);
