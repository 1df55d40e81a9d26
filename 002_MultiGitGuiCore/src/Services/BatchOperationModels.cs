/*
 * Describes a batch of git work run over several targets, and the records that come back from it.
 * A BatchOperationDefinition bundles the targets with per-target delegates: Execute is required,
 * while Preflight and ReconfirmIdentity are optional. Each target's run yields a BatchItemOutcome,
 * which its factory methods build, and progress can be reported as BatchItemUpdate values through
 * the optional IProgress sink. BatchSummary collects those updates and derives per-state counts
 * from them.
 */
using System.Collections.Immutable;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

public sealed record BatchOperationDefinition
{
    public required string OperationName { get; init; }
    public required IReadOnlyList<BatchTarget> Targets { get; init; }
    public required GitWorkKind WorkKind { get; init; }

    /// <summary>
    /// Called once for each target together with a cancellation token.
    /// </summary>
    public required Func<BatchTarget, CancellationToken, Task<BatchItemOutcome>> Execute { get; init; }
    public Func<BatchTarget, CancellationToken, Task<BatchPreflightDecision>>? Preflight { get; init; }
    public Func<BatchTarget, CancellationToken, Task<bool>>? ReconfirmIdentity { get; init; }

    public BatchCancelPolicy CancelPolicy { get; init; }
    public IProgress<BatchItemUpdate>? Progress { get; init; }
}

public sealed record BatchItemOutcome
{
    public required RepositoryOperationState State { get; init; }
    public string? Message { get; init; }
    public GitCommandResult? Result { get; init; }
    public string? RecoveryHint { get; init; }

    /// <summary>
    /// Each factory fixes State, so a caller chooses the state by picking the method, and Skipped
    /// carries its reason in Message.
    /// </summary>
    public static BatchItemOutcome Success(GitCommandResult? result = null, string? message = null) =>
        new() { State = RepositoryOperationState.Success, Result = result, Message = message };

    public static BatchItemOutcome Skipped(string reason) =>
        new() { State = RepositoryOperationState.Skipped, Message = reason };

    public static BatchItemOutcome Failed(string message, GitCommandResult? result = null) =>
        new() { State = RepositoryOperationState.Failed, Message = message, Result = result };

    /// <summary>
    /// Only this factory sets RecoveryHint, and recovery may be null.
    /// </summary>
    public static BatchItemOutcome NeedsAttention(string message, string? recovery, GitCommandResult? result = null) =>
        new() { State = RepositoryOperationState.RequiresAttention, Message = message, RecoveryHint = recovery, Result = result };
}

public sealed record BatchItemUpdate
{
    public required BatchTarget Target { get; init; }
    public required RepositoryOperationState State { get; init; }
    public string? Message { get; init; }
    public string? FullMessage { get; init; }
    public string? RecoveryHint { get; init; }
    public string? CommandLine { get; init; }
    public int? ExitCode { get; init; }
    public TimeSpan? Duration { get; init; }
    public string? ProgressKey { get; init; }
    public bool ProgressOnly { get; init; }
}

public sealed record BatchSummary
{
    public required string OperationName { get; init; }
    /// <summary>
    /// The empty-array default means the counts below return zero when Items is never set, where a
    /// default ImmutableArray would throw on enumeration.
    /// </summary>
    public ImmutableArray<BatchItemUpdate> Items { get; init; } = ImmutableArray<BatchItemUpdate>.Empty;
    public required TimeSpan Duration { get; init; }
    public bool WasCanceled { get; init; }

    /// <summary>
    /// Each count scans Items on every read; for example, updates with states Success, Failed and
    /// Success give SucceededCount 2 and FailedCount 1.
    /// </summary>
    public int SucceededCount => Items.Count(i => i.State == RepositoryOperationState.Success);
    public int SkippedCount => Items.Count(i => i.State == RepositoryOperationState.Skipped);
    public int FailedCount => Items.Count(i => i.State == RepositoryOperationState.Failed);
    public int NeedsAttentionCount => Items.Count(i => i.State == RepositoryOperationState.RequiresAttention);
    public int CanceledCount => Items.Count(i => i.State == RepositoryOperationState.Canceled);

    /// <summary>
    /// Only Failed and RequiresAttention items count here, so Skipped or Canceled items alone leave
    /// HasProblems false.
    /// </summary>
    public bool HasProblems => FailedCount + NeedsAttentionCount > 0;
    /// <summary>
    /// Filters with the IsProblem extension rather than the two counts used by HasProblems.
    /// </summary>
    public IEnumerable<BatchItemUpdate> Problems => Items.Where(i => i.State.IsProblem());
}
