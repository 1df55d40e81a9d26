using System.Collections.Immutable;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Computes the inline change highlighting ("intraline") segments for paired diff lines. A pure
/// library-style class with no Git or UI dependencies, so it is unit-testable in isolation.
/// </summary>
public static class InlineDiffCalculator
{
    /// <summary>Lines longer than this are skipped (per side) to bound the LCS cost.</summary>
    public const int MaxLineLength = 2000;

    /// <summary>Hunks with more changed lines overall than this yield no inline spans at all.</summary>
    public const int MaxHunkChangeLines = 400;

    /// <summary>Removed/added block pairs larger than this stay unpaired (no inline spans).</summary>
    public const int MaxPairedBlockLines = 200;

    /// <summary>
    /// Returns the inline spans for a removed line and its paired added line. An empty array means
    /// no highlighting for that line (one side was skipped, or that side has no changed tokens).
    /// </summary>
    public static (ImmutableArray<InlineSpan> Removed, ImmutableArray<InlineSpan> Added) Compute(string removedLine, string addedLine)
    {
        ArgumentNullException.ThrowIfNull(removedLine);
        ArgumentNullException.ThrowIfNull(addedLine);

        if (removedLine.Length > MaxLineLength || addedLine.Length > MaxLineLength)
        {
            // A line over the limit on either side drops highlighting for both, since one side
            // alone has nothing to compare against.
            return ([], []);
        }

        List<Token> removedTokens = Tokenize(removedLine);
        List<Token> addedTokens = Tokenize(addedLine);

        // The table holds (removed + 1) * (added + 1) ints, so two 2000-char lines of single-char
        // tokens need about four million entries.
        int[][] table = BuildLcsTable(removedTokens, addedTokens);
        bool[] removedMatched = new bool[removedTokens.Count];
        bool[] addedMatched = new bool[addedTokens.Count];
        // Matched tokens form the longest common token subsequence; everything left unmatched is
        // shown as changed.
        MarkLcsMatches(table, removedTokens, addedTokens, removedMatched, addedMatched);

        return (
            BuildSpans(removedTokens, removedMatched, removedLine.Length),
            BuildSpans(addedTokens, addedMatched, addedLine.Length));
    }

    /// <summary>
    /// Computes inline spans for every changed line in a hunk. Removed/added lines are paired
    /// positionally in blocks of consecutive removals followed by consecutive additions. Returns a
    /// reference-keyed dictionary; lines without an entry get no inline highlighting.
    /// </summary>
    public static IReadOnlyDictionary<DiffLine, ImmutableArray<InlineSpan>> ComputeForHunk(DiffHunk hunk)
    {
        ArgumentNullException.ThrowIfNull(hunk);

        // Counts additions and removals across the whole hunk before any pairing, so a large hunk
        // costs one pass and yields an empty dictionary.
        if (hunk.Lines.Count(l => l.Kind is DiffLineKind.Added or DiffLineKind.Removed) > MaxHunkChangeLines)
        {
            // Reference equality keeps two lines with identical text as separate keys, matching
            // the dictionary returned below.
            return new Dictionary<DiffLine, ImmutableArray<InlineSpan>>(ReferenceEqualityComparer.Instance);
        }

        Dictionary<DiffLine, ImmutableArray<InlineSpan>> result = new(ReferenceEqualityComparer.Instance);
        List<DiffLine> removed = [];
        List<DiffLine> added = [];

        void Flush()
        {
            // A block with only removals or only additions has nothing to pair with, so it is
            // discarded without spans.
            if (removed.Count == 0 || added.Count == 0)
            {
                removed.Clear();
                added.Clear();
                return;
            }

            // The larger side decides, so 250 removals against 3 additions also stays unpaired.
            if (Math.Max(removed.Count, added.Count) > MaxPairedBlockLines)
            {
                removed.Clear();
                added.Clear();
                return;
            }

            // Extra lines on the longer side get no entry; 5 removals and 3 additions pair the
            // first 3 of each.
            int pairs = Math.Min(removed.Count, added.Count);
            for (int i = 0; i < pairs; i++)
            {
                (ImmutableArray<InlineSpan> removedSpans, ImmutableArray<InlineSpan> addedSpans) =
                    Compute(removed[i].Text, added[i].Text);
                if (removedSpans.Length > 0)
                {
                    result[removed[i]] = removedSpans;
                }

                if (addedSpans.Length > 0)
                {
                    result[added[i]] = addedSpans;
                }
            }

            removed.Clear();
            added.Clear();
        }

        // Any line other than an addition or a removal ends the current changed block.
        foreach (DiffLine line in hunk.Lines)
        {
            switch (line.Kind)
            {
                case DiffLineKind.Added:
                    added.Add(line);
                    break;
                case DiffLineKind.Removed:
                    // A removal after additions starts a new block, so "- + -" pairs the first
                    // removal with the addition and leaves the second removal for the next block.
                    if (added.Count > 0)
                    {
                        Flush();
                    }

                    removed.Add(line);
                    break;
                default:
                    Flush();
                    break;
            }
        }

        // The hunk may end inside a changed block, which would otherwise never be paired.
        Flush();

        return result;
    }

