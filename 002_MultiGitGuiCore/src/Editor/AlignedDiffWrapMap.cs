using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MultiGitGui.Core.Text;

namespace MultiGitGui.Core.Editor;

/// <summary>
/// Maps between view-lines (the canonical editable rows) and screen lines
/// (the wrapped sub-fragments rendered in the panes). With per-pane
/// wrapping the two panes can have different screen-line counts for the
/// same view-line; the map pads short sides with empty segments so the
/// panes stay aligned vertically.
/// </summary>
public sealed class AlignedDiffWrapMap
{
    /// <summary>
    /// One entry per screen-line. <see cref="ViewLine"/> points at the
    /// row in <see cref="DiffEditSession.Rows"/>; the segments carry the
    /// wrapped text slice for each side.
    /// </summary>
    public readonly record struct ScreenLineEntry(
        int ViewLine,
        WrapSegment LeftSegment,
        WrapSegment RightSegment,
        bool IsFirstScreenLineOfViewLine);

    /// <summary>Half-open [Start, End) column range within a view-line.</summary>
    public readonly record struct WrapSegment(int StartColumn, int EndColumn)
    {
        public int Length => Math.Max(0, EndColumn - StartColumn);
        public static WrapSegment Empty => new(0, 0);
    }

    /// <summary>
    /// One entry per screen-line in top-to-bottom order, so a screen-line index is a direct array
    /// index and consecutive entries for the same view-line are its wrapped rows.
    /// </summary>
    private readonly ScreenLineEntry[] _screenLines;

    private AlignedDiffWrapMap(ScreenLineEntry[] screenLines) =>
        _screenLines = screenLines;

    /// <summary>Total number of screen-lines across both panes.</summary>
    public int TotalScreenLines => _screenLines.Length;

    public ScreenLineEntry Get(int screenLine)
    {
        // The unsigned cast folds the negative and past-the-end checks into one compare;
        // out-of-range lookups get an empty first row of view-line 0 instead of throwing.
        if ((uint)screenLine >= (uint)_screenLines.Length)
            return new ScreenLineEntry(0, WrapSegment.Empty, WrapSegment.Empty, true);
        return _screenLines[screenLine];
    }

    public WrapSegment GetSegment(DiffEditSide side, int screenLine)
    {
        var entry = Get(screenLine);
        return side == DiffEditSide.Left ? entry.LeftSegment : entry.RightSegment;
    }

    /// <summary>
    /// Find the screen-line whose segment for <paramref name="side"/> contains
    /// <paramref name="column"/> of <paramref name="viewLine"/>. Used to
    /// position the caret's visual row when the canonical view-line spans
    /// several screen-lines (e.g. wrapped content).
    /// </summary>
    public int FindScreenLine(int viewLine, int column, DiffEditSide side)
    {
        // With no screen-lines every lookup falls back to row 0.
        if (_screenLines.Length == 0)
            return 0;
        int firstMatch = -1;
        int lastMatch = -1;
        for (int i = 0; i < _screenLines.Length; i++)
        {
            var e = _screenLines[i];
            if (e.ViewLine != viewLine)
                continue;
            // Remember the first entry of the view-line even if it is filler, so a side that has
            // only padding rows still resolves to this view-line's top row.
            if (firstMatch < 0)
                firstMatch = i;
            var seg = GetSegment(side, i);
            // Padding rows have zero length on this side and must not capture the caret, otherwise
            // a short side would place it below its real text.
            if (seg.Length == 0)
                continue; // filler entry, not a real match
            lastMatch = i;
            // EndColumn is exclusive, so a column exactly at a wrap boundary moves to the next
            // segment; a column past the last segment falls through to lastMatch.
            if (column < seg.EndColumn)
                return i;
        }
        if (lastMatch >= 0)
            return lastMatch;
        // The view-line has no entries at all; the view-line index clamped to the valid range is
        // the nearest guess.
        if (firstMatch < 0)
            return Math.Clamp(viewLine, 0, Math.Max(0, _screenLines.Length - 1));
        return firstMatch;
    }

    public int ScreenLineFromY(double y, double scrollY)
    {
        if (_screenLines.Length == 0)
            return 0;
        // Fixed 22-pixel row height: with y + scrollY = 50, floor(50 / 22) = screen-line 2.
        // Positions above or below the content clamp to the first or last row.
        return Math.Clamp((int)Math.Floor((y + scrollY) / 22d), 0, _screenLines.Length - 1);
    }

    public ViewPosition ViewPositionFromScreen(
        double x, double y,
        double scrollY,
        double scrollX,
        DiffEditSide side,
        double gutterWidth,
        double charWidth,
        string lineText)
    {
        int sl = ScreenLineFromY(y, scrollY);
        var entry = Get(sl);
        var seg = GetSegment(side, sl);
        // Empty text, no character width or a padding row leaves no characters to hit-test, so the
        // click snaps to the segment's start column.
        if (string.IsNullOrEmpty(lineText) || charWidth <= 0 || seg.Length == 0)
        {
            int col = seg.Length == 0 ? seg.StartColumn : Math.Clamp(0, seg.StartColumn, seg.EndColumn);
            return new ViewPosition(entry.ViewLine, col);
        }
        var line = lineText.AsSpan();
        // Pointer x is measured in display columns while the segment stores string indices, so the
        // segment start is converted before the offset is added.
        int segStart = DisplayColumns.At(line, seg.StartColumn);
        double localX = x - gutterWidth + scrollX;
        double localDisplayCol = localX / charWidth;
        double displayCol = segStart + localDisplayCol;
        int rawIndex = DisplayColumns.IndexFromDisplayColumn(line, displayCol);
        // A click past the end of a wrapped row stays inside that row's segment instead of landing
        // on the next screen-line's text.
        int clampedIndex = Math.Clamp(rawIndex, seg.StartColumn, seg.EndColumn);
        return new ViewPosition(entry.ViewLine, clampedIndex);
    }

