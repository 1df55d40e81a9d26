/*
 * Turns label vote strings into integers and maps a requested vote onto the allowed ones.
 * Normalize parses the trimmed text. NormalizeAll and NormalizePermitted turn the string lists
 * into sorted, duplicate-free integer lists. ResolveEffective then picks the permitted value
 * nearest the request that does not flip its sign, or null when none exists.
 */
namespace MultiGitGui.Core.Gerrit.Batch;

public static class GerritLabelNormalizer
{
    public static int Normalize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new ArgumentException("Label value is empty.", nameof(raw));
        }

        // Accepts an optional leading sign, so "+1" gives 1.
        if (int.TryParse(raw.Trim(), out var value))
        {
            return value;
        }

        throw new FormatException($"Invalid label value '{raw}'");
    }

    public static IReadOnlyList<int> NormalizeAll(IEnumerable<string> raws)
    {
        // One bad entry throws for the whole list; e.g. ["+1", "0", "1", "-1"] gives [-1, 0, 1].
        return raws.Select(Normalize).Distinct().OrderBy(v => v).ToList();
    }

    public static Dictionary<string, IReadOnlyList<int>> NormalizePermitted(Dictionary<string, string[]> permitted)
    {
        // Ordinal keys are case-sensitive; the input dictionary's comparer is not carried over.
        var result = new Dictionary<string, IReadOnlyList<int>>(StringComparer.Ordinal);

        foreach (var (key, values) in permitted)
        {
            result[key] = NormalizeAll(values);
        }

        return result;
    }

    public static int? ResolveEffective(int requested, IReadOnlyList<int> permitted)
    {
        if (permitted.Contains(requested))
        {
            return requested;
        }

        // Candidates are zero plus values of the request's sign; a request of 0 keeps only zero.
        var sameSignCandidates = permitted
            .Where(value => IsSameSignOrZero(requested, value))
            .ToList();

        if (sameSignCandidates.Count == 0)
        {
            return null;
        }

        var best = sameSignCandidates[0];
        var bestDistance = Math.Abs(requested - best);
        var bestMagnitude = Math.Abs(best);

        // Nearest wins, and ties go to the smaller magnitude. E.g. request 2 with candidates [0,
        // 1, 3]: distances 2, 1 and 1 give a tie, which picks 1.
        foreach (var candidate in sameSignCandidates.Skip(1))
        {
            var distance = Math.Abs(requested - candidate);

            if (distance < bestDistance)
            {
                best = candidate;
                bestDistance = distance;
                bestMagnitude = Math.Abs(candidate);
                continue;
            }

            if (distance == bestDistance)
            {
                var candidateMagnitude = Math.Abs(candidate);
                if (candidateMagnitude < bestMagnitude)
                {
                    best = candidate;
                    bestMagnitude = candidateMagnitude;
                }
            }
        }

        return best;
    }

    private static bool IsSameSignOrZero(int requested, int candidate)
    {
        if (candidate == 0)
        {
            return true;
        }

        if (requested > 0)
        {
            return candidate > 0;
        }

        // A negative request accepts only negatives; zero was already accepted above.
        return requested < 0 && candidate < 0;
    }
}
