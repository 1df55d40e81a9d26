/*
 * Tracks the selection on one side of the aligned diff view, as a text span between Origin and
 * Caret plus an inclusive block of view lines. Every position is clamped against the session's
 * Rows and the per-side line text, both read from DiffEditSession at call time. The mutators first
 * call EnsureSide, which wipes the old state when the side changes, then set the span and the
 * block, and finally raise Changed. Readers such as CoversViewLine and GetSelectedText give the
 * text span precedence over the block. IsStagingBlock ends up true only after a gutter press.
 */
using System;
using System.Collections.Generic;

namespace MultiGitGui.Core.Editor;

/// <summary>
/// File/session-scoped selection state. A side can own only one active
/// selection/block at a time.
/// </summary>
public sealed class AlignedSelection
{
    /// <summary>
    /// Supplies the Rows list and the per-side text that every clamp and text lookup reads.
    /// </summary>
    private readonly DiffEditSession _session;

    public AlignedSelection(DiffEditSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    public event EventHandler? Changed;

    public DiffEditSide? Side { get; private set; }
    public ViewPosition Caret { get; private set; }
    public ViewPosition Origin { get; private set; }
    public int? BlockStart { get; private set; }
    public int? BlockEnd { get; private set; }

    /// <summary>
    /// Origin equal to Caret means a collapsed caret, even though a one-line block may still be
    /// set.
    /// </summary>
    public bool HasTextSpan => Origin != Caret;

    public bool HasBlock => BlockStart != null && BlockEnd != null;

    public bool CoversViewLine(int viewLine)
    {
        if (Side == null)
        {
            return false;
        }

        // A span is checked first, so when both exist the span's line range decides coverage, not
        // BlockStart and BlockEnd.
        if (HasTextSpan)
        {
            var start = Math.Min(Origin.ViewLine, Caret.ViewLine);
            var end = Math.Max(Origin.ViewLine, Caret.ViewLine);
            return viewLine >= start && viewLine <= end;
        }

        if (HasBlock)
        {
            return viewLine >= BlockStart!.Value && viewLine <= BlockEnd!.Value;
        }

        return false;
    }

    public bool IsStagingBlock { get; private set; }

    public void Clear()
    {
        // Reset also nulls Side, so the next press on either side counts as a side change.
        Reset();
        IsStagingBlock = false;
        RaiseChanged();
    }

    public void PressBody(DiffEditSide side, ViewPosition pos, bool extend = false)
    {
        // Read before EnsureSide, which resets state on a side change; extend only applies when
        // the press stays on the same side.
        var sameSide = Side == side;
        EnsureSide(side);
        pos = ClampPosition(side, pos);

        if (extend && sameSide)
        {
            Caret = pos;
            BlockStart = Math.Min(Origin.ViewLine, pos.ViewLine);
            BlockEnd = Math.Max(Origin.ViewLine, pos.ViewLine);
        }
        else
        {
            Caret = pos;
            Origin = pos;
            BlockStart = pos.ViewLine;
            BlockEnd = pos.ViewLine;
        }

        // A body press always ends gutter staging mode, even when it extends a block started from
        // the gutter.
        IsStagingBlock = false;
        RaiseChanged();
    }

    public void PressGutter(DiffEditSide side, int viewLine, bool shift)
    {
        var sameSide = Side == side;
        EnsureSide(side);
        viewLine = ClampViewLine(viewLine);

        if (shift && sameSide)
        {
            var anchor = Origin.ViewLine;
            var anchorLength = GetLineLength(side, anchor);
            var rowLength = GetLineLength(side, viewLine);
            BlockStart = Math.Min(anchor, viewLine);
            BlockEnd = Math.Max(anchor, viewLine);
            if (viewLine >= anchor)
            {
                Origin = new ViewPosition(anchor, 0);
                Caret = new ViewPosition(viewLine, rowLength);
            }
            else
            {
                Origin = new ViewPosition(anchor, anchorLength);
                Caret = new ViewPosition(viewLine, 0);
            }
        }
        else
        {
            // A plain gutter press selects the whole text of one line and resets the anchor to
            // that line's start.
            var length = GetLineLength(side, viewLine);
            Origin = new ViewPosition(viewLine, 0);
            Caret = new ViewPosition(viewLine, length);
            BlockStart = viewLine;
            BlockEnd = viewLine;
        }

        IsStagingBlock = true;
        RaiseChanged();
    }

    public void DragTo(ViewPosition pos)
    {
        if (Side == null)
        {
            return;
        }

        // IsStagingBlock is left untouched, so a drag keeps the mode set by the press that began
        // it.
        pos = ClampPosition(Side.Value, pos);
        Caret = pos;
        var start = Math.Min(Origin.ViewLine, pos.ViewLine);
        var end = Math.Max(Origin.ViewLine, pos.ViewLine);
        BlockStart = start;
        BlockEnd = end;
        RaiseChanged();
    }

    public void SelectWord(DiffEditSide side, ViewPosition pos)
    {
        EnsureSide(side);
        pos = ClampPosition(side, pos);

        var text = GetText(side, pos.ViewLine);
        // A missing or empty line has nothing to classify, so the selection collapses to the
        // clamped point.
        if (text == null || text.Length == 0)
        {
            Origin = pos;
            Caret = pos;
            BlockStart = pos.ViewLine;
            BlockEnd = pos.ViewLine;
            IsStagingBlock = false;
            RaiseChanged();
            return;
        }

        var start = Math.Clamp(pos.Column, 0, text.Length);
        // A caret past the last character classifies the character before it, so a double-click at
        // the line end still picks the final word.
        var anchor = start < text.Length ? start : text.Length - 1;
        var charClass = Classify(text[anchor]);

        var left = start < text.Length ? start : text.Length;
        // Scans outward while characters share a class, e.g. "foo bar" at column 7 gives class
        // 'a', left 4 and right 7, which selects "bar", while column 3 selects the single space.
        while (left > 0 && Classify(text[left - 1]) == charClass)
        {
            left--;
        }

        var right = start < text.Length ? start : text.Length;
        while (right < text.Length && Classify(text[right]) == charClass)
        {
            right++;
        }

        Origin = new ViewPosition(pos.ViewLine, left);
        Caret = new ViewPosition(pos.ViewLine, right);
        BlockStart = pos.ViewLine;
        BlockEnd = pos.ViewLine;
        IsStagingBlock = false;
        RaiseChanged();
    }

    public void SelectWholeViewLine(DiffEditSide side, int viewLine)
    {
        PressGutter(side, viewLine, shift: false);
    }

    public void SetBlock(DiffEditSide side, int start, int end)
    {
        EnsureSide(side);
        start = ClampViewLine(start);
        end = ClampViewLine(end);
        // Start and end may be passed in either order and are clamped before being ordered.
        BlockStart = Math.Min(start, end);
        BlockEnd = Math.Max(start, end);
        // Collapse the body selection onto the block start.
        var collapsed = new ViewPosition(BlockStart.Value, 0);
        Caret = collapsed;
        Origin = collapsed;
        IsStagingBlock = false;
        RaiseChanged();
    }

    public string GetSelectedText(string eol)
    {
        if (Side == null)
        {
            return string.Empty;
        }

        var side = Side.Value;
        // A non-empty span wins, so block text is returned only when the caret is collapsed.
        if (HasTextSpan)
        {
            return GetSpanText(side, eol);
        }

        if (HasBlock)
        {
            return GetBlockText(side, eol);
        }

        return string.Empty;
    }

    public IReadOnlyList<int> GetBlockViewLines()
    {
        if (!HasBlock)
        {
            return Array.Empty<int>();
        }

        var start = BlockStart!.Value;
        // The block is inclusive, e.g. 4..6 gives length 3 and returns [4, 5, 6].
        var length = BlockEnd!.Value - start + 1;
        var lines = new int[length];
        for (var i = 0; i < length; i++)
        {
            lines[i] = start + i;
        }

        return lines;
    }

    private void EnsureSide(DiffEditSide side)
    {
        // Pressing the same side keeps the existing state, which is what lets shift-extend reuse
        // Origin.
        if (Side != side)
        {
            Reset();
            Side = side;
        }
    }

    private void Reset()
    {
        Side = null;
        Caret = default;
        Origin = default;
        BlockStart = null;
        BlockEnd = null;
    }

    private void RaiseChanged()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private ViewPosition ClampPosition(DiffEditSide side, ViewPosition pos)
    {
        var viewLine = ClampViewLine(pos.ViewLine);
        var length = GetLineLength(side, viewLine);
        return new ViewPosition(viewLine, Math.Clamp(pos.Column, 0, length));
    }

    private int ClampViewLine(int viewLine)
    {
        var last = _session.Rows.Count - 1;
        if (last < 0)
        {
            return 0;
        }

        return Math.Clamp(viewLine, 0, last);
    }

    private string? GetText(DiffEditSide side, int viewLine)
    {
        // Out-of-range lines yield null, which GetLineLength turns into length 0.
        if (viewLine < 0 || viewLine >= _session.Rows.Count)
        {
            return null;
        }

        return _session.GetText(side, _session.Rows[viewLine]);
    }

    private int GetLineLength(DiffEditSide side, int viewLine)
    {
        return GetText(side, viewLine)?.Length ?? 0;
    }

    /// <summary>
    /// Gives three classes: whitespace 'w', word characters 'a' (letters, digits, underscore), and
    /// 's' for everything else.
    /// </summary>
    private static char Classify(char ch)
    {
        if (char.IsWhiteSpace(ch))
        {
            return 'w';
        }

        if (char.IsLetterOrDigit(ch) || ch == '_')
        {
            return 'a';
        }

        return 's';
    }

    private string GetSpanText(DiffEditSide side, string eol)
    {
        var a = Origin;
        var b = Caret;
        // Orders the two ends so that 'a' is the earlier position, whichever way the user dragged.
        if (a.ViewLine > b.ViewLine || (a.ViewLine == b.ViewLine && a.Column > b.Column))
        {
            (a, b) = (b, a);
        }

        if (a.ViewLine == b.ViewLine)
        {
            var text = GetText(side, a.ViewLine);
            if (text == null)
            {
                return string.Empty;
            }

            var begin = Math.Clamp(a.Column, 0, text.Length);
            var end = Math.Clamp(b.Column, 0, text.Length);
            return begin <= end ? text.Substring(begin, end - begin) : string.Empty;
        }

        var parts = new List<string>();
        for (var line = a.ViewLine; line <= b.ViewLine; line++)
        {
            var text = GetText(side, line);
            // Lines with null text are skipped, so they add no empty part and no extra separator.
            if (text == null)
            {
                continue;
            }

            // The first line is cut from the start column and the last line up to the end column,
            // while lines in between are taken whole.
            if (line == a.ViewLine)
            {
                var begin = Math.Clamp(a.Column, 0, text.Length);
                parts.Add(text.Substring(begin));
            }
            else if (line == b.ViewLine)
            {
                var end = Math.Clamp(b.Column, 0, text.Length);
                parts.Add(text.Substring(0, end));
            }
            else
            {
                parts.Add(text);
            }
        }

        return string.Join(eol, parts);
    }

    /// <summary>
    /// Block text always uses whole lines and ignores caret columns, joining them with the given
    /// line ending.
    /// </summary>
    private string GetBlockText(DiffEditSide side, string eol)
    {
        var start = BlockStart!.Value;
        var end = BlockEnd!.Value;
        var parts = new List<string>();
        for (var line = start; line <= end; line++)
        {
            var text = GetText(side, line);
            if (text != null)
            {
                parts.Add(text);
            }
        }

        return string.Join(eol, parts);
    }
}
