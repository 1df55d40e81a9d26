using System.Collections.Immutable;
using MultiGitGui.Core.Git;

namespace MultiGitGui.Core.Editor;

/// <summary>
///     One aligned display row. The non-null sides are the
///     representation of this content after any edits.
/// </summary>
public sealed class DiffEditRow
{
    public DiffEditRowKind Kind { get; internal set; }

    /// <summary>Index into the session text working copy on the Left side.</summary>
    public int? LeftIndex { get; internal set; }

    /// <summary>Index into the session text working copy on the Right side.</summary>
    public int? RightIndex { get; internal set; }

    /// <summary>
    ///     For an intra-line row, the matching added/removed partner's
    ///     ViewLine. Null for plain rows, hunk separators, and any
    ///     intra-line row whose partner has been deleted.
    /// </summary>
    public int? MovedPartnerViewLine { get; internal set; }

    /// <summary>
    /// Highlight spans default to empty arrays rather than default ImmutableArray, so they can be
    /// enumerated without an initialisation check.
    /// </summary>
    public ImmutableArray<InlineSpan> LeftWordSpans { get; set; } = [];

    public ImmutableArray<InlineSpan> RightWordSpans { get; set; } = [];

    /// <summary>
    /// Search spans are kept apart from word diff spans, so each can be replaced without touching
    /// the other.
    /// </summary>
    public ImmutableArray<InlineSpan> LeftSearchSpans { get; set; } = [];

    public ImmutableArray<InlineSpan> RightSearchSpans { get; set; } = [];

    /// <summary>
    ///     Has any edit touched either side of this row?
    /// </summary>
    public bool IsHandEdited { get; internal set; }

    /// <summary>
    ///     User bookmark. Per-session, in-memory only.
    ///     Independent of IsHandEdited.
    /// </summary>
    public bool IsMarked { get; internal set; }

    public bool HasLeft => LeftIndex != null;

    public bool HasRight => RightIndex != null;

    /// <summary>
    /// A row may have only one side, for example an added or removed line with nothing on the
    /// opposite side.
    /// </summary>
    internal bool Has(DiffEditSide side)
    {
        return Index(side) != null;
    }

    /// <summary>
    /// Any side other than Left is treated as Right.
    /// </summary>
    internal int? Index(DiffEditSide side)
    {
        return side == DiffEditSide.Left ? LeftIndex : RightIndex;
    }

    /// <summary>
    /// Passing null removes this side's content from the row, after which Has returns false for it.
    /// </summary>
    internal void SetIndex(DiffEditSide side, int? index)
    {
        if (side == DiffEditSide.Left)
        {
            LeftIndex = index;
        }
        else
        {
            RightIndex = index;
        }
    }
}
