namespace MultiGitGui.Core.Editor;

/// <summary>
/// Pure geometry for the aligned diff view: formulas that map a pointer position to a
/// view line / text column, scroll computations, plus the fixed line-height metrics.
/// </summary>
public static class AlignedDiffHitTest
{
    /// <summary>Uniform line height, matching the single-side style surfaces.</summary>
    public const double RowHeight = 22;

    /// <summary>Width of the per-side line-number gutter.</summary>
    public const double GutterWidth = 52;

    /// <summary>Leftmost moved-marker sub-zone inside the gutter (left of the numbers).</summary>
    public const double MovedMarkerWidth = 14;

    /// <summary>Right padding after the number inside the gutter.</summary>
    public const double GutterNumberRightPadding = 4;

    /// <summary>Fraction of the viewport a navigated-to diff may start below the top.</summary>
    public const double NavigateRevealFraction = 0.3;

    /// <summary>
    /// Fraction of the viewport height, measured from its top, within which a navigated-to
    /// target keeps the current scroll.
    /// </summary>
    public const double NavigateRevealSkipBandFraction = 0.4;

    /// <summary>Minimum visible-text margin (columns) kept around the caret.</summary>
    public const int CaretRevealMarginColumns = 3;

    /// <summary>Edge zone (px) for selection-drag auto-scroll.</summary>
    public const double DragAutoScrollEdge = 24;

    /// <summary>Auto-scroll speed cap (px per move event) for selection drags.</summary>
    public const double DragAutoScrollMaxStep = 48;

    /// <summary>True when x is over the gutter (Line ADD/REMOVE menu zone).</summary>
    public static bool IsGutter(double x, double gutterWidth) => x < gutterWidth;

    /// <summary>True when x is over the leftmost moved-marker sub-zone.</summary>
    public static bool IsMovedMarkerZone(double x, double gutterWidth) => x < MovedMarkerWidth;

    /// <summary>Gutter width for a document whose file line numbers go up to <paramref name="maxFileLineNumber"/>.</summary>
    public static double GutterWidthFor(int maxFileLineNumber, double charWidth)
    {
        if (charWidth <= 0) charWidth = 8;
        // Example: max line 1234 gives 4 digits; at charWidth 8 the width is 14 + 32 + 4 = 50.
        var digits = (int)Math.Floor(Math.Log10(Math.Max(1, maxFileLineNumber))) + 1;
        // At least two digit columns are kept so small files still get a stable gutter width.
        digits = Math.Max(2, digits);
        // the leftmost MovedMarkerWidth px are the moved-marker sub-zone, not number area
        return MovedMarkerWidth + digits * charWidth + GutterNumberRightPadding;
    }

    /// <summary>Largest displayed file line number across both sides (0 for an empty document).</summary>
    public static int MaxFileLineNumber(DiffEditSession? session)
    {
        // Indices are zero-based, so a row's displayed line number is the index plus one.
        if (session is null || session.Rows.Count == 0) return 0;
        var max = 0;
        foreach (var row in session.Rows)
        {
            if (row.LeftIndex is int l) max = Math.Max(max, l + 1);
            if (row.RightIndex is int r) max = Math.Max(max, r + 1);
        }

        return max;
    }

    /// <summary>Screen line under a pointer y, clamped into range.</summary>
    public static int ScreenLineFromY(double y, double scrollY, int screenLineCount)
    {
        if (screenLineCount <= 0) return 0;
        return Math.Clamp((int)Math.Floor((y + scrollY) / RowHeight), 0, screenLineCount - 1);
    }

    /// <summary>Horizontal scroll that keeps a column, with a margin, inside the visible text area.</summary>
    public static double ScrollXForColumnReveal(double columnContentX, double columnWidth, double viewportTextWidth, double currentScrollX, double maxScrollX, double marginPixels)
    {
        if (viewportTextWidth <= 0) return currentScrollX;
        var left = columnContentX - currentScrollX;
        var right = left + columnWidth;
        // The margin is capped at half the free width so that a wide column cannot demand a scroll
        // on both edges at once.
        var margin = Math.Min(marginPixels, Math.Max(0, (viewportTextWidth - columnWidth) / 2));
        if (left >= margin && right <= viewportTextWidth)
            return currentScrollX;
        var target = left < margin
            ? columnContentX - Math.Max(0, margin)
            : columnContentX + columnWidth + margin - viewportTextWidth;
        return Math.Clamp(target, 0, Math.Max(0, maxScrollX));
    }

