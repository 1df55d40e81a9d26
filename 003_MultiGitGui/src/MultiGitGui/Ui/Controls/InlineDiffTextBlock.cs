using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.SyntaxHighlighting;
using System.Collections.Immutable;

namespace MultiGitGui.Ui.Controls;

/// <summary>
/// Renders a string as a sequence of <see cref="Run"/>s, applying a background highlight
/// to spans marked <see cref="InlineSpanKind.Changed"/>. Used by the diff lines panel
/// to show character-level edits within changed lines.
///
/// Built on <see cref="SelectableTextBlock"/> (not <see cref="TextBlock"/>) so diff line
/// text supports click-and-drag selection with copy. <c>Spans</c> is optional — pass an
/// empty array (or leave default) to render the whole text without highlight.
/// </summary>
public sealed class InlineDiffTextBlock : SelectableTextBlock
{
    // Used when the active theme does not define the inline-changed brush.
    private static readonly IBrush FallbackHighlight =
        new SolidColorBrush(Color.FromArgb(0x66, 0xE3, 0x8C, 0x00), opacity: 1.0);

    /// <summary>
    /// This table is static, so every block shares one brush cache.
    /// </summary>
    private static readonly FrozenColorTable ColorTable = new();

    public static readonly StyledProperty<ImmutableArray<InlineSpan>> SpansProperty =
        AvaloniaProperty.Register<InlineDiffTextBlock, ImmutableArray<InlineSpan>>(
            nameof(Spans),
            defaultValue: ImmutableArray<InlineSpan>.Empty);

    public static readonly StyledProperty<ImmutableArray<SyntaxSpan>> SyntaxSpansProperty =
        AvaloniaProperty.Register<InlineDiffTextBlock, ImmutableArray<SyntaxSpan>>(
            nameof(SyntaxSpans),
            defaultValue: ImmutableArray<SyntaxSpan>.Empty);

    public static readonly StyledProperty<ImmutableArray<InlineSpan>> SearchSpansProperty =
        AvaloniaProperty.Register<InlineDiffTextBlock, ImmutableArray<InlineSpan>>(
            nameof(SearchSpans),
            defaultValue: ImmutableArray<InlineSpan>.Empty);

    static InlineDiffTextBlock()
    {
        SpansProperty.Changed.AddClassHandler<InlineDiffTextBlock>(
            static (block, _) => block.Rebuild());
        SyntaxSpansProperty.Changed.AddClassHandler<InlineDiffTextBlock>(
            static (block, _) => block.Rebuild());
        SearchSpansProperty.Changed.AddClassHandler<InlineDiffTextBlock>(
            static (block, _) => block.Rebuild());
        // If Text is set first then Spans/SyntaxSpans are added (or vice versa), keep both in sync.
        TextProperty.Changed.AddClassHandler<InlineDiffTextBlock>(static (block, _) =>
        {
            if (!block._rebuilding)
                block._sourceText = block.Text;
            // Text changes rebuild only when some spans are set. Otherwise the plain Text is shown
            // as it is.
            if (!block.Spans.IsDefaultOrEmpty
                || !block.SyntaxSpans.IsDefaultOrEmpty
                || !block.SearchSpans.IsDefaultOrEmpty)
            {
                block.Rebuild();
            }
        });
    }

    public ImmutableArray<InlineSpan> Spans
    {
        get => GetValue(SpansProperty);
        set => SetValue(SpansProperty, value);
    }

    /// <summary>
    /// Foreground colour spans. Token boundaries in this array are independent of
    /// <see cref="Spans"/>, so a changed line keeps its syntax colours under the diff highlight.
    /// </summary>
    public ImmutableArray<SyntaxSpan> SyntaxSpans
    {
        get => GetValue(SyntaxSpansProperty);
        set => SetValue(SyntaxSpansProperty, value);
    }

    /// <summary>
    /// Search match highlight spans. Independent of Spans and SyntaxSpans so search highlight
    /// does not disrupt diff colouring or syntax colours in diff rows when search is active.
    /// </summary>
    public ImmutableArray<InlineSpan> SearchSpans
    {
        get => GetValue(SearchSpansProperty);
        set => SetValue(SearchSpansProperty, value);
    }

    private bool _rebuilding;

    // The last Text set from outside, kept because rebuilding clears Text.
    private string? _sourceText;

    private void Rebuild()
    {
        // Repeated calls are guarded by _rebuilding so re-entry from property-changed
        // during Inlines mutation cannot recurse.
        if (_rebuilding)
            return;

        _rebuilding = true;
        try
        {
            // RebuildCore sets Text to empty, and that raises TextProperty.Changed while the
            // inlines are still being built.
            RebuildCore();
        }
        finally
        {
            _rebuilding = false;
        }
    }

