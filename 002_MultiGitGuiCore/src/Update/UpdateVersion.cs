namespace MultiGitGui.Core.Update;

/// <summary>
/// Pirminis semantinės versijos palyginimas be kultūros priklausomybės.
/// Skaitiniai skirtumai lyginami kaip <see cref="int"/>; <c>-</c> žyminti versijos laidos
/// dalis laikoma mažesne už tą patį stabilų numerį.
/// </summary>
public static class UpdateVersion
{
    /// <summary>
    /// Ar <paramref name="candidate"/> yra naujesnė už <paramref name="current"/>.
    /// </summary>
    public static bool IsNewer(string candidate, string current) => Compare(candidate, current) > 0;

    /// <summary>
    /// Palygina dvi versijų eilutes: skaitiniai pirminiai dalių porinai, po to laidos dalis.
    /// Be <c>-</c> laidos versija yra naujesnė už laidos versiją. Jokios kultūros priklausomybės
    /// stabilių ir laidos dalių tekstiniame palyginime.
    /// </summary>
    /// <returns>Neigiama, 0 arba teigiama — panaši į <see cref="string.CompareOrdinal(string, string)"/>.</returns>
    public static int Compare(string left, string right)
    {
        // Parse drops build metadata after '+' and splits the pre-release part off at the first
        // '-'.
        var leftParts = Parse(left);
        var rightParts = Parse(right);
        // If either side fails to parse, the raw strings are compared ordinally without case, so
        // "1.0.x" against "1.0.1" is compared as text.
        if (!leftParts.HasValue || !rightParts.HasValue)
        {
            // Neišnagrinėjama versija — lyginamas tekstas.
            return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
        }

        int maxParts = Math.Max(leftParts.Value.Numbers.Length, rightParts.Value.Numbers.Length);
        for (int i = 0; i < maxParts; i++)
        {
            // Missing trailing numbers count as 0, so "1.2" equals "1.2.0".
            int l = i < leftParts.Value.Numbers.Length ? leftParts.Value.Numbers[i] : 0;
            int r = i < rightParts.Value.Numbers.Length ? rightParts.Value.Numbers[i] : 0;
            int cmp = l.CompareTo(r);
            if (cmp != 0) return cmp;
        }

        // Tas pats pagrindinis numeris — palyginkim laidos dalį: „be -…" > „-beta.3".
        if (leftParts.Value.PreRelease == null && rightParts.Value.PreRelease == null) return 0;
        if (leftParts.Value.PreRelease == null || rightParts.Value.PreRelease == null)
        {
            // When only one side has a pre-release part, the side without it is newer, e.g. "2.0"
            // > "2.0-rc".
            return leftParts.Value.PreRelease == null ? 1 : -1;
        }

        // The pre-release part is compared as one string, not field by field, so "beta.10" sorts
        // before "beta.2".
        return string.Compare(leftParts.Value.PreRelease, rightParts.Value.PreRelease, StringComparison.OrdinalIgnoreCase);
    }

    private static VersionParts? Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string text = value.Trim();
        int plus = text.IndexOf('+');
        // Build metadata never affects ordering, so "1.0+abc" equals "1.0".
        if (plus >= 0) text = text[..plus];
        string pre = null;
        // Only the first dash splits, so "1.0-rc-1" yields the pre-release "rc-1".
        int dash = text.IndexOf('-');
        if (dash >= 0)
        {
            pre = text[(dash + 1)..];
            text = text[..dash];
        }

        // Empty segments are dropped, so "1..2" parses as [1, 2].
        string[] numberTokens = text.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (numberTokens.Length == 0) return null;

        int[] numbers = new int[numberTokens.Length];
        for (int i = 0; i < numberTokens.Length; i++)
        {
            // Negative values and values above int.MaxValue make the whole string unparseable,
            // which triggers the text fallback.
            if (!int.TryParse(numberTokens[i], out numbers[i]) || numbers[i] < 0) return null;
        }

        // A bare trailing dash such as "1.0-" is treated as having no pre-release part.
        return new VersionParts(numbers, string.IsNullOrEmpty(pre) ? null : pre);
    }

    private readonly record struct VersionParts(int[] Numbers, string PreRelease);
}
