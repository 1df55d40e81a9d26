/*
 * Turns a list of change snapshots, plus a draft for some kinds, into a GerritBatchPlan with one
 * planned change per snapshot, in input order, without calling the server. Every public Plan
 * method throws ArgumentException on an empty list or on more than 100 snapshots before it builds
 * anything. Review plans fit each requested label to the values each change permits and keep a
 * warning for every label they change or drop. Submit and lifecycle plans mark changes as skipped,
 * with a reason, based on status, WIP and private flags. ComputeUnion merges the permitted label
 * values of all snapshots.
 */
namespace MultiGitGui.Core.Gerrit.Batch;

public static class GerritBatchPlanner
{
    public static GerritBatchPlan PlanReview(
        IReadOnlyList<GerritChangeSnapshot> snapshots,
        GerritReviewDraft draft)
    {
        if (snapshots.Count == 0)
            throw new ArgumentException("No targets", nameof(snapshots));
        if (snapshots.Count > 100)
            throw new ArgumentException("At most 100", nameof(snapshots));

        var union = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
        foreach (var snap in snapshots)
        {
            foreach (var kv in snap.PermittedLabels)
            {
                if (!union.TryGetValue(kv.Key, out var set))
                {
                    set = [];
                    union[kv.Key] = set;
                }
                foreach (var v in kv.Value) set.Add(v);
            }
        }

        var planned = new List<GerritPlannedChange>();
        foreach (var snap in snapshots)
        {
            var effective = new Dictionary<string, int>(StringComparer.Ordinal);
            var warnings = new Dictionary<string, string>(StringComparer.Ordinal);
            string? changeWarning = null;
            // A merged or abandoned change still gets its review; it only carries a warning, and
            // the server decides the result.
            if (snap.Status is "MERGED" or "ABANDONED")
                changeWarning = $"Change is {snap.Status}, server will decide.";

            foreach (var kv in draft.RequestedLabels)
            {
                // A label that this change does not permit is dropped from the effective set for
                // this change only, with a warning under that label name.
                if (!snap.PermittedLabels.TryGetValue(kv.Key, out var values))
                {
                    warnings[kv.Key] = $"Label {kv.Key} not permitted on this change.";
                    continue;
                }

                // A null result means no permitted value can be used, so the label is dropped and
                // the warning lists the permitted values.
                var resolved = GerritLabelNormalizer.ResolveEffective(kv.Value, values);
                if (resolved is null)
                {
                    warnings[kv.Key] = $"No same-sign or zero value for {kv.Key}={kv.Value} among [{string.Join(",", values)}]; omitted.";
                    continue;
                }

                // A changed value is still applied; the warning only records the change, e.g. a
                // request of 2 that resolves to 1 gives "Requested 2 → effective 1" and
                // EffectiveLabels gets 1.
                if (resolved.Value != kv.Value)
                    warnings[kv.Key] = $"Requested {kv.Value} → effective {resolved.Value}";
                effective[kv.Key] = resolved.Value;
            }

            var hasMessage = !string.IsNullOrWhiteSpace(draft.Message);
            var hasLabels = effective.Count > 0;
            // A change is skipped only when there is nothing at all to post: e.g. a message of "
            // " with every label dropped gives a skip, but a single effective label is enough to
            // keep it.
            var skipped = !hasMessage && !hasLabels;
            var skipReason = skipped ? "No message and no applicable label." : null;

            planned.Add(new GerritPlannedChange
            {
                Number = snap.Number,
                Project = snap.Project,
                Subject = snap.Subject,
                CurrentRevision = snap.CurrentRevision,
                Status = snap.Status,
                RequestedLabels = draft.RequestedLabels,
                EffectiveLabels = effective,
                LabelWarnings = warnings,
                Message = draft.Message,
                IsSkipped = skipped,
                SkipReason = skipReason,
                Warning = changeWarning
            });
        }

        return new GerritBatchPlan { Changes = planned, Kind = GerritBatchKind.Review };
    }

