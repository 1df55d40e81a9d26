using System.Collections.Immutable;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using MultiGitGui.Core.Editor;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.SyntaxHighlighting;

namespace MultiGitGui.Ui.Controls;

public sealed partial class AlignedDiffView
{
    private readonly Dictionary<string, ImmutableArray<SyntaxSpan>> _syntaxCache = new(StringComparer.Ordinal);

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        // A transparent fill makes the whole pane hit-testable, not only where text is drawn.
        context.FillRectangle(Brushes.Transparent, bounds);
        if (Session is not { } session || session.Rows.Count == 0)
            return;

        var paint = Paint;
        var map = WrapMap;
        var gutter = GutterWidth;
        var charWidth = paint.CharWidth;
        var scrollY = Bounds.Height > 0 ? Math.Clamp(ScrollY, 0, MaxScrollY()) : 0;
        var scrollX = WrapLines ? 0 : Math.Clamp(ScrollX, 0, MaxScrollX());
        var first = (int)(scrollY / RowHeight);
        var last = Math.Min(map.TotalScreenLines - 1, (int)((scrollY + bounds.Height) / RowHeight));

        var selection = Selection is { } sel && sel.Side == Side ? sel : null;
        var hover = HoverViewLine
            ?? (OppositePane is { } other && !ReferenceEquals(other, this) ? other.HoverViewLine : null);
        var (spanStart, spanEnd) = selection is { HasTextSpan: true } ? OrderedSpan(selection) : (default, default);
        var caretScreenLine = selection is not null && IsFocused && selection.Caret.ViewLine < session.Rows.Count
            ? map.FindScreenLine(selection.Caret.ViewLine, selection.Caret.Column, Side)
            : -1;
        var foreground = paint.Foreground;
        var muted = paint.Muted;
        var textArea = new Rect(gutter, 0, Math.Max(0, bounds.Width - gutter), bounds.Height);

        for (var screenLine = first; screenLine <= last; screenLine++)
        {
            var entry = map.Get(screenLine);
            if (entry.ViewLine >= session.Rows.Count)
                continue;
            var row = session.Rows[entry.ViewLine];
            var y = screenLine * RowHeight - scrollY;
            var rowRect = new Rect(0, y, bounds.Width, RowHeight);
            var text = PaneText(row, out var ghost);
            var segment = map.GetSegment(Side, screenLine);

            if (RowFill(row, text is not null, ghost) is { } fill)
                context.FillRectangle(fill, rowRect);
            if (hover == entry.ViewLine)
                context.FillRectangle(paint.Hover, rowRect);
            // A plain click leaves a one-line block; only a block of several lines is shaded.
            if (selection is { HasTextSpan: false } && selection.BlockStart != selection.BlockEnd
                && selection.CoversViewLine(entry.ViewLine))
                context.FillRectangle(paint.Selection, rowRect);

            using (context.PushClip(textArea))
            {
                // Each wrapped screen line starts at the left edge, so its first column is the origin.
                var originColumn = text is null ? 0 : DisplayColumns.At(text, segment.StartColumn);
                var originX = gutter - scrollX;
                double ColumnX(int index) => originX + (DisplayColumns.At(text, index) - originColumn) * charWidth;

                if (text is not null && !ghost)
                {
                    var wordSpans = Side == DiffEditSide.Left ? row.LeftWordSpans : row.RightWordSpans;
                    var searchSpans = Side == DiffEditSide.Left ? row.LeftSearchSpans : row.RightSearchSpans;
                    foreach (var span in wordSpans)
                    {
                        if (span.Kind == InlineSpanKind.Changed)
                            FillColumns(context, span.Start, span.Start + span.Length, segment, ColumnX, y, paint.InlineChanged);
                    }

                    foreach (var span in searchSpans)
                        FillColumns(context, span.Start, span.Start + span.Length, segment, ColumnX, y, paint.SearchHighlight);

                    if (selection is { HasTextSpan: true }
                        && entry.ViewLine >= spanStart.ViewLine && entry.ViewLine <= spanEnd.ViewLine)
                    {
                        var from = entry.ViewLine == spanStart.ViewLine ? spanStart.Column : 0;
                        var to = entry.ViewLine == spanEnd.ViewLine ? spanEnd.Column : text.Length;
                        FillColumns(context, from, to, segment, ColumnX, y, paint.Selection);
                        // A selected line break shows as one extra cell after the line's last segment.
                        if (entry.ViewLine < spanEnd.ViewLine && segment.EndColumn >= text.Length)
                            context.FillRectangle(paint.Selection, new Rect(ColumnX(text.Length), y, charWidth, RowHeight));
                    }
                }

                if (text is not null)
                {
                    paint.DrawText(context, text, segment.StartColumn, segment.EndColumn, originX, originColumn, y,
                        ghost ? muted : foreground, ghost ? null : SyntaxSpansFor(text), gutter, bounds.Width);
                }

                if (screenLine == caretScreenLine)
                {
                    var caretX = text is null || ghost ? originX : ColumnX(Math.Min(selection!.Caret.Column, text.Length));
                    context.FillRectangle(foreground, new Rect(caretX, y + 2, 1.5, RowHeight - 4));
                }
            }

            DrawGutter(context, row, entry, y, gutter, muted);
        }

