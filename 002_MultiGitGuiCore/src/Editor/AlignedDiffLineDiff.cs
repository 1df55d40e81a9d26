using System.Collections.Immutable;
using MultiGitGui.Core.Git;

namespace MultiGitGui.Core.Editor;

public sealed record AlignedDiffLineDiffResult(
    string LeftText,
    string RightText,
    ImmutableArray<InlineSpan> LeftSpans,
    ImmutableArray<InlineSpan> RightSpans);

/// <summary>
/// Per-line text + word-level diff payload for an aligned-diff view line. Pure, platform-
/// neutral: the renderer draws spans from the returned strings only.
/// </summary>
/// <remarks>
/// Word-level spans (<c>LeftSpans</c> / <c>RightSpans</c>) come from
/// <see cref="InlineDiffCalculator.Compute(string, string)"/> on the left/right
/// texts and are empty when either side of the view line has no text or when word-level
/// diff is turned off.
/// </remarks>
public static class AlignedDiffLineDiff
{
    private static readonly AlignedDiffLineDiffResult Empty =
        new(string.Empty, string.Empty, ImmutableArray<InlineSpan>.Empty, ImmutableArray<InlineSpan>.Empty);

    public static AlignedDiffLineDiffResult Build(DiffEditSession? session, int viewLine, bool wordLevel = true)
    {
        // An out-of-range line or a null session yields empty texts and no spans, never an
        // exception.
        if (session is null || viewLine < 0 || viewLine >= session.Rows.Count) return Empty;
        var row = session.Rows[viewLine];
        var leftText = session.GetText(DiffEditSide.Left, row);
        var rightText = session.GetText(DiffEditSide.Right, row);
        // A null text means that side has no line on this row. It is drawn as an empty string but
        // kept null below so no spans are computed.
        var leftOut = leftText ?? string.Empty;
        var rightOut = rightText ?? string.Empty;
        if (!wordLevel)
            return new AlignedDiffLineDiffResult(leftOut, rightOut, ImmutableArray<InlineSpan>.Empty, ImmutableArray<InlineSpan>.Empty);
        var leftSpans = ImmutableArray<InlineSpan>.Empty;
        var rightSpans = ImmutableArray<InlineSpan>.Empty;
        // Word-level spans need a line on both sides to pair.
        if (leftText is not null && rightText is not null)
        {
            var (leftS, rightS) = InlineDiffCalculator.Compute(leftText, rightText);
            leftSpans = leftS;
            rightSpans = rightS;
        }

        return new AlignedDiffLineDiffResult(leftOut, rightOut, leftSpans, rightSpans);
    }
}
