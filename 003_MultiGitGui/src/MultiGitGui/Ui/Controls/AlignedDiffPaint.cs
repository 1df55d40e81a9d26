using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using MultiGitGui.Core.Editor;
using MultiGitGui.Core.SyntaxHighlighting;

namespace MultiGitGui.Ui.Controls;

/// <summary>
/// Font metrics, theme brushes and text-run drawing shared by the aligned diff controls
/// (<see cref="AlignedDiffView"/>, <see cref="AlignedDiffLocatorBar"/>, <see cref="AlignedDiffLineDiffBar"/>).
/// Brushes come from the theme when it defines the key, else from a built-in colour.
/// </summary>
internal sealed class AlignedDiffPaint
{
    private const string FallbackMonoFamily = "Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace";

    private readonly Control _owner;

    public AlignedDiffPaint(Control owner)
    {
        _owner = owner;
        var family = owner.TryFindResource("MggMonoFontFamily", owner.ActualThemeVariant, out var f) && f is FontFamily ff
            ? ff
            : new FontFamily(FallbackMonoFamily);
        FontSize = owner.TryFindResource("MggMonoFontSize", owner.ActualThemeVariant, out var s) && s is double size ? size : 13;
        Typeface = new Typeface(family);
        // Ten glyphs measured at once average out rounding in the per-glyph advance.
        var probe = Format("MMMMMMMMMM", Brushes.Black);
        CharWidth = probe.WidthIncludingTrailingWhitespace > 0 ? probe.WidthIncludingTrailingWhitespace / 10 : 8;
        TextTop = Math.Max(0, (AlignedDiffHitTest.RowHeight - probe.Height) / 2);
    }

    public Typeface Typeface { get; }
    public double FontSize { get; }
    public double CharWidth { get; }

    /// <summary>Offset from a row's top at which its text is drawn, centring the line in the row.</summary>
    public double TextTop { get; }

    public IBrush Foreground => Brush("MggForegroundBrush", _owner.GetValue(TextElement.ForegroundProperty) ?? Brushes.Gray);
    public IBrush Muted => Brush("MggMutedBrush", Color.FromArgb(0xFF, 0x8A, 0x94, 0xA6));
    public IBrush AddedFill => Brush("MggAddedFillBrush", Color.FromArgb(0x38, 0x2E, 0xA0, 0x43));
    public IBrush RemovedFill => Brush("MggRemovedFillBrush", Color.FromArgb(0x38, 0xF8, 0x51, 0x49));
    public IBrush Added => Brush("MggAddedBrush", Color.FromArgb(0xFF, 0x2E, 0xA0, 0x43));
    public IBrush Removed => Brush("MggRemovedBrush", Color.FromArgb(0xFF, 0xF8, 0x51, 0x49));
    public IBrush ConflictFill => Brush("MggConflictFillBrush", Color.FromArgb(0x38, 0xE3, 0x8C, 0x00));
    public IBrush Conflict => Brush("MggConflictBrush", Color.FromArgb(0xFF, 0xE3, 0x8C, 0x00));
    public IBrush InlineChanged => Brush("MggInlineChangedBrush", Color.FromArgb(0x66, 0xE3, 0x8C, 0x00));
    public IBrush SearchHighlight => Brush("MggSearchHighlightBrush", Color.FromArgb(0x80, 0xF5, 0x9E, 0x0B));
    public IBrush Selection => Brush("MggSelectionBrush", Color.FromArgb(0x66, 0x3B, 0x82, 0xF6));
    public IBrush Hover => Brush("MggHoverOverlayBrush", Color.FromArgb(0x18, 0x80, 0x80, 0x80));
    public IBrush Filler => Brush("MggSurfaceAltBrush", Color.FromArgb(0x14, 0x80, 0x80, 0x80));
    public IBrush Border => Brush("MggBorderBrush", Color.FromArgb(0x40, 0x80, 0x80, 0x80));
    public IBrush Accent => Brush("MggAccentBrush", Color.FromArgb(0xFF, 0x3B, 0x82, 0xF6));

