namespace MultiGitGui.Core.Git;

using System.Collections.Immutable;
using System.Runtime.InteropServices;

/// <summary>
/// Aligns a run of removed lines against a run of added lines inside one diff hunk.
///
/// Uses a longest-common-subsequence walk: common lines pair up in order, then
/// the unmatched removed lines follow as pure deletions and the unmatched added
/// lines as pure additions.
///
/// Pure and allocation-light: one LCS table per run, bounded by
/// <see cref="MaxBlockLines"/>. Above the bound, or when the runs share no
/// line, it falls back to positional pairing.
/// </summary>
public static class SideBySideAligner
{
    /// <summary>Per-side line count above which pairing falls back to positional.</summary>
    public const int MaxBlockLines = 400;

    /// <summary>
    /// Aligns the removed and added line runs of one diff block. The result
    /// lists the common lines as pairs carrying both indices, then the pure
    /// deletions carrying only the left index, then the pure additions
    /// carrying only the right one.
    /// </summary>
    public static ImmutableArray<AlignedPair> Align(
        IReadOnlyList<string> removed,
        IReadOnlyList<string> added)
    {
        ArgumentNullException.ThrowIfNull(removed);
        ArgumentNullException.ThrowIfNull(added);

        // Both runs empty means nothing to align, so no table is allocated.
        if (removed.Count == 0 && added.Count == 0)
        {
            return [];
        }

        // The table holds (removed+1)*(added+1) ints; at 400 lines a side that is 160,801 cells,
        // and larger runs would grow quadratically.
        if (removed.Count > MaxBlockLines || added.Count > MaxBlockLines)
        {
            return Positional(removed.Count, added.Count);
        }

        // Longest-common-subsequence over the two runs.
        var width = added.Count + 1;
        // Flattened row-major table: cell (i, j) sits at i*width + j, with row 0 and column 0 left
        // at zero as the empty-prefix base case.
        var lcs = new int[(removed.Count + 1) * width];

        for (var i = 1; i <= removed.Count; i++)
        {
            for (var j = 1; j <= added.Count; j++)
            {
                // Comparison is ordinal, so lines that differ only in case or culture-equivalent
                // characters never match.
                lcs[(i * width) + j] = string.Equals(removed[i - 1], added[j - 1], StringComparison.Ordinal)
                    ? lcs[((i - 1) * width) + j - 1] + 1
                    : Math.Max(lcs[((i - 1) * width) + j], lcs[(i * width) + j - 1]);
            }
        }

        // Walk back to mark which lines belong to the common subsequence.
        var leftMatched = new bool[removed.Count];
        var rightMatched = new bool[added.Count];
        var left = removed.Count;
        var right = added.Count;
        var ordered = new List<AlignedPair>(Math.Max(removed.Count, added.Count));

        while (left > 0 && right > 0)
        {
            // A match is taken only when the table confirms the diagonal step, keeping the walk on
            // a longest subsequence.
            if (string.Equals(removed[left - 1], added[right - 1], StringComparison.Ordinal)
                && lcs[left * width + right] == lcs[((left - 1) * width) + right - 1] + 1)
            {
                leftMatched[left - 1] = true;
                rightMatched[right - 1] = true;
                left--;
                right--;
            }
            else if (lcs[((left - 1) * width) + right] >= lcs[left * width + right - 1])
            {
                left--;
            }
            else
            {
                right--;
            }
        }

        // Pair the matched lines in order; with no line in common,
        // positional pairing reads better.
        var scanLeft = 0;
        var scanRight = 0;
        // Because both flag arrays mark the same subsequence in the same order, skipping unmatched
        // lines on either side always lands the next matched pair together.
        while (scanLeft < removed.Count && scanRight < added.Count)
        {
            if (leftMatched[scanLeft] && rightMatched[scanRight])
            {
                ordered.Add(new AlignedPair(scanLeft, scanRight));
                scanLeft++;
                scanRight++;
            }
            else if (leftMatched[scanLeft])
            {
                // The left line is matched but waits for its partner, so only the unmatched right
                // line is skipped.
                scanRight++;
            }
            else
            {
                scanLeft++;
            }
        }

        // No common line at all: positional pairing shows, for example, 3 removed and 2 added as
        // (0,0), (1,1), (2,-1).
        if (ordered.Count == 0)
        {
            return Positional(removed.Count, added.Count);
        }

        // Append the unmatched deletions, then the unmatched additions.
        for (var index = 0; index < removed.Count; index++)
        {
            if (leftMatched[index])
            {
                continue;
            }

            // -1 marks the missing side; deletions always precede additions in the result.
            ordered.Add(new AlignedPair(index, -1));
        }

        for (var index = 0; index < added.Count; index++)
        {
            if (!rightMatched[index])
            {
                ordered.Add(new AlignedPair(-1, index));
            }
        }

        // Wraps the fresh array without a second copy; the array is never touched afterwards.
        return ImmutableCollectionsMarshal.AsImmutableArray(ordered.ToArray());
    }

    private static ImmutableArray<AlignedPair> Positional(int removedCount, int addedCount)
    {
        // Length is the longer side; the shorter side is padded with -1, e.g. 2 removed and 4
        // added give (0,0), (1,1), (-1,2), (-1,3).
        var total = Math.Max(removedCount, addedCount);
        var builder = ImmutableArray.CreateBuilder<AlignedPair>(total);
        for (var index = 0; index < total; index++)
        {
            builder.Add(new AlignedPair(
                index < removedCount ? index : -1,
                index < addedCount ? index : -1));
        }

        return builder.MoveToImmutable();
    }
}
