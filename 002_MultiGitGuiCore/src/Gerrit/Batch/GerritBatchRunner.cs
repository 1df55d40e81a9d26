/*
 * Runs a batch of planned Gerrit change operations with bounded concurrency and collects one
 * outcome per change. RunAsync puts each planned change and its index into a channel, then starts
 * up to four consumer tasks that drain it. Each consumer stores a Canceled, Skipped or
 * operation-specific outcome in a shared array slot for that index and reports a terminal progress
 * update. RunOneAsync picks the per-operation method from the plan's kind and turns exceptions
 * into Failed, Uncertain or Canceled outcomes, passing error text through Sanitize. After all
 * consumers finish, any unfilled slots become Canceled and the summary lists outcomes in plan
 * order.
 */
using System.Diagnostics;
using System.Threading.Channels;

namespace MultiGitGui.Core.Gerrit.Batch;

/// <summary>
/// Progress update emitted for a terminal per-change outcome so the UI can disable
/// the specific failed row and leave other rows selectable concurrently (concern discussion
/// point 21/22: per-change disable, not whole-grid).
/// </summary>
public sealed record GerritProgressUpdate
{
    public required string DisplayName { get; init; }

    /// <summary>Stable key for the change (Change-Id or string number) used to match outcomes for UI.</summary>
    public string ProgressKey { get; init; } = string.Empty;

    /// <summary>
    /// Every update RunAsync reports sets this to true.
    /// </summary>
    public bool IsTerminal { get; init; }

    /// <summary>
    /// Left null unless set; RunAsync always sets it to the outcome kind it has just stored for
    /// that change.
    /// </summary>
    public GerritChangeOutcomeKind? TerminalKind { get; init; }
}

/// <summary>
/// Holds no per-run state apart from the shared outcome array inside RunAsync, so one instance can
/// serve several batches; the gateway is looked up again on each use.
/// </summary>
public sealed class GerritBatchRunner : IGerritBatchRunner
{
    private readonly IGerritGatewayFactory _gatewayFactory;
    /// <summary>
    /// Once set, it takes precedence over the factory for every later gateway lookup.
    /// </summary>
    private IGerritGateway? _gatewayOverride;

    /// <summary>
    /// Upper bound on the number of consumer tasks, and so on how many changes are in flight at
    /// once.
    /// </summary>
    private const int MaxConcurrency = 4;

    public GerritBatchRunner(IGerritGatewayFactory gatewayFactory)
    {
        _gatewayFactory = gatewayFactory;
    }

    /// <summary>Test seam — use this gateway instead of resolving config; avoids a global singleton on static ctor.</summary>
    public void SetGatewayForTesting(IGerritGateway gateway) => _gatewayOverride = gateway;

    /// <summary>
    /// Evaluated on every access, so the factory may be asked again for each call. If neither
    /// source yields a gateway, it throws a BadRequest GerritException. Inside RunOneAsync that
    /// exception is caught and becomes a Failed outcome for the change rather than stopping the
    /// batch.
    /// </summary>
    private IGerritGateway Gateway
    {
        get => _gatewayOverride
               ?? _gatewayFactory.CreateIfConfigured()
               ?? throw new GerritException(new GerritFailure { Kind = GerritFailureKind.BadRequest, Message = "Gerrit not configured" });
    }

    /// <summary>
    /// Same as the main overload with no progress reporting.
    /// </summary>
    public Task<GerritBatchSummary> RunAsync(GerritBatchPlan plan, CancellationToken cancellationToken)
        => RunAsync(plan, progress: null, cancellationToken);

