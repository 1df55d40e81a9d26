namespace MultiGitGui.Core;

/// <summary>
/// Case-insensitive subsequence matching for quick pickers: every query character must appear in
/// the text in order. Higher scores rank first.
/// </summary>
public static class FuzzyMatcher
{
    /// <summary>
    /// True when <paramref name="query"/> is a subsequence of <paramref name="text"/>; a blank
    /// query matches everything with score 0. Each matched character scores 1, plus 5 when it
    /// follows the previous match directly and 3 when it starts a word (text start, after a
    /// separator, or an upper-case letter after a lower-case one).
    /// </summary>
    public static bool TryMatch(string? text, string? query, out int score)
    {
        score = 0;
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var textIndex = 0;
        var previousMatch = -2;
        foreach (var wanted in query)
        {
            var found = -1;
            for (; textIndex < text.Length; textIndex++)
            {
                if (char.ToUpperInvariant(text[textIndex]) == char.ToUpperInvariant(wanted))
                {
                    found = textIndex++;
                    break;
                }
            }

            if (found < 0)
            {
                score = 0;
                return false;
            }

            score += 1;
            if (found == previousMatch + 1)
            {
                score += 5;
            }

            if (IsWordStart(text, found))
            {
                score += 3;
            }

            previousMatch = found;
        }

        return true;
    }

    private static bool IsWordStart(string text, int index)
    {
        if (index == 0)
        {
            return true;
        }

        var previous = text[index - 1];
        return previous is '/' or '\\' or '-' or '_' or '.' or ' '
            || (char.IsUpper(text[index]) && char.IsLower(previous));
    }
}
