/*
 * Holds one side-by-side diff row for display, reading both sides' text from the edit session
 * once, at construction. Word-level highlight spans are either computed in the constructor or
 * supplied later through SetDiffSpans, which raises change notifications. A Modified row whose
 * sides differ only in whitespace can be reported as Context through Kind, and that choice also
 * drives the arrow flags. Selection and block collapse state are observable, while block start,
 * size and summary are plain properties. Syntax spans start empty and have no setter here.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Editor;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.SyntaxHighlighting;

namespace MultiGitGui.DiffTool.Editor;

public sealed partial class DiffEditorRowViewModel : ObservableObject
{
    /// <summary>
    /// Fixed for the row's lifetime and read by the display-text properties.
    /// </summary>
    private readonly bool _showWhitespace;
    /// <summary>
    /// Assigned only in the constructor, and true only when whitespace-only rows are to be shown as
    /// context.
    /// </summary>
    private bool _isWhitespaceOnlyDiff;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isBlockCollapsed;

    [ObservableProperty]
    private bool _isCollapsedPlaceholder;

    private string _leftText;
    private string _rightText;
    private ImmutableArray<SyntaxSpan> _leftSpans;
    private ImmutableArray<SyntaxSpan> _rightSpans;
    private ImmutableArray<InlineSpan> _leftDiffSpans;
    private ImmutableArray<InlineSpan> _rightDiffSpans;

    /// <summary>
    /// A Modified row whose sides differ only in whitespace counts as unchanged when whitespace is
    /// not compared; with <paramref name="ignoreWhitespaceForInline"/> all whitespace is dropped
    /// for that test, otherwise only its amount. Word spans are computed only when asked to and
    /// never for such a row.
    /// </summary>
    public DiffEditorRowViewModel(
        DiffEditRow source,
        DiffEditSession session,
        bool showWhitespace,
        bool leftReadOnly,
        bool rightReadOnly,
        double leftGutterWidth,
        double rightGutterWidth,
        bool treatWhitespaceOnlyAsContext,
        bool computeWordSpans,
        bool ignoreWhitespaceForInline = false,
        bool compareWhitespace = true,
        DiffEditSide? inlineSide = null)
    {
        Source = source;
        _showWhitespace = showWhitespace;
        LeftReadOnly = leftReadOnly;
        RightReadOnly = rightReadOnly;
        LeftGutterWidth = leftGutterWidth;
        RightGutterWidth = rightGutterWidth;
        IsInlineRender = inlineSide is not null;
        InlineSide = inlineSide ?? DiffEditSide.Left;
        _leftText = session.GetText(DiffEditSide.Left, source) ?? string.Empty;
        _rightText = session.GetText(DiffEditSide.Right, source) ?? string.Empty;
        _leftSpans = ImmutableArray<SyntaxSpan>.Empty;
        _rightSpans = ImmutableArray<SyntaxSpan>.Empty;
        _leftDiffSpans = ImmutableArray<InlineSpan>.Empty;
        _rightDiffSpans = ImmutableArray<InlineSpan>.Empty;

        // Only a Modified row with text on both sides that actually differs can be a
        // whitespace-only or word-span candidate.
        var differs = source.Kind == DiffEditRowKind.Modified && source.HasLeft && source.HasRight && _leftText != _rightText;
        // Example: "ab" versus "a b" counts as whitespace-only when all whitespace is dropped
        // ("ab" = "ab"), but not under normalization, because "ab" differs from "a b"; "a  b"
        // versus "a b" passes both tests.
        var whitespaceOnly = differs && (ignoreWhitespaceForInline
            ? string.Concat(_leftText.Where(c => !char.IsWhiteSpace(c))) == string.Concat(_rightText.Where(c => !char.IsWhiteSpace(c)))
            : NormalizeWhitespace(_leftText) == NormalizeWhitespace(_rightText));
        _isWhitespaceOnlyDiff = treatWhitespaceOnlyAsContext && whitespaceOnly;
        // When whitespace is compared, a whitespace-only row still gets word spans; the spans are
        // skipped only when compareWhitespace is false and the difference lies in whitespace
        // alone.
        if (computeWordSpans && differs && (compareWhitespace || !whitespaceOnly))
            (_leftDiffSpans, _rightDiffSpans) = InlineDiffCalculator.Compute(_leftText, _rightText);
    }

    /// <summary>
    /// Collapses each interior run of whitespace to one space and drops leading and trailing
    /// whitespace; for example, "  a \t b  " becomes "a b".
    /// </summary>
    internal static string NormalizeWhitespace(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        var pendingSpace = false;
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                // Tying the flag to sb.Length keeps leading whitespace from producing a space; a
                // trailing run sets the flag, but no later character arrives to flush it.
                pendingSpace = sb.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                sb.Append(' ');
                pendingSpace = false;
            }

            sb.Append(c);
        }

        return sb.ToString();
    }

    public DiffEditRow Source { get; }
    /// <summary>
    /// Assigned internally after construction and stays zero until then.
    /// </summary>
    public int SessionIndex { get; internal set; }

    public bool IsInlineRender { get; }

    public DiffEditSide InlineSide { get; }

    public bool ShowInlineLeft => IsInlineRender && InlineSide == DiffEditSide.Left;

    public bool ShowInlineRight => IsInlineRender && InlineSide == DiffEditSide.Right;

    public DiffEditRowKind Kind => _isWhitespaceOnlyDiff
        ? DiffEditRowKind.Context
        : Source.Kind;
    public bool HasLeft => Source.HasLeft;

    public bool HasRight => Source.HasRight;

    /// <summary>
    /// Source indices are zero-based, so index 4 shows as "5"; a side with no index shows an empty
    /// string.
    /// </summary>
    public string LeftLineNumber => Source.LeftIndex.HasValue ? (Source.LeftIndex.Value + 1).ToString() : string.Empty;

    public string RightLineNumber => Source.RightIndex.HasValue
        ? (Source.RightIndex.Value + 1).ToString()
        : string.Empty;

    public string LeftText => _leftText;

    public string RightText => _rightText;

    public string LeftDisplayText => _showWhitespace ? WhitespaceDisplay.Show(_leftText) : _leftText;

    public string RightDisplayText => _showWhitespace ? WhitespaceDisplay.Show(_rightText) : _rightText;

    public ImmutableArray<SyntaxSpan> LeftSyntaxSpans => _leftSpans;

    public ImmutableArray<SyntaxSpan> RightSyntaxSpans => _rightSpans;

    public ImmutableArray<InlineSpan> LeftDiffSpans => _leftDiffSpans;

    public ImmutableArray<InlineSpan> RightDiffSpans => _rightDiffSpans;

    /// <summary>
    /// Unlike the constructor path, this replaces both span arrays and notifies bindings of the
    /// change.
    /// </summary>
    internal void SetDiffSpans(ImmutableArray<InlineSpan> left, ImmutableArray<InlineSpan> right)
    {
        _leftDiffSpans = left;
        _rightDiffSpans = right;
        OnPropertyChanged(nameof(LeftDiffSpans));
        OnPropertyChanged(nameof(RightDiffSpans));
    }

    /// <summary>
    /// The arrows follow Kind rather than Source.Kind, so a whitespace-only row reported as Context
    /// shows neither arrow.
    /// </summary>
    public bool ShowLeftArrow => Kind is DiffEditRowKind.Removed or DiffEditRowKind.Conflict;

    public bool ShowRightArrow => Kind is DiffEditRowKind.Added or DiffEditRowKind.Conflict;

    public bool LeftReadOnly { get; }

    public bool RightReadOnly { get; }

    public double LeftGutterWidth { get; }

    public double RightGutterWidth { get; }

    /// <summary>
    /// These plain auto-properties raise no change notification, and neither does ShowBlockToggle,
    /// which is derived from them.
    /// </summary>
    public bool IsBlockStart { get; set; }
    public int BlockSize { get; set; }
    public string? CollapsedSummary { get; set; }
    public bool ShowBlockToggle => IsBlockStart && BlockSize > 1;
    /// <summary>
    /// The glyph points right while the block is collapsed and down while it is expanded.
    /// </summary>
    public string BlockToggleGlyph => IsBlockCollapsed ? "▸" : "▾";
}
