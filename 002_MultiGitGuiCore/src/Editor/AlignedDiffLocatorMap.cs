namespace MultiGitGui.Core.Editor;

/// <summary>
/// Pure derivation of the aligned difference locator: aggregates view lines onto a
/// fixed pixel column of N vertical pixels (each covering several lines), and back.
/// </summary>
public static class AlignedDiffLocatorMap
{
    /// <summary>
    /// One column per whole bar pixel; <c>pixels[  y ]</c> covers view lines
    /// <c>[ y * n / pixelHeight, (y + 1) * n / pixelHeight )</c> (each at least one line).
    /// </summary>
    public static LocatorMark[] Build(IReadOnlyList<DiffEditRow> rows, int pixelHeight)
    {
        // An empty row list or a bar with no pixel height yields an empty array.
        if (rows is null || rows.Count == 0 || pixelHeight <= 0) return Array.Empty<LocatorMark>();
        var marks = new LocatorMark[pixelHeight];
        var lineCount = rows.Count;
        for (var pixel = 0; pixel < pixelHeight; pixel++)
        {
            var (start, end) = ViewLineRangeForPixel(pixel, pixelHeight, lineCount);
            marks[pixel] = AggregateMark(rows, start, end);
        }

        return marks;
    }

    /// <summary>View line under a bar-local y, clamped into <c>[0, viewLineCount)</c>.</summary>
    public static int ViewLineFromBarY(double y, double barHeight, int viewLineCount)
    {
        if (viewLineCount <= 0 || barHeight <= 0) return 0;
        if (y <= 0) return 0;
        if (y >= barHeight) return viewLineCount - 1;
        // Example: y 50 on a 100 px bar with 10 lines gives line 5.
        return (int)Math.Min(viewLineCount - 1, Math.Floor(y * viewLineCount / barHeight));
    }

    /// <summary>
    /// The viewport band (top and bottom edge) within the bar for a visible view-line range, so
    /// the viewport-location strip reflects exactly the view lines both panels show.
    /// </summary>
    public static (double Top, double Bottom) ViewportYRange(int firstVisibleViewLine, int lastVisibleViewLine, double barHeight, int viewLineCount)
    {
        if (viewLineCount <= 0 || barHeight <= 0) return (0, 0);
        firstVisibleViewLine = Math.Clamp(firstVisibleViewLine, 0, viewLineCount - 1);
        lastVisibleViewLine = Math.Clamp(lastVisibleViewLine, firstVisibleViewLine, viewLineCount - 1);
        var top = firstVisibleViewLine * barHeight / viewLineCount;
        var bottom = (lastVisibleViewLine + 1) * barHeight / viewLineCount;
        // The bottom edge is capped at barHeight.
        return (top, Math.Min(barHeight, bottom));
    }

    internal static (int Start, int EndExclusive) ViewLineRangeForPixel(int pixelY, int pixelHeight, int viewLineCount)
    {
        // The long cast keeps pixelY * viewLineCount from overflowing int on large documents.
        var start = (int)((long)pixelY * viewLineCount / pixelHeight);
        var end = (int)((long)(pixelY + 1) * viewLineCount / pixelHeight);
        // When there are more pixels than lines, each pixel still covers one line. Example: 10
        // lines on 40 px puts line 0 under pixels 0 to 3.
        if (end <= start) end = Math.Min(start + 1, viewLineCount);
        end = Math.Min(end, viewLineCount);
        return (start, end);
    }

    private static LocatorMark AggregateMark(IReadOnlyList<DiffEditRow> rows, int start, int endExclusive)
    {
        var hasAdd = false;
        var hasRemove = false;
        var hasModified = false;
        var hasHandEdited = false;
        for (var i = start; i < endExclusive; i++)
        {
            var row = rows[i];
            if (row.IsHandEdited) hasHandEdited = true;
            switch (row.Kind)
            {
                case DiffEditRowKind.Added:
                    hasAdd = true;
                    break;
                case DiffEditRowKind.Removed:
                    hasRemove = true;
                    break;
                case DiffEditRowKind.Modified:
                    hasModified = true;
                    break;
            }
        }

        // Hand edits outrank every other mark. Added and removed lines in the same pixel are shown
        // as modified.
        if (hasHandEdited) return LocatorMark.HandEdited;
        if (hasAdd && hasRemove) return LocatorMark.Modified;
        if (hasAdd) return LocatorMark.Added;
        if (hasRemove) return LocatorMark.Removed;
        if (hasModified) return LocatorMark.Modified;
        return LocatorMark.None;
    }
}
