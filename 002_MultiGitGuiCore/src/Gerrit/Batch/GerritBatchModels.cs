/*
 * Records for the results of a Gerrit batch run: per-reviewer results nest inside a per-change
 * outcome, and the outcomes are gathered in a batch summary. Each count on the summary is worked
 * out again from Outcomes on every read, so it always matches the list it is given.
 */
namespace MultiGitGui.Core.Gerrit.Batch;

public sealed record GerritReviewerOutcome
{
    public required string Reviewer { get; init; }
    public required string State { get; init; }
    public bool Success { get; init; }
    public string? Error { get; init; }
}

public sealed record GerritChangeOutcome
{
    public required int Number { get; init; }
    public required string Subject { get; init; }
    public required GerritChangeOutcomeKind Kind { get; init; }
    public int? HttpStatus { get; init; }
    public string? Message { get; init; }
    public string? Detail { get; init; }
    public IReadOnlyList<GerritReviewerOutcome> ReviewerOutcomes { get; init; }
        = [];
}

public sealed record GerritBatchSummary
{
    public required GerritBatchKind Kind { get; init; }
    public required IReadOnlyList<GerritChangeOutcome> Outcomes { get; init; }
    public TimeSpan Duration { get; init; }
    public bool WasCanceled { get; init; }
    /// <summary>
    /// Counts one outcome kind each, so the five counts together add up to Outcomes.Count.
    /// </summary>
    public int SucceededCount =>
        Outcomes.Count(o => o.Kind == GerritChangeOutcomeKind.Succeeded);
    public int SkippedCount =>
        Outcomes.Count(o => o.Kind == GerritChangeOutcomeKind.Skipped);
    public int FailedCount =>
        Outcomes.Count(o => o.Kind == GerritChangeOutcomeKind.Failed);
    public int CanceledCount =>
        Outcomes.Count(o => o.Kind == GerritChangeOutcomeKind.Canceled);
    public int UncertainCount =>
        Outcomes.Count(o => o.Kind == GerritChangeOutcomeKind.Uncertain);
    /// <summary>
    /// Skipped and canceled outcomes don't count as problems: three Succeeded plus one Skipped
    /// gives false, but a single Uncertain outcome gives true.
    /// </summary>
    public bool HasProblems => FailedCount + UncertainCount > 0;
}