    public async Task<GerritBatchSummary> RunAsync(GerritBatchPlan plan, IProgress<GerritProgressUpdate>? progress, CancellationToken cancellationToken)
    {
        // Times the whole batch, including queueing, waiting on the gate and the final fill-in of
        // canceled slots.
        var sw = Stopwatch.StartNew();
        // One slot per planned change, indexed by plan position. Each index is dequeued by exactly
        // one consumer, so no slot is written twice by workers. A slot still null after the
        // workers exit means the change was never handled.
        var outcomes = new GerritChangeOutcome?[plan.Changes.Count];

        // Queue the work; a small fixed pool of consumers drains it (no Task.ContinueWith, no async-void continuations).
        var channel = Channel.CreateUnbounded<(int Index, GerritPlannedChange Item)>(
            new UnboundedChannelOptions { SingleReader = false, SingleWriter = true });
        // All changes are queued before any consumer starts, so the writer can be completed right
        // away and ReadAllAsync ends once the queue is empty.
        for (var i = 0; i < plan.Changes.Count; i++)
        {
            channel.Writer.TryWrite((i, plan.Changes[i]));
        }

        channel.Writer.Complete();

        // Examples: 10 changes give 4 workers, 2 changes give 2. An empty plan still gets 1
        // worker, which finds a completed, empty channel and exits at once.
        var workers = Math.Min(MaxConcurrency, Math.Max(1, plan.Changes.Count));
        // Has as many permits as there are consumers. Its WaitAsync is where cancellation is
        // observed just before a change is sent to Gerrit.
        var gate = new SemaphoreSlim(workers, workers);
        var consumers = Enumerable.Range(0, workers).Select(async _ =>
        {
            try
            {
                // If the token is canceled while a consumer waits here, the read throws. The outer
                // catch ends that consumer quietly, and any slots it never reached are filled in
                // after WhenAll.
                await foreach (var (idx, item) in channel.Reader.ReadAllAsync(cancellationToken))
                {
                    // A change dequeued after cancellation is recorded as Canceled without calling
                    // Gerrit, so one outcome and one progress report still exist for it.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        outcomes[idx] = CanceledOutcome(item, "Canceled before start.");
                        progress?.Report(new GerritProgressUpdate {
                            DisplayName = $"Change {item.Number}",
                            ProgressKey = item.Number.ToString(),
                            IsTerminal = true,
                            TerminalKind = GerritChangeOutcomeKind.Canceled,
                        });
                        continue;
                    }

                    // Skipped changes never take a permit or touch the gateway; their message is
                    // the plan's SkipReason.
                    if (item.IsSkipped)
                    {
                        outcomes[idx] = new GerritChangeOutcome
                        {
                            Number = item.Number,
                            Subject = item.Subject,
                            Kind = GerritChangeOutcomeKind.Skipped,
                            Message = item.SkipReason
                        };
                        progress?.Report(new GerritProgressUpdate {
                            DisplayName = $"Change {item.Number}",
                            ProgressKey = item.Number.ToString(),
                            IsTerminal = true,
                            TerminalKind = GerritChangeOutcomeKind.Skipped,
                        });
                        continue;
                    }

                    // When the wait is canceled no permit was taken, so this path must not reach
                    // the finally that releases one.
                    try { await gate.WaitAsync(cancellationToken); }
                    catch (OperationCanceledException)
                    {
                        outcomes[idx] = CanceledOutcome(item, "Canceled before start.");
                        progress?.Report(new GerritProgressUpdate {
                            DisplayName = $"Change {item.Number}",
                            ProgressKey = item.Number.ToString(),
                            IsTerminal = true,
                            TerminalKind = GerritChangeOutcomeKind.Canceled,
                        });
                        continue;
                    }

                    // The finally returns the permit even if RunOneAsync or the progress callback
                    // throws, so the other consumers are not starved.
                    try
                    {
                        // RunOneAsync turns errors into outcomes, so one failing change does not
                        // stop this consumer or the batch.
                        var outcome = await RunOneAsync(item, plan.Kind, cancellationToken);
                        outcomes[idx] = outcome;
                        // ProgressKey is the change number as a string, matching the keys used in
                        // the canceled and skipped reports.
                        progress?.Report(new GerritProgressUpdate {
                            DisplayName = $"Change {item.Number}",
                            ProgressKey = item.Number.ToString(),
                            IsTerminal = true,
                            TerminalKind = outcome.Kind,
                        });
                    }
                    finally { gate.Release(); }
                }
            }
            catch (OperationCanceledException) { /* consumer stopping on cancel */ }
        });
        // Select is lazy, so ToArray is what actually starts each consumer lambda before they are
        // awaited together.
        await Task.WhenAll(consumers.ToArray());

