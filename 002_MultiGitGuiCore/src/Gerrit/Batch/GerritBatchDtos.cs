/*
 * Records for a Gerrit change as it looked at one point in time, and for a batch edit built from
 * three optional parts: a review message with label votes, a topic change and a reviewer list.
 * Collection properties start out empty rather than null.
 */
namespace MultiGitGui.Core.Gerrit.Batch;

public sealed record GerritChangeSnapshot
{
    required public int Number { get; init; }
    required public string Project { get; init; }
    required public string Branch { get; init; }
    required public string Subject { get; init; }
    required public string Status { get; init; }
    required public string CurrentRevision { get; init; }
    public string? Topic { get; init; }
    /// <summary>
    /// Maps each label name to the vote values the change allows for it. It is empty unless the
    /// initializer supplies a map.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<int>> PermittedLabels { get; init; } =
        new Dictionary<string, IReadOnlyList<int>>();
    public bool IsWip { get; set; }
    public bool IsPrivate { get; set; }
}

public sealed record GerritBatchDraft
{
    public GerritReviewDraft? Review { get; init; }
    public GerritTopicDraft? Topic { get; init; }
    public GerritReviewerDraft? Reviewer { get; init; }
}

public sealed record GerritReviewDraft
{
    public string? Message { get; init; }
    /// <summary>
    /// Maps label name to the vote to cast. It starts empty, so a review may carry only a message.
    /// </summary>
    public IReadOnlyDictionary<string, int> RequestedLabels { get; init; } =
        new Dictionary<string, int>();
}

public sealed record GerritTopicDraft
{
    /// <summary>
    /// IsClear and Topic are separate inputs, and nothing in this record checks them against each
    /// other.
    /// </summary>
    public bool IsClear { get; init; }
    public string? Topic { get; init; }
}

public sealed record GerritReviewerDraft
{
    public IReadOnlyList<GerritReviewerEntry> Reviewers { get; init; } =
        Array.Empty<GerritReviewerEntry>();
}
