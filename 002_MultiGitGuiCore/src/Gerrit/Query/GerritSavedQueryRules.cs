using System.Text.RegularExpressions;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Core.Gerrit.Query;

public static class GerritSavedQueryRules
{
    public const int MaxCount = 20;

    /// <summary>True when two saved query names are the same, ignoring case and surrounding whitespace.</summary>
    public static bool NamesEqual(string? left, string? right) =>
        string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>True when two saved queries use the exact same Gerrit query text.</summary>
    public static bool QueriesEqual(string? left, string? right) =>
        string.Equals(left?.Trim(), right?.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Suggests the next free numbered name, e.g. "Query1", "Query2". <paramref name="prefix"/> is trimmed
    /// and falls back to "Query" when empty. When <paramref name="numberedFormat"/> contains {0} it is used
    /// with the {0}=prefix, {1}=number convention; otherwise {0}{1} concatenation.
    /// </summary>
    public static string SuggestName(IEnumerable<string> existingNames, string prefix, string? numberedFormat)
    {
        ArgumentNullException.ThrowIfNull(existingNames);
        prefix = prefix.Trim();
        if (prefix.Length == 0)
            prefix = "Query";
        // A format without {0} is replaced outright, so a custom format carrying only {1} is
        // ignored.
        if (string.IsNullOrEmpty(numberedFormat) || !numberedFormat.Contains("{0}", StringComparison.Ordinal))
            numberedFormat = "{0}{1}";

        // Strip the placeholders from the format; the remaining literal text must sit between
        // the prefix and the trailing digits.
        var mid = numberedFormat.Replace("{0}", "", StringComparison.Ordinal).Replace("{1}", "", StringComparison.Ordinal);
        // With prefix "Query" and the default format, mid is empty and the pattern matches
        // "Query7"; the match is case-sensitive, unlike NamesEqual.
        var pattern = "^" + Regex.Escape(prefix) + Regex.Escape(mid) + @"(\d+)$";
        var taken = new HashSet<int>();
        foreach (var name in existingNames)
        {
            if (string.IsNullOrWhiteSpace(name))
                continue;

            var m = Regex.Match(name.Trim(), pattern);
            // Zero, and numbers too large for int, never reserve a slot.
            if (m.Success && int.TryParse(m.Groups[1].Value, out var n) && n > 0)
                taken.Add(n);
        }

        // Picks the lowest free number, so with "Query1" and "Query3" taken this suggests
        // "Query2".
        var candidate = 1;
        while (taken.Contains(candidate))
            candidate++;

        return string.Format(numberedFormat, prefix, candidate);
    }

    /// <summary>
    /// Trims both fields and drops entries where either is blank. The first occurrence wins when a
    /// name repeats ignoring case or a query repeats exactly. Output stops at MaxCount entries.
    /// </summary>
    public static List<GerritSavedQuery> Normalize(IEnumerable<GerritSavedQuery> items)
    {
        var list = new List<GerritSavedQuery>();
        if (items is null)
            return list;

        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenQueries = new HashSet<string>(StringComparer.Ordinal);

        foreach (var item in items)
        {
            var name = item.Name?.Trim() ?? "";
            var query = item.Query?.Trim() ?? "";
            if (name.Length == 0 || query.Length == 0)
                continue;

            // Short-circuit: when the name is a duplicate, the query is not recorded as seen.
            if (!seenNames.Add(name) || !seenQueries.Add(query))
                continue;

            list.Add(new GerritSavedQuery { Name = name, Query = query });
            if (list.Count >= MaxCount)
                break;
        }
        return list;
    }

    /// <summary>
    /// A shallow copy of every item, with no trimming, deduplication or limit.
    /// </summary>
    public static List<GerritSavedQuery> Snapshot(IEnumerable<GerritSavedQuery> items) =>
        [.. items.Select(item => new GerritSavedQuery { Name = item.Name, Query = item.Query })];
}
