/*
 * Turns a merge document into rows for the side-by-side pane by walking its lines once. Context
 * lines appear identically on all three sides, and each conflict block expands into rows padded
 * with nulls where a side is shorter. Each side keeps its own one-based line counter, so numbering
 * stays correct despite padding. The walk expects conflicts sorted by MarkerStartLine, matching
 * indexes into Lines.
 */
using System;
using System.Collections.Immutable;

namespace MultiGitGui.Core.Merge;

/// <summary>One row of the unified side-by-side view, tracking both sides' positions.</summary>
public readonly record struct MergeSideRow(
    string? OursText,
    int? OursLine,
    string? TheirsText,
    int? TheirsLine,
    string? BaseText,
    int? BaseLine,
    MergeSideRowKind Kind,
    int? ConflictIndex);

/// <summary>Projects a <see cref="MergeDocument"/> into aligned rows for the side-by-side pane.</summary>
public static class MergeSideAlignment {
    /// <summary>Builds the row list; unchanged lines line up and conflict sides pad independently.</summary>
    public static ImmutableArray<MergeSideRow> Project(MergeDocument document) {
        ImmutableArray<string> documentLines = document.Lines;
        ImmutableArray<MergeConflictBlock> conflicts = document.Conflicts;
        var rows = ImmutableArray.CreateBuilder<MergeSideRow>();
        int ourNo = 1, theirNo = 1, baseNo = 1;
        int conflictIndex = 0;
        int i = 0;
        while (i < documentLines.Length) {
            // Only the next conflict in order is checked, so a block whose start was already
            // passed never matches and its marker lines show as context.
            if (conflictIndex < conflicts.Length && i == conflicts[conflictIndex].MarkerStartLine) {
                MergeConflictBlock block = conflicts[conflictIndex];
                // Example: 2 ours, 3 theirs, 0 base lines give 3 rows; the third ours cell and
                // every base cell are null.
                int height = Math.Max(block.OursLines.Length,
                    Math.Max(block.TheirsLines.Length, block.BaseLines.Length));
                for (int row = 0; row < height; row++) {
                    string? oursText = row < block.OursLines.Length ? block.OursLines[row] : null;
                    string? theirsText = row < block.TheirsLines.Length ? block.TheirsLines[row] : null;
                    string? baseText = row < block.BaseLines.Length ? block.BaseLines[row] : null;
                    rows.Add(new MergeSideRow(oursText, TakeLine(ref ourNo, oursText),
                        theirsText, TakeLine(ref theirNo, theirsText),
                        baseText, TakeLine(ref baseNo, baseText),
                        MergeSideRowKind.Conflict, conflictIndex));
                }
                // Jumps past the closing marker, because the block's text comes from its arrays,
                // not from documentLines.
                i = block.MarkerEndLine + 1;
                conflictIndex++;
            } else {
                string text = documentLines[i];
                rows.Add(new MergeSideRow(text, ourNo++, text, theirNo++, text, baseNo++,
                    MergeSideRowKind.Context, null));
                i++;
            }
        }
        return rows.ToImmutable();
    }

    /// <summary>First row belonging to <paramref name="conflictIndex"/>, or null.</summary>
    public static int? FirstRowForConflict(ImmutableArray<MergeSideRow> rows, int conflictIndex) {
        // Returns the first match, which is the block's top row because conflict rows are
        // contiguous.
        for (int i = 0; i < rows.Length; i++) {
            int? candidate = rows[i].ConflictIndex;
            if (candidate == conflictIndex) {
                return i;
            }
        }
        return null;
    }

    /// <summary>
    /// A padding cell gets no number and consumes none, so that side's numbering continues without
    /// gaps.
    /// </summary>
    private static int? TakeLine(ref int next, string? text) =>
        text is null ? null : next++;
}