    public static GerritBatchPlan PlanTopic(
        IReadOnlyList<GerritChangeSnapshot> snapshots,
        GerritTopicDraft draft)
    {
        if (snapshots.Count == 0)
            throw new ArgumentException("No targets");
        if (snapshots.Count > 100)
            throw new ArgumentException("At most 100");

        var planned = new List<GerritPlannedChange>();
        // Clearing ignores any Topic text and targets null, while Set trims it, so " feature "
        // becomes "feature".
        var target = draft.IsClear ? null : draft.Topic?.Trim();
        // A Set with a null, empty or whitespace topic fails for the whole batch before any change
        // is planned.
        if (!draft.IsClear && string.IsNullOrWhiteSpace(target))
            throw new ArgumentException("Topic is required for Set");

        foreach (var snap in snapshots)
        {
            string? warning = null;
            if (snap.Status is "MERGED" or "ABANDONED")
                warning = $"Change is {snap.Status}, server will decide.";
            // Topic plans never skip a change; the current Topic is kept next to TargetTopic for
            // display.
            planned.Add(new GerritPlannedChange
            {
                Number = snap.Number,
                Project = snap.Project,
                Subject = snap.Subject,
                CurrentRevision = snap.CurrentRevision,
                Status = snap.Status,
                Topic = snap.Topic,
                TargetTopic = target,
                TopicIsClear = draft.IsClear,
                Warning = warning,
                IsSkipped = false
            });
        }

        return new GerritBatchPlan { Changes = planned, Kind = GerritBatchKind.Topic };
    }

    public static GerritBatchPlan PlanReviewer(
        IReadOnlyList<GerritChangeSnapshot> snapshots,
        GerritReviewerDraft draft)
    {
        if (snapshots.Count == 0) throw new ArgumentException("No targets");
        if (snapshots.Count > 100) throw new ArgumentException("At most 100");
        if (draft.Reviewers.Count == 0) throw new ArgumentException("No reviewers");
        // Every reviewer is checked before any change is planned, so one bad entry rejects the
        // whole batch; the state match is exact and case-sensitive, so "cc" fails.
        foreach (var reviewer in draft.Reviewers)
        {
            if (reviewer.AccountId <= 0) throw new ArgumentException($"Invalid account {reviewer.DisplayName}");
            if (reviewer.State is not ("REVIEWER" or "CC")) throw new ArgumentException($"Invalid state {reviewer.State}");
        }

        var planned = new List<GerritPlannedChange>();
        foreach (var snap in snapshots)
        {
            string? warning = null;
            if (snap.Status is "MERGED" or "ABANDONED")
                warning = $"Change is {snap.Status}, server will decide.";
            planned.Add(new GerritPlannedChange
            {
                Number = snap.Number,
                Project = snap.Project,
                Subject = snap.Subject,
                CurrentRevision = snap.CurrentRevision,
                Status = snap.Status,
                Reviewers = draft.Reviewers,
                Warning = warning,
                IsSkipped = false
            });
        }

        return new GerritBatchPlan { Changes = planned, Kind = GerritBatchKind.Reviewer };
    }

    public static GerritBatchPlan PlanSubmit(IReadOnlyList<GerritChangeSnapshot> snapshots)
    {
        if (snapshots.Count == 0)
            throw new ArgumentException("No targets");
        if (snapshots.Count > 100)
            throw new ArgumentException("At most 100");

        var planned = new List<GerritPlannedChange>();
        foreach (var snap in snapshots)
        {
            // The checks are tried in order and the first match wins: a merged change that is also
            // WIP gets "Change is MERGED.", and a missing revision only counts for open, ready
            // changes.
            string? reason = null;
            if (snap.Status is "MERGED" or "ABANDONED")
                reason = $"Change is {snap.Status}.";
            else if (snap.IsWip)
                reason = "Change is WIP.";
            else if (string.IsNullOrWhiteSpace(snap.CurrentRevision))
                reason = "No current revision SHA; skipped before POST.";

            planned.Add(new GerritPlannedChange
            {
                Number = snap.Number,
                Project = snap.Project,
                Subject = snap.Subject,
                CurrentRevision = snap.CurrentRevision,
                Status = snap.Status,
                Branch = snap.Branch,
                IsSkipped = reason is not null,
                SkipReason = reason
            });
        }

        return new GerritBatchPlan { Changes = planned, Kind = GerritBatchKind.Submit };
    }

    /// <summary>
    /// Each lifecycle rule checks SkipClosed first; "is { } closed" matches only a non-null reason,
    /// and otherwise the state check runs, so an open WIP change is skipped as "Already WIP."
    /// </summary>
    public static GerritBatchPlan PlanSetWip(IReadOnlyList<GerritChangeSnapshot> snapshots)
        => PlanLifecycle(snapshots, GerritBatchKind.SetWip, snap =>
            SkipClosed(snap) is { } closed ? closed :
            snap.IsWip ? "Already WIP." : null);