    /// <summary>
    /// Build a wrap map for the given <paramref name="viewLines"/> (left and
    /// right text per view-line). When <paramref name="alignBothSides"/> is
    /// true, the shorter side of each view-line is padded with empty
    /// segments so both panes get the same number of screen-lines;
    /// otherwise the left side's segment count decides.
    /// </summary>
    public static AlignedDiffWrapMap Build(
        IReadOnlyList<(string Left, string Right)> viewLines,
        int columnsPerLine,
        bool wrapEnabled,
        bool alignBothSides = true)
    {
        if (viewLines.Count == 0)
            return new AlignedDiffWrapMap(Array.Empty<ScreenLineEntry>());

        // A width of zero or less would wrap forever; at least one column is always allowed.
        int columns = Math.Max(1, columnsPerLine);
        var entries = new List<ScreenLineEntry>(viewLines.Count);
        for (int viewLine = 0; viewLine < viewLines.Count; viewLine++)
        {
            var (leftText, rightText) = viewLines[viewLine];
            var leftSegs = SegmentLine(leftText, columns, wrapEnabled);
            var rightSegs = SegmentLine(rightText, columns, wrapEnabled);
            // Pad the shorter side so both panes get the same number of
            // screen-lines for this view-line. Either side may be empty.
            int count = alignBothSides
                ? Math.Max(1, Math.Max(leftSegs.Count, rightSegs.Count))
                : Math.Max(1, leftSegs.Count);
            for (int i = 0; i < count; i++)
            {
                var leftSeg = i < leftSegs.Count ? leftSegs[i] : WrapSegment.Empty;
                var rightSeg = i < rightSegs.Count ? rightSegs[i] : WrapSegment.Empty;
                entries.Add(new ScreenLineEntry(
                    viewLine,
                    leftSeg,
                    rightSeg,
                    i == 0));
            }
        }
        return new AlignedDiffWrapMap(entries.ToArray());
    }

    /// <summary>
    /// Split <paramref name="text"/> into wrap-segments using display-width
    /// semantics, so wide / zero-width characters wrap at the same visible
    /// width as narrow ones.
    /// </summary>
    internal static List<WrapSegment> SegmentLine(string? text, int columnsPerLine, bool wrapEnabled)
    {
        // Null text counts as length 0, so filler rows still yield one empty segment.
        int length = text?.Length ?? 0;
        if (!wrapEnabled)
        {
            var single = new List<WrapSegment>(1);
            CollectionsMarshal.SetCount(single, 1);
            CollectionsMarshal.AsSpan(single)[0] = new WrapSegment(0, length);
            return single;
        }
        if (length == 0)
        {
            var empty = new List<WrapSegment>(1);
            CollectionsMarshal.SetCount(empty, 1);
            CollectionsMarshal.AsSpan(empty)[0] = WrapSegment.Empty;
            return empty;
        }
        var line = text!.AsSpan();
        var result = new List<WrapSegment>();
        int segStart = 0;
        int segStartColumn = 0;
        int displayCol = 0;
        int i = 0;
        while (i < length)
        {
            int width = DisplayColumns.GetCodePointDisplayWidth(line, i, displayCol, out int cpLen);
            // A single code point wider than the whole line: close the pending segment, then give
            // the wide character a segment of its own, so wrapping always moves forward.
            if (width > columnsPerLine)
            {
                if (displayCol > segStartColumn)
                {
                    result.Add(new WrapSegment(segStart, i));
                    segStart = i;
                    segStartColumn = displayCol;
                }
                result.Add(new WrapSegment(i, i + cpLen));
                displayCol += width;
                segStart = i + cpLen;
                segStartColumn = displayCol;
                i += cpLen;
                continue;
            }
            // The displayCol > segStartColumn guard means a segment always takes at least one code
            // point, even when that one alone fills the budget.
            bool exceedsBudget = displayCol > segStartColumn && (displayCol + width) > (segStartColumn + columnsPerLine);
            if (exceedsBudget)
            {
                result.Add(new WrapSegment(segStart, i));
                segStart = i;
                segStartColumn = displayCol;
                // Continue without advancing i, so the same code point is measured again as the
                // first one of the new segment.
                continue;
            }
            displayCol += width;
            i += cpLen;
        }
        // Adds the trailing text; the else branch keeps the rule of at least one segment per line.
        if (segStart < length)
            result.Add(new WrapSegment(segStart, length));
        else if (result.Count == 0)
            result.Add(new WrapSegment(0, length));
        return result;
    }
}
