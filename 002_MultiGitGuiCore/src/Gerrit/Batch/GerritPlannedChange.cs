using System.Collections.Generic;
using System.Linq;

namespace MultiGitGui.Core.Gerrit.Batch;

/// <summary>
/// One reviewer on a Gerrit change.
/// </summary>
public sealed record GerritReviewerEntry
{
    /// <summary>Gerrit account id of the reviewer.</summary>
    public required int AccountId { get; init; }

    /// <summary>Display name as Gerrit reports it.</summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Whether Gerrit treats this entry as a real reviewer ("REVIEWER") or
    /// as a CC-only recipient ("CC").
    /// </summary>
    public required string State { get; init; }
}

/// <summary>
/// All review-related work the batch will do for one Gerrit change.
/// </summary>
public sealed record GerritPlannedChange
{
    /// <summary>Gerrit change number (e.g. 12345).</summary>
    public required int Number { get; init; }

    /// <summary>Owning project.</summary>
    public required string Project { get; init; }

    /// <summary>Change subject (first line of the commit message).</summary>
    public required string Subject { get; init; }

    /// <summary>Current revision SHA of the change.</summary>
    public required string CurrentRevision { get; init; }

    /// <summary>Current status of the change.</summary>
    public required string Status { get; init; }

    /// <summary>Branch of the change.</summary>
    public string? Branch { get; init; }

    /// <summary>Topic of the change.</summary>
    public string? Topic { get; init; }

    /// <summary>Topic the batch intends to set.</summary>
    public string? TargetTopic { get; init; }

    /// <summary>Whether the user opted to clear the topic in this batch.</summary>
    public bool TopicIsClear { get; init; }

    /// <summary>Optional comment posted with the labels.</summary>
    public string? Message { get; init; }

    /// <summary>Label → score map the user requested.</summary>
    public IReadOnlyDictionary<string, int> RequestedLabels { get; init; } = new Dictionary<string, int>();

    /// <summary>Effective label votes.</summary>
    public IReadOnlyDictionary<string, int> EffectiveLabels { get; init; } = new Dictionary<string, int>();

    /// <summary>Warnings per label.</summary>
    public IReadOnlyDictionary<string, string> LabelWarnings { get; init; } = new Dictionary<string, string>();

    /// <summary>Reviewers on this change.</summary>
    public IReadOnlyList<GerritReviewerEntry> Reviewers { get; init; } = System.Array.Empty<GerritReviewerEntry>();

    /// <summary>
    /// True when the change will not be touched at all. Use
    /// <see cref="SkipReason"/> to explain.
    /// </summary>
    public bool IsSkipped { get; init; }

    /// <summary>Human-readable reason for skipping, or null when not skipped.</summary>
    public string? SkipReason { get; init; }

    /// <summary>Non-fatal warning for this change.</summary>
    public string? Warning { get; init; }
}

/// <summary>
/// Overall batch plan: an ordered list of changes plus a few
/// convenience flags.
/// </summary>
public sealed record GerritBatchPlan
{
    /// <summary>The changes in the batch.</summary>
    public required IReadOnlyList<GerritPlannedChange> Changes { get; init; }

    /// <summary>Kind of the batch.</summary>
    public required GerritBatchKind Kind { get; init; }

    /// <summary>Number of changes in the batch (including skipped ones).</summary>
    public int Total => Changes.Count;

    /// <summary>
    /// True when at least one change in the plan is not skipped.
    /// </summary>
    public bool HasAnyEffectiveAction => Changes.Any(c => !c.IsSkipped);
}
