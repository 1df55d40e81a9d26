/*
 * Parses merged text containing conflict markers into a MergeDocument that holds every line plus
 * its conflict blocks. Parse splits the text with LineSplitter and scans for ours-marker lines.
 * From each one, a cursor walks forward through the ours, optional base and theirs sections, and
 * each section stops at the next line IsMarker accepts. Blocks store zero-based indices into that
 * same line array.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using MultiGitGui.Core.Text;

namespace MultiGitGui.Core.Merge;

public static class MergeDocumentParser
{
    public const string OursMarker = "<<<<<<<";
    public const string BaseMarker = "|||||||";
    public const string TheirsMarker = "=======";
    public const string EndMarker = ">>>>>>>";

    public static ImmutableArray<string> SplitLines(string text) => LineSplitter.Split(text);

    public static MergeDocument Parse(string mergedText)
    {
        var lines = SplitLines(mergedText);
        var conflicts = new List<MergeConflictBlock>();

        for (int i = 0; i < lines.Length; i++)
        {
            if (!lines[i].StartsWith(OursMarker, StringComparison.Ordinal))
            {
                continue;
            }

            int start = i;
            int oursStart = i + 1;
            int cursor = oursStart;
            // Any marker ends the ours section, including another ours marker.
            while (cursor < lines.Length && !IsMarker(lines[cursor]))
            {
                cursor++;
            }

            int oursEnd = cursor;

            var baseLines = ImmutableArray<string>.Empty;
            // When no base or theirs section exists, its start index equals oursEnd and its lines
            // stay empty.
            int baseStart = oursEnd;
            int theirsStart = oursEnd;
            var theirsLines = ImmutableArray<string>.Empty;

            if (cursor < lines.Length && lines[cursor].StartsWith(BaseMarker, StringComparison.Ordinal))
            {
                baseStart = cursor + 1;
                cursor = baseStart;
                while (cursor < lines.Length && !IsMarker(lines[cursor]))
                {
                    cursor++;
                }

                baseLines = Slice(lines, baseStart, cursor);
            }

            // Example: for lines a, <<<<<<< x, b, =======, c, >>>>>>> y this gives start 1,
            // oursStart 2, oursEnd 3, theirsStart 4 and end 5, with OursLines [b] and TheirsLines
            // [c].
            if (cursor < lines.Length && IsTheirsMarker(lines[cursor]))
            {
                theirsStart = cursor + 1;
                cursor = theirsStart;
                while (cursor < lines.Length && !IsMarker(lines[cursor]))
                {
                    cursor++;
                }

                theirsLines = Slice(lines, theirsStart, cursor);
            }

            // A block with no closing end marker is taken to run to the last line, so scanning
            // stops there.
            int end = cursor < lines.Length && lines[cursor].StartsWith(EndMarker, StringComparison.Ordinal)
                ? cursor
                : lines.Length - 1;

            conflicts.Add(new MergeConflictBlock
            {
                MarkerStartLine = start,
                OursStartLine = oursStart,
                BaseStartLine = baseStart,
                TheirsStartLine = theirsStart,
                MarkerEndLine = end,
                OursLines = Slice(lines, oursStart, oursEnd),
                BaseLines = baseLines,
                TheirsLines = theirsLines,
            });

            // The loop increment then steps past the end line, so lines inside a block are never
            // treated as new block starts.
            i = end;
        }

        return new MergeDocument
        {
            Lines = lines,
            Conflicts = ImmutableCollectionsMarshal.AsImmutableArray(conflicts.ToArray()),
        };
    }

    public static bool IsOursMarker(string line) => line.StartsWith(OursMarker, StringComparison.Ordinal);

    public static bool IsEndMarker(string line) => line.StartsWith(EndMarker, StringComparison.Ordinal);

    public static bool IsMarker(string line) =>
        IsOursMarker(line) ||
        line.StartsWith(BaseMarker, StringComparison.Ordinal) ||
        IsTheirsMarker(line) ||
        IsEndMarker(line);

    /// <summary>
    /// Exactly seven equals signs, followed by end of line or any other character, count as a
    /// marker. A run of eight or more stays section content.
    /// </summary>
    private static bool IsTheirsMarker(string line) =>
        line.StartsWith(TheirsMarker, StringComparison.Ordinal) &&
        (line.Length == TheirsMarker.Length || line[TheirsMarker.Length] != '=');

    private static ImmutableArray<string> Slice(ImmutableArray<string> lines, int start, int endExclusive)
    {
        // An empty section (endExclusive equal to start) returns early without creating a builder.
        if (endExclusive <= start)
        {
            return ImmutableArray<string>.Empty;
        }

        var builder = ImmutableArray.CreateBuilder<string>(endExclusive - start);
        for (int i = start; i < endExclusive; i++)
        {
            builder.Add(lines[i]);
        }

        return builder.MoveToImmutable();
    }
}