        context.FillRectangle(paint.Border, new Rect(gutter - 1, 0, 1, bounds.Height));
    }

    private void DrawGutter(DrawingContext context, DiffEditRow row, AlignedDiffWrapMap.ScreenLineEntry entry, double y,
        double gutter, IBrush muted)
    {
        var paint = Paint;
        if (Selection is { IsStagingBlock: true } sel && sel.Side == Side && sel.CoversViewLine(entry.ViewLine))
            context.FillRectangle(paint.Selection, new Rect(0, y, gutter, RowHeight));
        if (!entry.IsFirstScreenLineOfViewLine)
            return;

        // The moved-marker zone left of the numbers marks rows whose text moved elsewhere in the
        // file, and hand-edited rows.
        if (row.MovedPartnerViewLine is not null)
            context.FillRectangle(paint.Accent, new Rect(3, y + 3, 3, RowHeight - 6));
        else if (row.IsHandEdited)
            context.FillRectangle(paint.Conflict, new Rect(3, y + 3, 3, RowHeight - 6));
        if (row.IsMarked)
            context.FillRectangle(paint.Accent, new Rect(8, y + 8, 5, 5));

        if (SideIndex(row) is not int index)
            return;
        var number = paint.Format((index + 1).ToString(CultureInfo.InvariantCulture), muted);
        var x = gutter - AlignedDiffHitTest.GutterNumberRightPadding - number.WidthIncludingTrailingWhitespace;
        context.DrawText(number, new Point(x, y + paint.TextTop));
    }

    private static void FillColumns(DrawingContext context, int from, int to, AlignedDiffWrapMap.WrapSegment segment,
        Func<int, double> columnX, double y, IBrush brush)
    {
        from = Math.Max(from, segment.StartColumn);
        to = Math.Min(to, segment.EndColumn);
        if (to <= from)
            return;
        var left = columnX(from);
        context.FillRectangle(brush, new Rect(left, y, Math.Max(0, columnX(to) - left), RowHeight));
    }

    private static (ViewPosition Start, ViewPosition End) OrderedSpan(AlignedSelection selection)
    {
        var a = selection.Origin;
        var b = selection.Caret;
        return a.ViewLine < b.ViewLine || (a.ViewLine == b.ViewLine && a.Column <= b.Column) ? (a, b) : (b, a);
    }

    /// <summary>Row background: added and removed lines by kind; a modified row is removed on the
    /// left and added on the right, a conflict row amber; a row this pane has no line for is a grey filler.</summary>
    private IBrush? RowFill(DiffEditRow row, bool hasText, bool ghost)
    {
        var paint = Paint;
        if (!hasText)
            return paint.Filler;
        if (ghost)
            return Side == DiffEditSide.Left ? paint.AddedFill : paint.RemovedFill;
        return (ShownKind?.Invoke(row) ?? row.Kind) switch
        {
            DiffEditRowKind.Added => paint.AddedFill,
            DiffEditRowKind.Removed => paint.RemovedFill,
            DiffEditRowKind.Modified => Side == DiffEditSide.Left ? paint.RemovedFill : paint.AddedFill,
            DiffEditRowKind.Conflict => paint.ConflictFill,
            _ => null,
        };
    }

    private IReadOnlyList<SyntaxSpan>? SyntaxSpansFor(string text)
    {
        if (SyntaxLanguage == SyntaxLanguage.PlainText || text.Length == 0)
            return null;
        if (!_syntaxCache.TryGetValue(text, out var spans))
        {
            spans = SyntaxHighlighter.TokenizeLine(text, SyntaxLanguage);
            _syntaxCache[text] = spans;
        }

        return spans;
    }
}
