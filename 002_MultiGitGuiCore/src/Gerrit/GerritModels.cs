using System.Text.Json.Serialization;

namespace MultiGitGui.Core.Gerrit;

/// <summary>A change as returned by <c>GET /changes/</c> and <c>GET /changes/{id}</c>.</summary>
public sealed class GerritChangeInfo
{
    [JsonPropertyName("_number")]
    public int Number { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("project")]
    public string Project { get; set; } = string.Empty;

    [JsonPropertyName("branch")]
    public string Branch { get; set; } = string.Empty;

    [JsonPropertyName("topic")]
    public string? Topic { get; set; }

    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    /// <summary><c>NEW</c>, <c>MERGED</c>, or <c>ABANDONED</c>.</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("owner")]
    public GerritAccountInfo? Owner { get; set; }

    /// <summary>The patchset SHA, present only when revisions are fetched.</summary>
    [JsonPropertyName("current_revision")]
    public string? CurrentRevision { get; set; }

    /// <summary>
    /// Keyed by the revision SHA. FromChange looks up CurrentRevision here, so both must be fetched
    /// for a body to be extracted.
    /// </summary>
    [JsonPropertyName("revisions")]
    public Dictionary<string, GerritRevisionInfo>? Revisions { get; set; }

    [JsonPropertyName("labels")]
    public Dictionary<string, GerritLabelInfo>? Labels { get; set; }

    /// <summary>
    /// Each label name maps to the vote values the caller may cast, kept as strings.
    /// </summary>
    [JsonPropertyName("permitted_labels")]
    public Dictionary<string, string[]>? PermittedLabels { get; set; }

    /// <summary>
    /// Nullable, so a missing field stays distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("_more_changes")]
    public bool? MoreChanges { get; set; }

    /// <summary>
    /// Timestamps are kept as the server's raw strings and are not parsed here.
    /// </summary>
    [JsonPropertyName("updated")]
    public string? Updated { get; set; }

    [JsonPropertyName("created")]
    public string? Created { get; set; }

    [JsonPropertyName("work_in_progress")]
    public bool? WorkInProgress { get; set; }

    [JsonPropertyName("wip")]
    public bool? Wip { get; set; }

    [JsonPropertyName("is_private")]
    public bool? Private { get; set; }

    /// <summary>Whether this change is work-in-progress. <c>wip</c> wins over <c>work_in_progress</c> when both are sent.</summary>
    [JsonIgnore]
    public bool IsWip => (Wip ?? WorkInProgress) == true;

    /// <summary>
    /// A missing is_private field counts as not private.
    /// </summary>
    [JsonIgnore]
    public bool IsPrivate => Private == true;

    [JsonPropertyName("messages")]
    public List<GerritMessageInfo>? Messages { get; set; }

    /// <summary>Reviewer accounts keyed by state, for example <c>CC</c>.</summary>
    [JsonPropertyName("reviewers")]
    public Dictionary<string, List<GerritAccountInfo>>? Reviewers { get; set; }
}

/// <summary>
/// One patchset of a change. Its Number is the patchset number, not the change number.
/// </summary>
public sealed class GerritRevisionInfo
{
    [JsonPropertyName("_number")]
    public int Number { get; set; }

    /// <summary>The patchset ref, for example <c>refs/changes/00/12345/1</c>.</summary>
    [JsonPropertyName("ref")]
    public string? Ref { get; set; }

    /// <summary>
    /// Null when commit details were not requested, and FromChange then returns an empty body.
    /// </summary>
    [JsonPropertyName("commit")]
    public GerritCommitInfo? Commit { get; set; }

    /// <summary>Fetch addresses keyed by scheme, for example <c>ssh</c> or <c>http</c>.</summary>
    [JsonPropertyName("fetch")]
    public Dictionary<string, GerritFetchInfo>? Fetch { get; set; }
}

public sealed class GerritCommitId
{
    [JsonPropertyName("commit")]
    public string Commit { get; set; } = string.Empty;
}

/// <summary>An approval label.</summary>
public sealed class GerritLabelInfo
{
    [JsonPropertyName("approved")]
    public GerritAccountInfo? Approved { get; set; }

    [JsonPropertyName("rejected")]
    public GerritAccountInfo? Rejected { get; set; }

    [JsonPropertyName("recommended")]
    public GerritAccountInfo? Recommended { get; set; }

    [JsonPropertyName("disliked")]
    public GerritAccountInfo? Disliked { get; set; }

    [JsonPropertyName("blocking")]
    public bool? Blocking { get; set; }

    /// <summary>
    /// Nullable, so "no value sent" stays distinct from a vote of 0.
    /// </summary>
    [JsonPropertyName("value")]
    public int? Value { get; set; }

    /// <summary>Possible values keyed by numeric value, for example <c>"2" : "Looks good to me"</c>.</summary>
    [JsonPropertyName("values")]
    public Dictionary<string, string>? Values { get; set; }

    [JsonPropertyName("default_value")]
    public int? DefaultValue { get; set; }

    /// <summary>Every account that voted on this label.</summary>
    [JsonPropertyName("all")]
    public List<GerritLabelValue>? All { get; set; }
}

public sealed class GerritReviewResult
{
    /// <summary>
    /// Each label name maps to the vote the server recorded for the review.
    /// </summary>
    [JsonPropertyName("labels")]
    public Dictionary<string, int>? Labels { get; set; }

    [JsonPropertyName("reviewers")]
    public Dictionary<string, GerritReviewerResult>? Reviewers { get; set; }

    [JsonPropertyName("ready")]
    public bool? Ready { get; set; }
}

public sealed class GerritSubmitInput
{
    /// <summary>
    /// Defaults to true, so a submit waits for the merge unless it is turned off.
    /// </summary>
    [JsonPropertyName("wait_for_merge")]
    public bool WaitForMerge { get; set; } = true;
}

public sealed class GerritBranchInfo
{
    /// <summary>
    /// ShortName strips only an exact, case-sensitive refs/heads/ prefix. Other refs, such as tags,
    /// are returned whole.
    /// </summary>
    [JsonPropertyName("ref")]
    public string Ref { get; set; } = string.Empty;

    [JsonPropertyName("revision")]
    public string? Revision { get; set; }

    /// <summary>The branch name without the <c>refs/heads/</c> prefix.</summary>
    [JsonIgnore]
    public string ShortName => Ref.StartsWith("refs/heads/", StringComparison.Ordinal)
        ? Ref["refs/heads/".Length..]
        : Ref;
}

/// <summary>What the targeted Gerrit server supports.</summary>
public sealed class GerritCapabilities
{
    /// <summary>Server version, for example <c>3.9.3</c>.</summary>
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    /// <summary>Whether the server supports the attention set.</summary>
    [JsonPropertyName("is_attention_supported")]
    public bool IsAttentionSupported { get; set; } = true;

    /// <summary>The option names the server supports.</summary>
    [JsonPropertyName("supported_options")]
    public HashSet<string> SupportedOptions { get; set; } = new();
}
