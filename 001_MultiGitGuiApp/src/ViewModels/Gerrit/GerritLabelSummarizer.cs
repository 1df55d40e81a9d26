using System.Globalization;
using MultiGitGui.Core.Gerrit;

namespace MultiGitGui.App.ViewModels.Gerrit;

/// <summary>One account's vote on a label, as the change detail lists it.</summary>
public sealed record GerritLabelVote(string Nick, int Score)
{
    public string ScoreText => Score > 0 ? "+" + Score.ToString(CultureInfo.InvariantCulture) : Score.ToString(CultureInfo.InvariantCulture);

    public bool IsPositive => Score > 0;

    public bool IsNegative => Score < 0;

    public bool IsZero => Score == 0;
}

/// <summary>The votes cast on one label.</summary>
public sealed record GerritLabelVoteGroup(string Label, IReadOnlyList<GerritLabelVote> Votes);

/// <summary>
/// Summarizes a change's labels. A label's score is its lowest negative vote if there is one,
/// else its highest vote; without vote details it comes from the label's rejected, disliked,
/// approved and recommended markers or its value.
/// </summary>
public static class GerritLabelSummarizer
{
    /// <summary>"Code-Review +2, Verified -1", labels by name.</summary>
    public static string Format(Dictionary<string, GerritLabelInfo>? labels)
        => string.Join(", ", Ordered(labels).Select(l => $"{l.Key} {FormatScore(Score(l.Value))}"));

    /// <summary>"CR+2 V-1": each label by its initials, labels without a score left out.</summary>
    public static string FormatCompact(Dictionary<string, GerritLabelInfo>? labels)
        => string.Join(" ", Ordered(labels)
            .Select(l => (Name: Initials(l.Key), Score: Score(l.Value)))
            .Where(l => l.Score != 0)
            .Select(l => l.Name + FormatScore(l.Score)));

    /// <summary>Each label that has votes, with its voters in the order the server sent them.</summary>
    public static IReadOnlyList<GerritLabelVoteGroup> GroupVotes(Dictionary<string, GerritLabelInfo>? labels)
        => Ordered(labels)
            .Where(l => l.Value.All is { Count: > 0 })
            .Select(l => new GerritLabelVoteGroup(
                l.Key,
                l.Value.All!.Select(v => new GerritLabelVote(GerritAccountFormatter.Nick(v.Account), v.Value)).ToList()))
            .ToList();

    private static IEnumerable<KeyValuePair<string, GerritLabelInfo>> Ordered(Dictionary<string, GerritLabelInfo>? labels)
        => labels is null ? [] : labels.OrderBy(l => l.Key, StringComparer.Ordinal);

    private static int Score(GerritLabelInfo label)
    {
        if (label.All is { Count: > 0 } votes)
        {
            int lowest = votes.Min(v => v.Value);
            return lowest < 0 ? lowest : votes.Max(v => v.Value);
        }

        return label.Rejected is not null ? -2
            : label.Disliked is not null ? -1
            : label.Approved is not null ? 2
            : label.Recommended is not null ? 1
            : label.Value ?? 0;
    }

    private static string FormatScore(int score)
        => score > 0 ? "+" + score.ToString(CultureInfo.InvariantCulture) : score.ToString(CultureInfo.InvariantCulture);

    private static string Initials(string name)
        => string.Concat(name.Split('-', StringSplitOptions.RemoveEmptyEntries).Select(part => char.ToUpperInvariant(part[0])));
}
