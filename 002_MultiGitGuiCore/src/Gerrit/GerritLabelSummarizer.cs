namespace MultiGitGui.Core.Gerrit;

/// <summary>One reviewer's vote on a label, as the detail pane lists it.</summary>
public sealed record GerritLabelVote(string Nick, int Score)
{
    /// <summary>The score with its sign, for example <c>+2</c>, <c>-1</c> or <c>0</c>.</summary>
    public string ScoreText => GerritLabelSummarizer.ScoreText(Score);

    public bool IsPositive => Score > 0;

    public bool IsNegative => Score < 0;

    public bool IsZero => Score == 0;
}

/// <summary>A label and the votes on it.</summary>
public sealed record GerritLabelVoteGroup(string Label, IReadOnlyList<GerritLabelVote> Votes);

/// <summary>
/// Sums up a change's labels from their votes (<c>all</c>, sent with DETAILED_LABELS): a label's score
/// is its lowest vote when that is negative, else its highest, so a rejection is never hidden by an
/// approval.
/// </summary>
public static class GerritLabelSummarizer
{
    /// <summary>The voted labels by their initials for a list row, for example <c>CR+2 V-1</c>; empty when nobody voted.</summary>
    public static string FormatCompact(Dictionary<string, GerritLabelInfo>? labels) =>
        string.Join(" ", (labels ?? []).Select(l => (Name: Initials(l.Key), Score: Score(l.Value)))
            .Where(l => l.Score != 0)
            .Select(l => l.Name + ScoreText(l.Score)));

    /// <summary>Every label with its score, for example <c>Code-Review +2, Verified 0</c>.</summary>
    public static string Format(Dictionary<string, GerritLabelInfo>? labels) =>
        string.Join(", ", (labels ?? []).Select(l => $"{l.Key} {ScoreText(Score(l.Value))}"));

    /// <summary>The labels that have voters, each with its voters' nicks and scores in the server's order.</summary>
    public static IReadOnlyList<GerritLabelVoteGroup> GroupVotes(Dictionary<string, GerritLabelInfo>? labels) =>
        (labels ?? [])
            .Where(l => l.Value.All is { Count: > 0 })
            .Select(l => new GerritLabelVoteGroup(l.Key,
                l.Value.All!.Select(v => new GerritLabelVote(GerritAccountFormatter.Nick(v.Account), v.Value)).ToList()))
            .ToList();

    internal static string ScoreText(int score) => score > 0 ? "+" + score : score.ToString();

    private static int Score(GerritLabelInfo label)
    {
        var votes = label.All?.Select(v => v.Value).ToList() ?? [];
        return votes.Count == 0 ? 0 : votes.Min() < 0 ? votes.Min() : votes.Max();
    }

    /// <summary>"Code-Review" gives "CR".</summary>
    private static string Initials(string label) =>
        string.Concat(label.Split('-', StringSplitOptions.RemoveEmptyEntries).Select(part => char.ToUpperInvariant(part[0])));
}