        // Changes still unprocessed when the workers exit are canceled (terminal outcomes).
        for (var i = 0; i < outcomes.Length; i++)
        {
            // Only changes no consumer reached (because it stopped on cancellation) are still null
            // here; they get the generic "Canceled." message.
            if (outcomes[i] != null)
            {
                continue;
            }

            var item = plan.Changes[i];
            outcomes[i] = new GerritChangeOutcome
            {
                Number = item.Number,
                Subject = item.Subject,
                Kind = GerritChangeOutcomeKind.Canceled,
                Message = "Canceled.",
            };
        }

        sw.Stop();
        // Outcomes follow plan order, not completion order. WasCanceled reads the token at the
        // end, so a cancel that arrives after all work has finished still marks the summary
        // canceled.
        return new GerritBatchSummary
        {
            Kind = plan.Kind,
            Outcomes = outcomes.Where(o => o != null).Select(o => o!).ToList(),
            Duration = sw.Elapsed,
            WasCanceled = cancellationToken.IsCancellationRequested
        };
    }

    private static GerritChangeOutcome CanceledOutcome(GerritPlannedChange item, string message)
        => new()
        {
            Number = item.Number,
            Subject = item.Subject,
            Kind = GerritChangeOutcomeKind.Canceled,
            Message = message
        };

    /// <summary>
    /// Also converts any exception from the per-operation methods into an outcome, so callers
    /// always get a value for the change.
    /// </summary>
    private async Task<GerritChangeOutcome> RunOneAsync(GerritPlannedChange item, GerritBatchKind kind, CancellationToken ct)
    {
        try
        {
            // Every lifecycle kind shares RunLifecycleAsync and differs only in the gateway method
            // and success text. Reading Gateway here is inside the try, so a missing configuration
            // is caught below.
            return kind switch
            {
                GerritBatchKind.Review => await RunReviewAsync(item, ct),
                GerritBatchKind.Topic => await RunTopicAsync(item, ct),
                GerritBatchKind.Reviewer => await RunReviewerAsync(item, ct),
                GerritBatchKind.Submit => await RunSubmitAsync(item, ct),
                GerritBatchKind.SetWip => await RunLifecycleAsync(item, Gateway.SetWorkInProgressAsync, "Marked as WIP.", ct),
                GerritBatchKind.SetReady => await RunLifecycleAsync(item, Gateway.SetReadyForReviewAsync, "Marked as ready.", ct),
                GerritBatchKind.SetPrivate => await RunLifecycleAsync(item, Gateway.SetPrivateAsync, "Marked as private.", ct),
                GerritBatchKind.UnsetPrivate => await RunLifecycleAsync(item, Gateway.UnsetPrivateAsync, "Unmarked private.", ct),
                GerritBatchKind.Abandon => await RunLifecycleAsync(item, Gateway.AbandonChangeAsync, "Abandoned.", ct),
                GerritBatchKind.Restore => await RunLifecycleAsync(item, Gateway.RestoreChangeAsync, "Restored.", ct),
                _ => new GerritChangeOutcome { Number = item.Number, Subject = item.Subject, Kind = GerritChangeOutcomeKind.Failed, Message = $"Unknown kind {kind}" },
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new GerritChangeOutcome { Number = item.Number, Subject = item.Subject, Kind = GerritChangeOutcomeKind.Canceled, Message = "Canceled." };
        }
        catch (GerritException gex)
        {
            // Only an Uncertain failure maps to an Uncertain outcome. Every other failure kind,
            // including the "not configured" BadRequest, becomes Failed.
            var kindOut = gex.Failure.Kind == GerritFailureKind.Uncertain
                ? GerritChangeOutcomeKind.Uncertain
                : GerritChangeOutcomeKind.Failed;

            // Sanitize BEFORE embedding in outcome; both Message and Detail
            var safeMsg = Sanitize(gex.Message);
            // The same redacted text goes into both Message and Detail.
            return new GerritChangeOutcome
            {
                Number = item.Number,
                Subject = item.Subject,
                Kind = kindOut,
                HttpStatus = gex.Failure.HttpStatusCode,
                Message = safeMsg,
                Detail = safeMsg,
            };
        }
        catch (Exception ex)
        {
            var safeMsg = Sanitize(ex.Message);
            return new GerritChangeOutcome { Number = item.Number, Subject = item.Subject, Kind = GerritChangeOutcomeKind.Failed, Message = safeMsg, Detail = safeMsg };
        }
    }

    /// <summary>
    /// Re-reads the change and compares its current revision ordinally with the planned one, so a
    /// review is never posted to a patch set the user did not see. Requested labels are then
    /// reduced to those the change permits with that exact value. Example: planned {Code-Review:2,
    /// Verified:1} against permitted labels that list Code-Review with values normalizing to
    /// include 2 and no Verified entry leaves only Code-Review:2.
    /// </summary>
    private async Task<GerritChangeOutcome> RunReviewAsync(GerritPlannedChange item, CancellationToken ct)
    {
        // Re-fetch the change to verify CurrentRevision before posting
        if (string.IsNullOrWhiteSpace(item.CurrentRevision))
        {
            return new GerritChangeOutcome
            {
                Number = item.Number,
                Subject = item.Subject,
                Kind = GerritChangeOutcomeKind.Skipped,
                Message = "No current revision SHA; skipped before POST."
            };
        }

        var change = await Gateway.GetChangeAsync(item.Number, ct);
        if (!string.Equals(change.CurrentRevision, item.CurrentRevision, StringComparison.Ordinal))
        {
            return new GerritChangeOutcome
            {
                Number = item.Number,
                Subject = item.Subject,
                Kind = GerritChangeOutcomeKind.Skipped,
                Message = "Patch Set updated — skipped"
            };
        }

        // Check against change's permitted labels; drop disallowed requests
        var labelsToApply = new Dictionary<string, int>();
        // A label is dropped when PermittedLabels is null, when it has no entry for that label, or
        // when the value is not among the normalized allowed values.
        foreach (var kv in item.EffectiveLabels)
        {
            if (change.PermittedLabels is { } permitted && permitted.TryGetValue(kv.Key, out var allowed))
            {
                var normAllowed = GerritLabelNormalizer.NormalizeAll(allowed);
                if (normAllowed.Contains(kv.Value))
                {
                    labelsToApply[kv.Key] = kv.Value;
                }
            }
        }

        // Skip if nothing remains
        if (string.IsNullOrWhiteSpace(item.Message) && labelsToApply.Count == 0)
        {
            // Posting would do nothing here: the message is blank and every requested label was
            // filtered out.
            return new GerritChangeOutcome
            {
                Number = item.Number,
                Subject = item.Subject,
                Kind = GerritChangeOutcomeKind.Skipped,
                Message = "No effective label and no message."
            };
        }

        try
        {
            // Labels is set to null rather than an empty map when only a message is posted.
            var input = new GerritReviewInput
            {
                Message = item.Message,
                Labels = labelsToApply.Count > 0 ? labelsToApply : null
            };

            var result = await Gateway.PostReviewAsync(item.Number, item.CurrentRevision!, input, ct);

            // If we asked for labels but the server did not return them as requested, the label was not applied.
            if (labelsToApply.Count > 0)
            {
                // The POST itself succeeded, hence status 200, but with no labels in the response
                // none of the requested votes can be confirmed.
                if (result.Labels is null)
                {
                    return new GerritChangeOutcome
                    {
                        Number = item.Number,
                        Subject = item.Subject,
                        Kind = GerritChangeOutcomeKind.Failed,
                        Message = "Label not applied (labels null)",
                        Detail = Sanitize($"Requested: {string.Join(",", labelsToApply.Select(kv => $"{kv.Key}:{kv.Value}"))}"),
                        HttpStatus = 200
                    };
                }

                foreach (var req in labelsToApply)
                {
                    // Each applied label must come back with the same value. The first missing or
                    // different one makes the whole change Failed; extra labels in the response
                    // are ignored.
                    if (!result.Labels.TryGetValue(req.Key, out var responsed) || responsed != req.Value)
                    {
                        var detailed = new GerritChangeOutcome
                        {
                            Number = item.Number,
                            Subject = item.Subject,
                            Kind = GerritChangeOutcomeKind.Failed,
                            Message = $"Label {req.Key} not applied (requested {req.Value}, got {(result.Labels.TryGetValue(req.Key, out var g) ? g.ToString() : "null")})",
                            Detail = Sanitize($"Requested: {string.Join(",", labelsToApply.Select(kv => $"{kv.Key}:{kv.Value}"))}; Got: {string.Join(",", result.Labels.Select(kv => $"{kv.Key}:{kv.Value}"))}"),
                            HttpStatus = 200
                        };
                        return detailed;
                    }
                }
            }

            return new GerritChangeOutcome
            {
                Number = item.Number,
                Subject = item.Subject,
                Kind = GerritChangeOutcomeKind.Succeeded,
                Message = "Reviewed."
            };
        }
        catch (GerritException gex) when (gex.Failure.Kind == GerritFailureKind.Uncertain)
        {
            // Only Uncertain failures are handled here; other GerritExceptions go up to
            // RunOneAsync, which reports them as Failed.
            return new GerritChangeOutcome { Number = item.Number, Subject = item.Subject, Kind = GerritChangeOutcomeKind.Uncertain, HttpStatus = gex.Failure.HttpStatusCode, Message = "Uncertain — please refresh.", Detail = Sanitize(gex.Message) };
        }
    }

    private async Task<GerritChangeOutcome> RunTopicAsync(GerritPlannedChange item, CancellationToken ct)
    {
        try
        {
            // TopicIsClear deletes the topic; otherwise TargetTopic is written.
            if (item.TopicIsClear)
            {
                await Gateway.DeleteTopicAsync(item.Number, ct);
            }
            else
            {
                await Gateway.PutTopicAsync(item.Number, item.TargetTopic!, ct);
            }

            return new GerritChangeOutcome
            {
                Number = item.Number,
                Subject = item.Subject,
                Kind = GerritChangeOutcomeKind.Succeeded,
                Message = item.TopicIsClear ? "Topic cleared." : "Topic set to " + item.TargetTopic,
            };
        }
        catch (GerritException gex) when (gex.Failure.Kind == GerritFailureKind.Uncertain)
        {
            return new GerritChangeOutcome { Number = item.Number, Subject = item.Subject, Kind = GerritChangeOutcomeKind.Uncertain, HttpStatus = gex.Failure.HttpStatusCode, Message = "Uncertain — please refresh.", Detail = Sanitize(gex.Message) };
        }
    }

    /// <summary>
    /// Adds reviewers one at a time. A per-reviewer error or GerritException is recorded in that
    /// reviewer's entry and the loop goes on. Any other exception goes up to RunOneAsync and drops
    /// the per-reviewer list.
    /// </summary>
    private async Task<GerritChangeOutcome> RunReviewerAsync(GerritPlannedChange item, CancellationToken ct)
    {
        var reviewerOutcomes = new List<GerritReviewerOutcome>();
        var anyError = false;
        var anySuccess = false;
        var anyUncertain = false;

        foreach (var rev in item.Reviewers)
        {
            try
            {
                // The account id is sent as its string form; a non-empty Error in the result
                // counts as failure even though nothing was thrown.
                var result = await Gateway.AddReviewerAsync(item.Number, rev.AccountId.ToString(), rev.State, ct);
                if (!string.IsNullOrEmpty(result.Error))
                {
                    anyError = true;
                    reviewerOutcomes.Add(new GerritReviewerOutcome { Reviewer = rev.DisplayName, State = rev.State, Success = false, Error = Sanitize(result.Error) });
                }
                else
                {
                    anySuccess = true;
                    reviewerOutcomes.Add(new GerritReviewerOutcome { Reviewer = rev.DisplayName, State = rev.State, Success = true, Error = null });
                }
            }
            catch (GerritException gex) when (gex.Failure.Kind == GerritFailureKind.Uncertain)
            {
                anyUncertain = true;
                reviewerOutcomes.Add(new GerritReviewerOutcome { Reviewer = rev.DisplayName, State = rev.State, Success = false, Error = Sanitize(gex.Message) });
            }
            catch (GerritException gex)
            {
                anyError = true;
                reviewerOutcomes.Add(new GerritReviewerOutcome { Reviewer = rev.DisplayName, State = rev.State, Success = false, Error = Sanitize(gex.Message) });
            }
        }

        // Uncertain only when no reviewer clearly failed or succeeded, for example two reviewers
        // that both got Uncertain.
        if (anyUncertain && !anyError && !anySuccess)
        {
            return new GerritChangeOutcome { Number = item.Number, Subject = item.Subject, Kind = GerritChangeOutcomeKind.Uncertain, Message = "Uncertain — please refresh.", ReviewerOutcomes = reviewerOutcomes };
        }
        // Example: both reviewers returned an error, with no success, so the change is Failed.
        if (anyError && !anySuccess)
        {
            return new GerritChangeOutcome { Number = item.Number, Subject = item.Subject, Kind = GerritChangeOutcomeKind.Failed, Message = "All reviewers failed.", ReviewerOutcomes = reviewerOutcomes };
        }
        // Reached with at least one success. Success plus an error gives Partial; success plus
        // Uncertain only gives Uncertain.
        if (anyError || anyUncertain) // partial failure -> Partial (or Uncertain if ambiguous)
        {
            return new GerritChangeOutcome
            {
                Number = item.Number,
                Subject = item.Subject,
                Kind = anyUncertain && !anyError ? GerritChangeOutcomeKind.Uncertain : GerritChangeOutcomeKind.Partial,
                Message = anyUncertain && !anyError ? "Uncertain — please refresh." : "Partial reviewer failure.",
                ReviewerOutcomes = reviewerOutcomes
            };
        }

        // Also reached with an empty reviewer list, which reports Succeeded with no entries.
        return new GerritChangeOutcome { Number = item.Number, Subject = item.Subject, Kind = GerritChangeOutcomeKind.Succeeded, Message = "Reviewers added.", ReviewerOutcomes = reviewerOutcomes };
    }

    /// <summary>
    /// Rebases the planned revision and then submits. A rebase failure throws before submit, so
    /// nothing is submitted in that case.
    /// </summary>
    private async Task<GerritChangeOutcome> RunSubmitAsync(GerritPlannedChange item, CancellationToken ct)
    {
        // Guard CurrentRevision before Submit POST
        if (string.IsNullOrWhiteSpace(item.CurrentRevision))
        {
            return new GerritChangeOutcome
            {
                Number = item.Number,
                Subject = item.Subject,
                Kind = GerritChangeOutcomeKind.Skipped,
                Message = "No current revision SHA; skipped before POST."
            };
        }

        try
        {
            // Explicit Rebase before Submit
            await Gateway.RebaseRevisionAsync(item.Number, item.CurrentRevision!, ct);
            await Gateway.SubmitChangeAsync(item.Number, ct);
            return new GerritChangeOutcome { Number = item.Number, Subject = item.Subject, Kind = GerritChangeOutcomeKind.Succeeded, Message = "Submitted." };
        }
        catch (GerritException gex) when (gex.Failure.Kind == GerritFailureKind.Uncertain)
        {
            return new GerritChangeOutcome { Number = item.Number, Subject = item.Subject, Kind = GerritChangeOutcomeKind.Uncertain, HttpStatus = gex.Failure.HttpStatusCode, Message = "Uncertain — please refresh.", Detail = Sanitize(gex.Message) };
        }
    }

    /// <summary>
    /// Has no catch of its own; any failure from the gateway action is mapped by RunOneAsync.
    /// </summary>
    private async Task<GerritChangeOutcome> RunLifecycleAsync(
        GerritPlannedChange item,
        Func<int, CancellationToken, Task> action,
        string successMessage,
        CancellationToken ct)
    {
        await action(item.Number, ct);
        return new GerritChangeOutcome { Number = item.Number, Subject = item.Subject, Kind = GerritChangeOutcomeKind.Succeeded, Message = successMessage };
    }

    /// <summary>
    /// Null or empty text is returned as is, which may be null; anything else goes through the
    /// shared secret redactor before it reaches an outcome.
    /// </summary>
    private static string Sanitize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text!;
        return MultiGitGui.Core.Git.SecretRedactor.Redact(text);
    }
}
