using MultiGitGui.Core.Git;
using MultiGitGui.Core.Services;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>
/// Result of checking out one branch on a batch of repositories: the branch the user picked, the
/// per-repository decisions, whether the checkout is forced, and the prepared operation.
/// </summary>
/// <param name="Branch">The branch name the user confirmed, or <c>null</c> when cancelled.</param>
/// <param name="Decisions">The per-repository decisions.</param>
/// <param name="Force">Whether the user confirmed a forced checkout.</param>
/// <param name="Prepared">The prepared checkout operation, or <c>null</c> when there is none.</param>
public sealed record CheckoutDialogResult(
    string? Branch,
    IReadOnlyList<CheckoutDecision> Decisions,
    bool Force,
    PreparedOperation<CheckoutCandidate>? Prepared);
