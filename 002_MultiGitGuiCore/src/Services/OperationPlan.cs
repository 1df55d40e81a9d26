namespace MultiGitGui.Core.Services;

/// <summary>The per-repository plans of one batch operation, as previewed or as validated live.</summary>
/// <typeparam name="TItem">The repository model the plan describes.</typeparam>
public sealed record OperationPlan<TItem>
{
    public required IReadOnlyList<RepositoryPlan<TItem>> Plans { get; init; }
}

/// <summary>One repository's item, the facts it was planned against, and what blocks it, if anything.</summary>
public sealed record RepositoryPlan<TItem>
{
    public required TItem Item { get; init; }
    public required MaterialIdentity Identity { get; init; }
    public string? BlockingIssue { get; init; }
}

/// <summary>
/// The facts a repository's plan depended on; <see cref="OperationPlanDiff"/> compares them field by field.
/// A null fact was not captured for this operation.
/// </summary>
public sealed record MaterialIdentity
{
    public required string RepositoryPath { get; init; }
    public string? SourceCommit { get; init; }
    public string? CurrentBranch { get; init; }
    public string? Remote { get; init; }
    public string? TargetRef { get; init; }
    public string? StashCommitId { get; init; }
    public string? CleanSignature { get; init; }
    public string? SparseBaseline { get; init; }
    public bool? Published { get; init; }
}