    private void RebuildCore()
    {
        // The original Text is kept in _sourceText, because all offsets in the spans refer to this
        // original string.
        var text = _sourceText ?? string.Empty;
        var inlines = Inlines;
        if (inlines is null)
            return;

        inlines.Clear();

        var hasDiffSpans = !Spans.IsDefaultOrEmpty && Spans.Length > 0;
        var hasSyntaxSpans = !SyntaxSpans.IsDefaultOrEmpty && SyntaxSpans.Length > 0;
        var hasSearchSpans = !SearchSpans.IsDefaultOrEmpty && SearchSpans.Length > 0;

        // With no spans at all, the inlines stay cleared and Text renders on its own.
        if (!hasDiffSpans && !hasSyntaxSpans && !hasSearchSpans)
        {
            if (text.Length > 0 && Text != text)
                SetCurrentValue(TextProperty, text);
            return;
        }

        // Clear Text so the Inlines built below are the only content shown.
        if (Text is { Length: > 0 })
            SetCurrentValue(TextProperty, string.Empty);

        var length = text.Length;

        // Build a per-offset background mask (diff or search highlight) and a per-offset
        // syntax colour table. These two overlays are independent.
        var background = hasDiffSpans || hasSearchSpans ? new bool[length] : null;
        // The search mask is kept apart from the background mask because search highlighting takes
        // priority over the diff brush when choosing a run's background.
        var searchMask = hasSearchSpans ? new bool[length] : null;
        var syntax = hasSyntaxSpans ? new SyntaxTokenKind[length] : null;

        foreach (var span in Spans)
        {
            if (span.Kind != InlineSpanKind.Changed || span.Length <= 0)
                continue;
            // A span that runs past the text, or starts before it, is skipped whole rather than
            // clipped.
            if (span.Start < 0 || span.Start + span.Length > length)
                continue;
            // Overlapping diff spans just set the same flags again, so their order does not
            // matter.
            Array.Fill(background!, true, span.Start, span.Length);
        }

        foreach (var span in SearchSpans)
        {
            if (span.Kind != InlineSpanKind.Changed || span.Length <= 0)
                continue;
            if (span.Start < 0 || span.Start + span.Length > length)
                continue;
            Array.Fill(background!, true, span.Start, span.Length);
            Array.Fill(searchMask!, true, span.Start, span.Length);
        }

        foreach (var span in SyntaxSpans)
        {
            if (span.Kind == SyntaxTokenKind.Default || span.Length <= 0)
                continue;
            if (span.Start < 0 || span.Start + span.Length > length)
                continue;
            // Where syntax spans overlap, the later span wins on the shared offsets.
            Array.Fill(syntax!, span.Kind, span.Start, span.Length);
        }

        var diffBrush = ResolveHighlightBrush();
        var searchBrush = ResolveSearchHighlightBrush();

        // Coalesce runs that share the same (background, foreground) pair. Foreground is
        // SyntaxTokenKind.Default when no syntax highlighting applies at that offset.
        // Search-highlighted runs are compared separately from diff-highlighted — different brushes.
        var runs = new List<Run>(capacity: 8);
        var i = 0;
        // Each run covers a stretch of offsets that agree on all three states. For example, with
        // the text "abcd" and a change at offset 1 of length 2, the runs are "a", "bc" and "d".
        var bgState = background is { Length: > 0 } && background[0];
        var searchState = searchMask is { Length: > 0 } && searchMask[0];
        var fgState = syntax is { Length: > 0 } ? syntax[0] : SyntaxTokenKind.Default;
        // The loop goes one step past the end (j == length), so the last run is always closed
        // inside it.
        for (var j = 1; j <= length; j++)
        {
            var bg = j < length && background is not null && background[j];
            var search = j < length && searchMask is not null && searchMask[j];
            var fg = j < length && syntax is not null ? syntax[j] : SyntaxTokenKind.Default;
            if (j >= length || bg != bgState || search != searchState || fg != fgState)
            {
                runs.Add(CreateRun(text[i..j], bgState, searchState, fgState));
                i = j;
                bgState = bg;
                searchState = search;
                fgState = fg;
            }
        }

        // The loop above always ends with i equal to length, so this only matters if that loop
        // changes.
        if (i < length)
            runs.Add(CreateRun(text[i..], bgState, searchState, fgState));

        foreach (var run in runs)
            inlines.Add(run);
    }

    private Run CreateRun(
        string text,
        bool background,
        bool searchHighlight,
        SyntaxTokenKind foreground)
    {
        var run = new Run(text);
        // When both apply, search highlighting wins over the diff highlight.
        if (searchHighlight)
            run.Background = ResolveSearchHighlightBrush();
        else if (background)
            run.Background = ResolveHighlightBrush();
        if (foreground != SyntaxTokenKind.Default)
        {
            var brush = ColorTable.Resolve(foreground, this);
            // A null result leaves the inherited foreground in place.
            if (brush is not null)
                run.Foreground = brush;
        }

        return run;
    }