    public IBrush Brush(string key, Color fallback) => Brush(key, new SolidColorBrush(fallback));

    private IBrush Brush(string key, IBrush fallback) =>
        _owner.TryFindResource(key, _owner.ActualThemeVariant, out var value) && value is IBrush brush ? brush : fallback;

    public FormattedText Format(string text, IBrush brush) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface, FontSize, brush);

    /// <summary>Brush for a syntax token, or null for plain text.</summary>
    public IBrush? SyntaxBrush(SyntaxTokenKind kind) => kind switch
    {
        SyntaxTokenKind.Keyword => Brush("MggSyntaxKeywordBrush", Color.FromRgb(0x8B, 0x5C, 0xF6)),
        SyntaxTokenKind.Type => Brush("MggSyntaxTypeBrush", Color.FromRgb(0x08, 0x91, 0xB2)),
        SyntaxTokenKind.String => Brush("MggSyntaxStringBrush", Color.FromRgb(0x16, 0xA3, 0x4A)),
        SyntaxTokenKind.Number => Brush("MggSyntaxNumberBrush", Color.FromRgb(0xD9, 0x77, 0x06)),
        SyntaxTokenKind.Comment => Brush("MggSyntaxCommentBrush", Color.FromRgb(0x94, 0xA3, 0xB8)),
        SyntaxTokenKind.Operator => Brush("MggSyntaxOperatorBrush", Color.FromRgb(0x64, 0x74, 0x8B)),
        SyntaxTokenKind.Punctuation => Brush("MggSyntaxPunctuationBrush", Color.FromRgb(0x64, 0x74, 0x8B)),
        _ => null,
    };

    /// <summary>
    /// Draws <paramref name="text"/>[<paramref name="start"/>, <paramref name="end"/>) with tabs
    /// expanded, one run per syntax token, each run placed on the monospace grid by its display
    /// column. <paramref name="originX"/> is the x of display column <paramref name="originColumn"/>.
    /// Only columns within [<paramref name="minX"/>, <paramref name="maxX"/>] are drawn.
    /// </summary>
    public void DrawText(DrawingContext context, string text, int start, int end, double originX, int originColumn,
        double y, IBrush defaultBrush, IReadOnlyList<SyntaxSpan>? syntax, double minX, double maxX)
    {
        if (start >= end) return;
        var line = text.AsSpan();
        // Long lines are cut to the visible columns first, so a minified file costs no more to
        // draw than the viewport shows.
        var firstVisible = DisplayColumns.IndexFromDisplayColumn(line, originColumn + (minX - originX) / CharWidth - 1);
        var lastVisible = DisplayColumns.IndexFromDisplayColumn(line, originColumn + (maxX - originX) / CharWidth + 1);
        start = Math.Max(start, DisplayColumns.PreviousCodePointIndex(line, firstVisible));
        end = Math.Min(end, DisplayColumns.NextCodePointIndex(line, lastVisible));
        var pos = start;
        while (pos < end)
        {
            var runEnd = end;
            IBrush brush = defaultBrush;
            if (syntax is not null)
            {
                foreach (var span in syntax)
                {
                    var spanEnd = span.Start + span.Length;
                    if (span.Length <= 0 || spanEnd <= pos) continue;
                    if (span.Start > pos)
                    {
                        runEnd = Math.Min(runEnd, span.Start);
                        continue;
                    }

                    runEnd = Math.Min(runEnd, spanEnd);
                    brush = SyntaxBrush(span.Kind) ?? defaultBrush;
                    break;
                }
            }

            var runText = WhitespaceDisplay.ExpandSegment(text, pos, runEnd, showGlyphs: false);
            if (runText.Length > 0)
            {
                var x = originX + (DisplayColumns.At(line, pos) - originColumn) * CharWidth;
                context.DrawText(Format(runText, brush), new Point(x, y + TextTop));
            }

            pos = runEnd;
        }
    }
}