    /// <summary>
    /// The reverse of the WIP rule: only open WIP changes go ahead.
    /// </summary>
    public static GerritBatchPlan PlanSetReady(IReadOnlyList<GerritChangeSnapshot> snapshots)
        => PlanLifecycle(snapshots, GerritBatchKind.SetReady, snap =>
            SkipClosed(snap) is { } closed ? closed :
            snap.IsWip ? null : "Change is not WIP.");

    public static GerritBatchPlan PlanSetPrivate(IReadOnlyList<GerritChangeSnapshot> snapshots)
        => PlanLifecycle(snapshots, GerritBatchKind.SetPrivate, snap =>
            SkipClosed(snap) is { } closed ? closed :
            snap.IsPrivate ? "Already private." : null);

    public static GerritBatchPlan PlanUnsetPrivate(IReadOnlyList<GerritChangeSnapshot> snapshots)
        => PlanLifecycle(snapshots, GerritBatchKind.UnsetPrivate, snap =>
            SkipClosed(snap) is { } closed ? closed :
            snap.IsPrivate ? null : "Change is not private.");

    /// <summary>
    /// Abandon passes SkipClosed as it is, so only merged or abandoned changes are skipped.
    /// </summary>
    public static GerritBatchPlan PlanAbandon(IReadOnlyList<GerritChangeSnapshot> snapshots)
        => PlanLifecycle(snapshots, GerritBatchKind.Abandon, SkipClosed);

    /// <summary>
    /// Restore does not use SkipClosed: every status except ABANDONED, MERGED included, is skipped.
    /// </summary>
    public static GerritBatchPlan PlanRestore(IReadOnlyList<GerritChangeSnapshot> snapshots)
        => PlanLifecycle(snapshots, GerritBatchKind.Restore, snap =>
            snap.Status == "ABANDONED" ? null : "Change is not abandoned.");

    /// <summary>
    /// Status is matched as an exact string, so any other value counts as open.
    /// </summary>
    private static string? SkipClosed(GerritChangeSnapshot snap)
        => snap.Status is "MERGED" or "ABANDONED"
            ? $"Change is {snap.Status}."
            : null;

    /// <summary>
    /// Shared by all the lifecycle kinds: skipReason runs once per snapshot, and a null result
    /// means the change goes ahead.
    /// </summary>
    private static GerritBatchPlan PlanLifecycle(
        IReadOnlyList<GerritChangeSnapshot> snapshots,
        GerritBatchKind kind,
        Func<GerritChangeSnapshot, string?> skipReason)
    {
        if (snapshots.Count == 0)
            throw new ArgumentException("No targets");
        if (snapshots.Count > 100)
            throw new ArgumentException("At most 100");

        var planned = new List<GerritPlannedChange>();
        foreach (var snap in snapshots)
        {
            var reason = skipReason(snap);
            planned.Add(new GerritPlannedChange
            {
                Number = snap.Number,
                Project = snap.Project,
                Subject = snap.Subject,
                CurrentRevision = snap.CurrentRevision,
                Status = snap.Status,
                Branch = snap.Branch,
                IsSkipped = reason is not null,
                SkipReason = reason
            });
        }
        return new GerritBatchPlan { Changes = planned, Kind = kind };
    }

    /// <summary>
    /// Has no size checks, so an empty list gives an empty dictionary. Example: permitted
    /// Code-Review values [-1,1] on one change and [-2,0,1] on another give Code-Review
    /// [-2,-1,0,1].
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<int>> ComputeUnion(
        IReadOnlyList<GerritChangeSnapshot> snapshots)
    {
        var union = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
        foreach (var snap in snapshots)
        {
            foreach (var kv in snap.PermittedLabels)
            {
                if (!union.TryGetValue(kv.Key, out var set))
                {
                    set = [];
                    union[kv.Key] = set;
                }
                foreach (var v in kv.Value) set.Add(v);
            }
        }

        // Values are sorted ascending after the HashSet has removed duplicates, and keys keep
        // ordinal, case-sensitive matching.
        return union.ToDictionary(
            kv => kv.Key,
            kv => (IReadOnlyList<int>)kv.Value.OrderBy(v => v).ToList(),
            StringComparer.Ordinal);
    }
}