    /// <summary>
    /// The theme brush is looked up on every call, and the built-in colour is used only when the
    /// theme has no brush under this key.
    /// </summary>
    private IBrush ResolveHighlightBrush()
    {
        // Application.TryGetResource consults the active ThemeVariant. We resolve per-call so
        // a live theme switch reads the freshly-swapped colour set.
        if (Application.Current?.TryGetResource(
                "MggInlineChangedBrush",
                ActualThemeVariant,
                out var themeBrush) == true
            && themeBrush is IBrush themed)
        {
            return themed;
        }

        return FallbackHighlight;
    }

    private IBrush ResolveSearchHighlightBrush()
    {
        if (Application.Current?.TryGetResource(
                "MggSearchHighlightBrush",
                ActualThemeVariant,
                out var themeBrush) == true
            && themeBrush is IBrush themed)
        {
            return themed;
        }

        return FallbackSearchHighlight;
    }

    private static readonly IBrush FallbackSearchHighlight =
        new SolidColorBrush(Color.FromArgb(0x80, 0xF5, 0x9E, 0x0B), opacity: 1.0);

    /// <summary>
    /// Caches the syntax-token brushes as <c>IBrush</c> references, keyed by
    /// <c>SyntaxTokenKind</c>. Each brush is resolved once, from the theme if it defines
    /// one and otherwise from a built-in fallback, and reused afterwards.
    /// </summary>
    private sealed class FrozenColorTable
    {
        /// <summary>
        /// The array has one slot per SyntaxTokenKind value. It assumes those values run from zero
        /// with no gaps; any value outside the range resolves to null.
        /// </summary>
        private readonly IBrush?[] _brushes = new IBrush?[Enum.GetValues<SyntaxTokenKind>().Length];

        public IBrush? Resolve(SyntaxTokenKind kind, InlineDiffTextBlock owner)
        {
            var index = (int)kind;
            if (index < 0 || index >= _brushes.Length)
                return null;

            var cached = _brushes[index];
            if (cached is not null)
                return cached;

            // The first resolution is cached and shared by every owner.
            var brush = ResolveFromTheme(kind, owner) ?? FallbackFor(kind);
            // The first brush found for a kind, from the theme or the fallback, is kept for every
            // later call and every block.
            _brushes[index] = brush;
            return brush;
        }

        private static IBrush? ResolveFromTheme(SyntaxTokenKind kind, InlineDiffTextBlock owner)
        {
            if (Application.Current?.TryGetResource(KeyFor(kind), owner.ActualThemeVariant, out var resource) == true
                && resource is IBrush brush)
            {
                return brush;
            }

            return null;
        }

        private static string KeyFor(SyntaxTokenKind kind) => kind switch
        {
            SyntaxTokenKind.Keyword      => "MggSyntaxKeywordBrush",
            SyntaxTokenKind.Type         => "MggSyntaxTypeBrush",
            SyntaxTokenKind.String       => "MggSyntaxStringBrush",
            SyntaxTokenKind.Number       => "MggSyntaxNumberBrush",
            SyntaxTokenKind.Comment      => "MggSyntaxCommentBrush",
            SyntaxTokenKind.Operator     => "MggSyntaxOperatorBrush",
            SyntaxTokenKind.Punctuation  => "MggSyntaxPunctuationBrush",
            // SyntaxTokenKind.Default is filtered out before the cache reaches here.
            // Falling back to Comment instead of throwing keeps the table tolerant of
            // additions to SyntaxTokenKind without coordinated FrozenColorTable updates.
            _                            => "MggSyntaxCommentBrush",
        };

        // Used when the active theme does not define the brush for a token kind.
        private static IBrush FallbackFor(SyntaxTokenKind kind) => kind switch
        {
            SyntaxTokenKind.Keyword      => new SolidColorBrush(Color.FromRgb(0xC4, 0xB5, 0xFD), opacity: 1.0),
            SyntaxTokenKind.Type         => new SolidColorBrush(Color.FromRgb(0x67, 0xE8, 0xF9), opacity: 1.0),
            SyntaxTokenKind.String       => new SolidColorBrush(Color.FromRgb(0x86, 0xEF, 0xAC), opacity: 1.0),
            SyntaxTokenKind.Number       => new SolidColorBrush(Color.FromRgb(0xFC, 0xD3, 0x4D), opacity: 1.0),
            SyntaxTokenKind.Comment      => new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8), opacity: 1.0),
            _                            => new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0), opacity: 1.0),
        };
    }
}
