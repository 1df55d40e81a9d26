/*
 * Compares the plan an operator prepared with the current evaluation, repository by repository,
 * listing identity facts that changed and repositories that newly became blocked. Previous plans
 * are indexed by path, then each current plan is looked up there, so repositories present on only
 * one side are skipped. Any changed fact makes the result Material; otherwise it is None.
 */
namespace MultiGitGui.Core.Services;

using System.Linq;

/// <summary>Material versus operator-relevant classification of how a plan changed under an unchanged token.</summary>
public enum PlanDiffKind
{
    None,
    OperatorRelevant,
    Material
}

/// <summary>One material field that changed between the token the operator saw and the token being applied.</summary>
public sealed record MaterialChange(
    string RepositoryName,
    MaterialFactKind Kind,
    string? OldValue,
    string? NewValue);

/// <summary>Full comparison result for a prepared operation against the current evaluation.</summary>
public sealed record PlanDiffResult(
    PlanDiffKind Kind,
    IReadOnlyList<MaterialChange> MaterialChanges,
    IReadOnlyList<string> NewBlockingIssues)
{
    public bool IsMaterial => Kind is PlanDiffKind.Material;
}

/// <summary>Static comparator for token-based plan divergence.</summary>
public static class OperationPlanDiff
{
    public static PlanDiffResult Compare<TItem>(
        OperationPlan<TItem>? previous,
        OperationPlan<TItem> current,
        Func<string, string>? pathToName = null)
    {
        // No earlier plan means nothing to diverge from, so the result is None with empty lists.
        if (previous is null) return new PlanDiffResult(PlanDiffKind.None, [], []);

        // Without a mapper, the path itself is the display name.
        pathToName ??= path => path;
        // Grouping first keeps ToDictionary from throwing on duplicate paths; of plans whose paths
        // the comparer treats as equal, the first wins.
        Dictionary<string, RepositoryPlan<TItem>> byRepo = previous.Plans
            .GroupBy(p => p.Identity.RepositoryPath, PathUtilities.PathComparer)
            .ToDictionary(g => g.Key, g => g.First(), PathUtilities.PathComparer);
        List<MaterialChange> changes = [];
        List<string> newIssues = [];

        foreach (RepositoryPlan<TItem> target in current.Plans)
        {
            string key = target.Identity.RepositoryPath;
            if (byRepo.TryGetValue(key, out RepositoryPlan<TItem>? previousPlan))
            {
                // Only a change from unblocked to blocked is reported; an issue already present
                // before is not repeated, even if its text changed.
                if (target.BlockingIssue is not null && previousPlan.BlockingIssue is null)
                    newIssues.Add($"{pathToName(key)}: {target.BlockingIssue}");

                MaterialIdentity before = previousPlan.Identity;
                MaterialIdentity after = target.Identity;

                AddChange(changes, pathToName(key), MaterialFactKind.SourceCommit, before.SourceCommit, after.SourceCommit);
                AddChange(changes, pathToName(key), MaterialFactKind.CurrentBranch, before.CurrentBranch, after.CurrentBranch);
                AddChange(changes, pathToName(key), MaterialFactKind.Remote, before.Remote, after.Remote);
                AddChange(changes, pathToName(key), MaterialFactKind.TargetRef, before.TargetRef, after.TargetRef);
                AddChange(changes, pathToName(key), MaterialFactKind.StashCommitId, before.StashCommitId, after.StashCommitId);
                AddChange(changes, pathToName(key), MaterialFactKind.CleanSignature, before.CleanSignature, after.CleanSignature);
                AddChange(changes, pathToName(key), MaterialFactKind.SparseBaseline, before.SparseBaseline, after.SparseBaseline);
                // The nullable flag is rendered as yes or no so it passes through the same string
                // comparison; an unknown value becomes null.
                AddChange(changes, pathToName(key), MaterialFactKind.Published, Describe(before.Published), Describe(after.Published));
            }
        }

        // New blocking issues alone leave the kind at None.
        return new PlanDiffResult(
            changes.Count > 0 ? PlanDiffKind.Material : PlanDiffKind.None,
            changes,
            newIssues);
    }

    private static void AddChange(List<MaterialChange> changes, string repositoryName, MaterialFactKind kind, string? oldValue, string? newValue)
    {
        if (string.Equals(oldValue, newValue, StringComparison.Ordinal)) return;
        if (oldValue is null) return; // A newly discovered fact on an already-present repository is not a divergence signal.
        // A fact that became null is still reported, with a null NewValue.
        changes.Add(new MaterialChange(repositoryName, kind, Shorten(oldValue), Shorten(newValue)));
    }

    private static string? Describe(bool? value) => value.HasValue ? (value.Value ? "yes" : "no") : null;

    /// <summary>
    /// Values over 12 characters keep only their first 12, so a 40-character commit hash shows as a
    /// 12-character prefix; null and shorter values pass through.
    /// </summary>
    private static string? Shorten(string? value) => value is { Length: > 12 } ? value[..12] : value;
}
