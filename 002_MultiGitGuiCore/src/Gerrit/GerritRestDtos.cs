using System.Text.Json.Serialization;

namespace MultiGitGui.Core.Gerrit;

/// <summary>An account as Gerrit returns it in changes, labels, messages and account searches.</summary>
public sealed class GerritAccountInfo
{
    [JsonPropertyName("_account_id")]
    public int AccountId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; set; }
}

/// <summary>One vote on a label (an entry of <see cref="GerritLabelInfo.All"/>): the value and the voter's account fields.</summary>
public sealed class GerritLabelValue
{
    [JsonPropertyName("value")]
    public int Value { get; set; }

    [JsonPropertyName("_account_id")]
    public int AccountId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; set; }

    /// <summary>The voter as an account.</summary>
    [JsonIgnore]
    public GerritAccountInfo Account => new()
    {
        AccountId = AccountId,
        Name = Name,
        Email = Email,
        Username = Username,
        DisplayName = DisplayName
    };
}

/// <summary>A change message (review comment or robot note).</summary>
public sealed class GerritMessageInfo
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("author")]
    public GerritAccountInfo? Author { get; set; }

    /// <summary>The server's raw timestamp.</summary>
    [JsonPropertyName("date")]
    public string Date { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("_revision_number")]
    public int? RevisionNumber { get; set; }
}

/// <summary>The commit of a revision.</summary>
public sealed class GerritCommitInfo
{
    [JsonPropertyName("subject")]
    public string? Subject { get; set; }

    /// <summary>The full commit message, subject and footers included.</summary>
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("author")]
    public GerritPersonInfo? Author { get; set; }

    [JsonPropertyName("committer")]
    public GerritPersonInfo? Committer { get; set; }
}

/// <summary>The author or committer of a commit.</summary>
public sealed class GerritPersonInfo
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("date")]
    public string? Date { get; set; }
}

/// <summary>Where a revision can be fetched with one scheme.</summary>
public sealed class GerritFetchInfo
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("ref")]
    public string? Ref { get; set; }
}

/// <summary>The result of adding one reviewer; Error is set when the server refused it.</summary>
public sealed class GerritReviewerResult
{
    [JsonPropertyName("input")]
    public string? Input { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>Body of <c>POST /changes/{id}/revisions/{sha}/review</c>.</summary>
public sealed class GerritReviewInput
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("labels")]
    public Dictionary<string, int>? Labels { get; set; }
}

/// <summary>Body of <c>POST /changes/{id}/revisions/{sha}/cherrypick</c>.</summary>
public sealed class GerritCherryPickInput
{
    /// <summary>The destination branch.</summary>
    [JsonPropertyName("destination")]
    public string Destination { get; set; } = string.Empty;
}

/// <summary>Body of <c>POST /changes/{id}/reviewers</c>.</summary>
public sealed class GerritAddReviewerInput
{
    /// <summary>An account id, name or email.</summary>
    [JsonPropertyName("reviewer")]
    public string Reviewer { get; set; } = string.Empty;

    /// <summary><c>REVIEWER</c> or <c>CC</c>.</summary>
    [JsonPropertyName("state")]
    public string? State { get; set; }
}
