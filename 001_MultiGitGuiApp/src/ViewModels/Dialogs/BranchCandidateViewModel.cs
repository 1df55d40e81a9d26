using MultiGitGui.Core.Git;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>
/// A view-model wrapper around a <see cref="BranchCandidate"/> for the checkout dialog's
/// candidate picker, carrying the formatted coverage and breakdown lines with it.
/// </summary>
public sealed class BranchCandidateViewModel
{
    /// <summary>The candidate this row represents.</summary>
    public required BranchCandidate Candidate { get; init; }

    /// <summary>
    /// How many repositories are selected in the current batch — the denominator of the row's
    /// coverage line.
    /// </summary>
    public required int TotalCount { get; init; }

    /// <summary>Supplies the localized format for the breakdown line.</summary>
    public required ILocalizationService Localization { get; init; }

    /// <summary>The candidate's display name.</summary>
    public string DisplayName => Candidate.DisplayName;

    /// <summary>Whether the candidate has a pinned remote.</summary>
    public bool IsPinned => Candidate.PinnedRemote is not null;

    /// <summary>The candidate's coverage line: how many of the selected repositories have it.</summary>
    public string Coverage => $"{Candidate.RepositoryCount}/{TotalCount}";

    /// <summary>The candidate's local-versus-remote-only breakdown line.</summary>
    public string Breakdown => Localization.Format(
        "CheckoutCandidateBreakdown", Candidate.LocalCount, Candidate.RemoteOnlyCount);
}
