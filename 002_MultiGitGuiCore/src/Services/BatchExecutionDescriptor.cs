namespace MultiGitGui.Core.Services;

/// <summary>One committed repository work unit of a launched batch. Immutable inputs never move.</summary>
public sealed record BatchTarget
{
    public required string RepositoryPath { get; init; }
    public required string RepositoryName { get; init; }
    public string? RemoteOverride { get; init; }
    public string? TemplateOverride { get; init; }
}

/// <summary>
/// Decision for one committed target: run it, skip it with a reason, or fail it with a problem.
/// </summary>
public sealed record BatchPreflightDecision
{
    public static BatchPreflightDecision Run { get; } = new();

    public bool ShouldRun { get; init; } = true;
    public string? SkipReason { get; init; }
    public string? Problem { get; init; }

    public static BatchPreflightDecision Skip(string reason) => new() { ShouldRun = false, SkipReason = reason };
    public static BatchPreflightDecision Fail(string problem) => new() { ShouldRun = false, Problem = problem };
}