    private static List<Token> Tokenize(string text)
    {
        List<Token> tokens = [];
        int i = 0;

        while (i < text.Length)
        {
            char ch = text[i];

            if (char.IsWhiteSpace(ch))
            {
                int start = i;
                while (i < text.Length && char.IsWhiteSpace(text[i]))
                {
                    i++;
                }

                // A whitespace run is one token, so a changed amount of indentation shows as one
                // changed span.
                tokens.Add(new Token(text[start..i], start));
            }
            else if (IsAsciiWordChar(ch))
            {
                int start = i;
                while (i < text.Length && IsAsciiWordChar(text[i]))
                {
                    i++;
                }

                tokens.Add(new Token(text[start..i], start));
            }
            else
            {
                // Every other character, including non-ASCII letters, becomes its own one-char
                // token.
                tokens.Add(new Token(text.Substring(i, 1), i));
                i++;
            }
        }

        return tokens;
    }

    private static bool IsAsciiWordChar(char ch) =>
        ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_';

    /// <summary>LCS-length table over tokens, indexed [removed count + 1][added count + 1].</summary>
    private static int[][] BuildLcsTable(IReadOnlyList<Token> removed, IReadOnlyList<Token> added)
    {
        int[][] table = new int[removed.Count + 1][];
        for (int i = 0; i < table.Length; i++)
        {
            table[i] = new int[added.Count + 1];
        }

        for (int i = 1; i <= removed.Count; i++)
        {
            for (int j = 1; j <= added.Count; j++)
            {
                // Ordinal comparison, so a change of case alone counts as a change.
                table[i][j] = string.Equals(removed[i - 1].Value, added[j - 1].Value, StringComparison.Ordinal)
                    ? table[i - 1][j - 1] + 1
                    : Math.Max(table[i - 1][j], table[i][j - 1]);
            }
        }

        return table;
    }

    /// <summary>
    /// Backtracks through the LCS table from the end, marking tokens that are part of the common
    /// subsequence. Ties prefer stepping down (the removed token) first.
    /// </summary>
    private static void MarkLcsMatches(int[][] table, IReadOnlyList<Token> removed, IReadOnlyList<Token> added, bool[] matchedRemoved, bool[] matchedAdded)
    {
        int i = removed.Count;
        int j = added.Count;

        while (i > 0 && j > 0)
        {
            // The table check confirms this diagonal step lies on an optimal path before marking
            // the pair.
            if (string.Equals(removed[i - 1].Value, added[j - 1].Value, StringComparison.Ordinal) && table[i][j] == table[i - 1][j - 1] + 1)
            {
                matchedRemoved[i - 1] = true;
                matchedAdded[j - 1] = true;
                i--;
                j--;
            }
            else if (table[i - 1][j] >= table[i][j - 1])
            {
                i--;
            }
            else
            {
                j--;
            }
        }
    }

    /// <summary>Merges runs of equally-matched tokens into spans; no-match spans count as changes.</summary>
    private static ImmutableArray<InlineSpan> BuildSpans(IReadOnlyList<Token> tokens, bool[] matched, int lineLength)
    {
        // Unreachable for non-empty text, since tokenizing covers every character; an empty line
        // yields no spans.
        if (tokens.Count == 0)
        {
            return lineLength > 0
                ? [new InlineSpan(0, lineLength, InlineSpanKind.Changed)]
                : [];
        }

        ImmutableArray<InlineSpan>.Builder builder = ImmutableArray.CreateBuilder<InlineSpan>();
        InlineSpanKind? currentKind = null;
        int start = 0;
        int length = 0;

        void Flush()
        {
            // Skips the flush before the first token, when no kind has been started.
            if (currentKind is { } kind && length > 0)
            {
                builder.Add(new InlineSpan(start, length, kind));
            }

            currentKind = null;
            length = 0;
        }

        for (int k = 0; k < tokens.Count; k++)
        {
            InlineSpanKind kind = matched[k] ? InlineSpanKind.Unchanged : InlineSpanKind.Changed;
            if (currentKind != kind)
            {
                Flush();
                currentKind = kind;
                start = tokens[k].Start;
                length = tokens[k].Value.Length;
            }
            else
            {
                // Tokens are contiguous and cover the line, so adding lengths keeps the span
                // ending where the next token starts.
                length += tokens[k].Value.Length;
            }
        }

        Flush();

        return builder.ToImmutable();
    }

    private readonly record struct Token(string Value, int Start);
}
