/*
 * Runs one batch operation over many repositories. Each target index goes into a channel, and a
 * small pool of workers drains it. Each worker runs its target through the scheduler in
 * RunOneAsync, which reports every state change to the definition's progress sink. The final
 * update for each target is stored at that target's own index in a shared array. Once every worker
 * has finished, the array becomes the summary, which is logged once and returned.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

/// <summary>
/// Runs a target selection with bounded concurrency, per-repository failure
/// isolation and one consolidated log summary when the batch is complete.
/// </summary>
public sealed class BatchOperationRunner : IBatchOperationRunner
{
    private IRepositoryOperationScheduler scheduler;
    private IOperationLog log;
    private IOperationTranscriptRecorder transcript;

    public BatchOperationRunner(
        IRepositoryOperationScheduler scheduler,
        IOperationLog log,
        IOperationTranscriptRecorder transcript)
    {
        this.scheduler = scheduler;
        this.log = log;
        this.transcript = transcript;
    }

    public async Task<BatchSummary> RunAsync(
        BatchOperationDefinition definition,
        CancellationToken cancellationToken)
    {
        // Timing starts before queueing, so the reported duration covers the whole batch,
        // including time spent waiting for scheduler slots.
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Each worker writes only to its own target's index, so results keep input order whatever
        // order the workers finish in. The Where filter below drops any slot that was never
        // filled.
        var updates = new BatchItemUpdate[definition.Targets.Count];
        log.Information(
            $"{definition.OperationName}: starting for {definition.Targets.Count} " +
            $"{(definition.Targets.Count == 1 ? "repository" : "repositories")}.");

        using var workScope = new CancellationTokenSource();
        // Under TerminateRunning, the caller's token reaches preflight, confirmation and
        // execution, so running work is cancelled too. Otherwise the work gets a private token
        // that this method never cancels: cancellation then only stops targets that have not
        // started, and running ones finish.
        CancellationToken workToken = definition.CancelPolicy == BatchCancelPolicy.TerminateRunning
            ? cancellationToken
            : workScope.Token;

        // The loop below is the only writer, and several workers read, which matches these
        // options.
        var channel = Channel.CreateUnbounded<(int Index, BatchTarget Target)>(
            new UnboundedChannelOptions
            {
                SingleReader = false,
                SingleWriter = true,
            });

        for (int index = 0; index < definition.Targets.Count; index++)
        {
            BatchTarget target = definition.Targets[index];
            // Targets reached after cancellation are marked Canceled at once and never enter the
            // channel.
            if (cancellationToken.IsCancellationRequested)
            {
                updates[index] = Report(definition, target, new BatchItemUpdate
                {
                    Target = target,
                    State = RepositoryOperationState.Canceled,
                    Message = "Cancelled before it started.",
                });
                continue;
            }

            Report(definition, target, new BatchItemUpdate
            {
                Target = target,
                State = RepositoryOperationState.Pending,
            });
            // TryWrite on an unbounded channel that has not been completed succeeds, so its result
            // is not checked.
            channel.Writer.TryWrite((index, target));
        }

        // Completing after the last write lets ReadAllAsync end once the queue is drained; without
        // this, every worker would wait forever.
        channel.Writer.Complete();
        // With network capacity 4 and two targets, this gives min(4, 2) = 2 workers. A capacity of
        // 0 or an empty target list still yields one worker, which finds the channel empty and
        // returns.
        int workerCount = Math.Max(1, WorkerCapacity(definition.WorkKind));
        workerCount = Math.Min(workerCount, Math.Max(1, definition.Targets.Count));
        await Task.WhenAll(Enumerable.Range(0, workerCount).Select(async _ =>
        {
            // Runner-owned dispatch is intentionally decoupled from
            // the batch token; pending items become Cancelled below.
            await foreach ((int index, BatchTarget target) in
                channel.Reader.ReadAllAsync(CancellationToken.None))
            {
                // Cancellation is checked again at dequeue because it can arrive after a target
                // was queued but before a worker picked it up.
                if (cancellationToken.IsCancellationRequested)
                {
                    updates[index] = Report(definition, target, new BatchItemUpdate
                    {
                        Target = target,
                        State = RepositoryOperationState.Canceled,
                        Message = "Cancelled before it started.",
                    });
                    continue;
                }

                // The caller's token governs dispatch, while workToken, chosen above by the cancel
                // policy, governs the work itself.
                updates[index] = await RunOneAsync(
                    definition, target, cancellationToken, workToken);
            }
        }));

        stopwatch.Stop();
        // WasCanceled reads the token at the end, so it is true even if cancellation arrived after
        // every target had already finished.
        var summary = new BatchSummary
        {
            OperationName = definition.OperationName,
            Items = ImmutableCollectionsMarshal.AsImmutableArray(
                updates.Where(static u => u is not null)
                       .Select(static u => u!)
                       .ToArray()),
            Duration = stopwatch.Elapsed,
            WasCanceled = cancellationToken.IsCancellationRequested,
        };
        LogSummary(summary);
        return summary;
    }

    /// <summary>
    /// Capacity is read from one scheduler snapshot, taken once per batch when the worker count is
    /// chosen.
    /// </summary>
    private int WorkerCapacity(GitWorkKind kind)
    {
        SchedulerSnapshot snapshot = scheduler.GetSnapshot();
        return kind == GitWorkKind.Network
            ? snapshot.NetworkCapacity
            : snapshot.LocalCapacity;
    }

    /// <summary>
    /// Moves one target through Preflight, Running and its outcome, reporting each stage. Any
    /// exception becomes a Canceled or Failed update for this target alone, so the other workers
    /// carry on.
    /// </summary>
    private async Task<BatchItemUpdate> RunOneAsync(
        BatchOperationDefinition definition,
        BatchTarget target,
        CancellationToken dispatchToken,
        CancellationToken workToken)
    {
        try
        {
            // The scheduler receives the dispatch token, so a target still waiting for a slot ends
            // as Canceled through the catch below. The token it passes to the delegate is ignored.
            return await scheduler.RunAsync<BatchItemUpdate>(
                target.RepositoryPath,
                definition.WorkKind,
                async _ =>
                {
                    using IDisposable transcriptScope = this.transcript.BeginRepositoryRun(target);
                    // This check repeats the worker's because cancellation can arrive while the
                    // scheduler was queuing the target.
                    if (dispatchToken.IsCancellationRequested)
                    {
                        return Report(definition, target, new BatchItemUpdate
                        {
                            Target = target,
                            State = RepositoryOperationState.Canceled,
                            Message = "Cancelled before it started.",
                        });
                    }

                    if (definition.Preflight is not null)
                    {
                        Report(definition, target, new BatchItemUpdate
                        {
                            Target = target,
                            State = RepositoryOperationState.Preflight,
                        });
                        BatchPreflightDecision decision =
                            await definition.Preflight(target, workToken);
                        if (!decision.ShouldRun)
                        {
                            // A refusal with no problem counts as a skip. A refusal with a problem
                            // counts as a failure, and the problem text wins over the skip reason.
                            var state = decision.Problem is null
                                ? RepositoryOperationState.Skipped
                                : RepositoryOperationState.Failed;
                            return Report(definition, target, new BatchItemUpdate
                            {
                                Target = target,
                                State = state,
                                Message = decision.Problem ?? decision.SkipReason,
                            });
                        }
                    }

                    Report(definition, target, new BatchItemUpdate
                    {
                        Target = target,
                        State = RepositoryOperationState.Running,
                    });
                    // A false confirmation ends the target as Skipped before Execute is called.
                    if (definition.ReconfirmIdentity is not null &&
                        !await definition.ReconfirmIdentity(target, workToken))
                    {
                        // The repository moved or the work was cancelled
                        // during confirmation. Nothing has run yet.
                        return Report(definition, target, new BatchItemUpdate
                        {
                            Target = target,
                            State = RepositoryOperationState.Skipped,
                            Message = "The repository changed while the confirmation was open; nothing was done.",
                        });
                    }

                    BatchItemOutcome outcome = await definition.Execute(target, workToken);
                    // The headline falls back to the Git result's failure summary, and the full
                    // text comes from FullErrorText.
                    return Report(definition, target, new BatchItemUpdate
                    {
                        Target = target,
                        State = outcome.State,
                        Message = outcome.Message ?? outcome.Result?.FailureSummary,
                        FullMessage = FullErrorText(outcome.Message, outcome.Result),
                        RecoveryHint = outcome.RecoveryHint,
                        CommandLine = outcome.Result?.CommandLine,
                        ExitCode = outcome.Result?.ExitCode,
                        Duration = outcome.Result?.Duration,
                    });
                },
                dispatchToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from either token ends up here. This catch and the GitCommandException
            // one must stay above the general Exception catch, which would otherwise take both.
            return Report(definition, target, new BatchItemUpdate
            {
                Target = target,
                State = RepositoryOperationState.Canceled,
                Message = "Cancelled.",
            });
        }
        catch (GitCommandException exception)
        {
            // The Git result carries the command line and exit code, so the update keeps them for
            // the person diagnosing the failure.
            log.Error(
                definition.OperationName + ": " + exception.Message,
                target.RepositoryPath,
                target.RepositoryName);
            return Report(definition, target, new BatchItemUpdate
            {
                Target = target,
                State = RepositoryOperationState.Failed,
                Message = exception.Result.FailureSummary,
                FullMessage = FullErrorText(exception.Message, exception.Result),
                CommandLine = exception.Result.CommandLine,
                ExitCode = exception.Result.ExitCode,
            });
        }
        catch (Exception exception)
        {
            // Any other exception fails only this target and is logged against its repository.
            log.Error(
                definition.OperationName + ": " + exception.Message,
                target.RepositoryPath,
                target.RepositoryName);
            return Report(definition, target, new BatchItemUpdate
            {
                Target = target,
                State = RepositoryOperationState.Failed,
                Message = exception.Message,
                FullMessage = exception.Message,
            });
        }
    }

    /// <summary>
    /// The richest available text for a failed target: the Git call's
    /// redacted standard error, or the headline when there is none.
    /// Bounded so an enormous error text cannot be embedded in
    /// automation output.
    /// </summary>
    private static string? FullErrorText(string? headline, GitCommandResult? result)
    {
        // Without a Git result there is no standard error to show, so the headline stands.
        if (result is not { } present)
        {
            return headline;
        }

        string error = present.StandardError;
        if (string.IsNullOrWhiteSpace(error))
        {
            return headline;
        }

        string redacted = SecretRedactor.Redact(error);
        // An error of 20,000 characters is cut to its first 16,000, with "..." appended, giving
        // 16,003 characters in all.
        return redacted.Length <= 16_000
            ? redacted
            : redacted[..16_000] + "...";
    }

    private static BatchItemUpdate Report(
        BatchOperationDefinition definition,
        BatchTarget target,
        BatchItemUpdate update)
    {
        // Progress is optional. The update is returned unchanged so callers can report, store and
        // return it in one expression.
        definition.Progress?.Report(update);
        return update;
    }

    private void LogSummary(BatchSummary summary)
    {
        // Successes are always listed, and the other counts only when nonzero, for example "Fetch:
        // 3 succeeded, 1 failed in 2.4 s.".
        var counts = new List<string> { $"{summary.SucceededCount} succeeded" };
        if (summary.SkippedCount > 0)
        {
            counts.Add($"{summary.SkippedCount} skipped");
        }

        if (summary.FailedCount > 0)
        {
            counts.Add($"{summary.FailedCount} failed");
        }

        if (summary.NeedsAttentionCount > 0)
        {
            counts.Add($"{summary.NeedsAttentionCount} need attention");
        }

        if (summary.CanceledCount > 0)
        {
            counts.Add($"{summary.CanceledCount} cancelled");
        }

        string sentence = $"{summary.OperationName}: {string.Join(", ", counts)} " +
            $"in {summary.Duration.TotalSeconds:F1} s.";
        // When there are problems, the headline is logged as a warning, followed by one warning
        // per problem tagged with its repository.
        if (summary.HasProblems)
        {
            log.Warning(sentence);
            foreach (BatchItemUpdate problem in summary.Problems)
            {
                // The recovery hint is appended only when it is non-empty.
                string detail = problem.RecoveryHint is { Length: > 0 } hint
                    ? problem.Message + " Next step: " + hint
                    : problem.Message ?? "No detail was reported.";
                log.Warning(detail, problem.Target.RepositoryPath, problem.Target.RepositoryName);
            }
        }
        else
        {
            log.Information(sentence);
        }
    }
}