    /// <summary>Signed auto-scroll step for a selection drag near or past a viewport edge (0 inside).</summary>
    public static double DragAutoScrollStep(double pointerCoord, double viewportSize, double edgeZone, double maxStep)
    {
        if (viewportSize <= 0 || edgeZone <= 0) return 0;
        if (pointerCoord >= edgeZone && pointerCoord <= viewportSize - edgeZone) return 0;
        var towardStart = pointerCoord < edgeZone;
        // Inside the edge zone but not past the viewport edge, the step is 1 px; beyond the edge
        // it grows with the overshoot and stops at maxStep.
        var overshoot = towardStart ? Math.Max(0, -pointerCoord) : Math.Max(0, pointerCoord - viewportSize);
        var step = Math.Min(Math.Max(1, overshoot), Math.Max(0, maxStep));
        return towardStart ? -step : step;
    }

    /// <summary>View line under a pointer y (both panels scroll as one), clamped into range.</summary>
    public static int ViewLineFromY(double y, double scrollY, int rowCount)
    {
        if (rowCount <= 0) return 0;
        return Math.Clamp((int)Math.Floor((y + scrollY) / RowHeight), 0, rowCount - 1);
    }

    /// <summary>Text column under a pointer x; content starts after the gutter and past the horizontal scroll.</summary>
    public static int ColumnFromX(double x, double gutterWidth, double charWidth, double scrollX, ReadOnlySpan<char> lineText)
    {
        if (charWidth <= 0) return 0;
        // This is a display column, not a character index. The conversion accounts for characters
        // that occupy more than one column.
        var displayColumn = (x - gutterWidth + scrollX) / charWidth;
        return DisplayColumns.IndexFromDisplayColumn(lineText, displayColumn);
    }

    /// <summary>
    /// Maximum ordinary vertical scroll for two horizontally aligned panes, optionally with
    /// bottom overscroll.
    /// </summary>
    public static double MaxScrollY(double contentHeight, double viewportHeight, bool viewportOverscroll)
    {
        if (viewportHeight <= 0 || contentHeight <= viewportHeight) return 0;
        if (!viewportOverscroll)
            return contentHeight - viewportHeight;

        // Allow bottom space so the target can scroll up to 30% of viewport height below
        // the top edge when the scroll range otherwise cannot reach it.
        return Math.Max(0, contentHeight - viewportHeight * NavigateRevealFraction);
    }

    /// <summary>Mirror a horizontal scroll offset between aligned panes with different widths.</summary>
    public static double SyncedScrollX(double sourceScrollX, double sourceMax, double targetMax)
    {
        if (targetMax <= 0) return 0;
        if (sourceMax <= 0) return 0;
        // The same fraction of the range is kept on both sides. Example: 50 of 100 on the source
        // maps to 100 of 200 on the target.
        return Math.Clamp(sourceScrollX / sourceMax * targetMax, 0, targetMax);
    }

    /// <summary>
    /// Vertical scroll that reveals a target (navigate / locator jump): the target top lands
    /// at <c>tY - NavigateRevealFraction * viewportHeight</c>, but when the target already sits
    /// within <c>[0, NavigateRevealSkipBandFraction * viewportHeight]</c>
    /// of the viewport top the current scroll is kept (immediate skip).
    /// </summary>
    public static double ScrollYForNavigateReveal(double targetLineTopY, double viewportHeight, double currentScrollY, double maxScrollY)
    {
        if (viewportHeight <= 0) return currentScrollY;
        var relative = targetLineTopY - currentScrollY;
        var band = NavigateRevealSkipBandFraction * viewportHeight;
        if (relative >= 0 && relative <= band)
            return currentScrollY;
        // The skip band (40%) is deeper than the landing offset (30%), so a target revealed once
        // does not scroll again on a repeat navigation.
        return Math.Clamp(targetLineTopY - NavigateRevealFraction * viewportHeight, 0, Math.Max(0, maxScrollY));
    }
}
