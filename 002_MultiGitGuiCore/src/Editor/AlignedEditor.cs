using System;
using MultiGitGui.Core.Text;

namespace MultiGitGui.Core.Editor;

/// <summary>
/// Text-mutation operations on the diff view-buffer, applied to the side
/// that holds the selection.
///
/// <list type="bullet">
/// <item>Typing → delete a body selection span if there is one, then insert at the caret in that side.</item>
/// <item>Delete with no selection → forward-delete on the caret's side; at EOL, join with next line.</item>
/// <item>Backspace with no selection → backward-delete on the caret's side; at column 0, join with previous line.</item>
/// <item>Delete / Backspace with a multi-line block and no span → remove the block's file-lines.</item>
/// <item>Return → split the line at the caret, moving the tail to a new view-line below.</item>
/// </list>
/// </summary>
public sealed class AlignedEditor
{
    private readonly DiffEditSession _session;
    private readonly AlignedSelection _selection;

    public AlignedEditor(DiffEditSession session, AlignedSelection selection)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _selection = selection ?? throw new ArgumentNullException(nameof(selection));
    }

    /// <summary>
    /// Insert <paramref name="text"/> at the caret. If there is a body
    /// selection span, delete it first.
    /// </summary>
    public void InsertText(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;
        var side = _selection.Side;
        if (side is null)
            return;

        var s = side.Value;
        var caret = _selection.Caret;

        // Everything below, including the span delete, runs in one batch so the session sees a
        // single edit.
        _session.BeginBatch();
        if (_selection.HasTextSpan)
        {
            DeleteSpan(s);
        }

        // Read the caret again: DeleteSpan moves it to the start of the removed span.
        caret = _selection.Caret;
        int sourceLine = caret.ViewLine;
        int col = caret.Column;
        if (sourceLine >= _session.Rows.Count)
        {
            _session.EndBatch();
            return;
        }
        var row = _session.Rows[sourceLine];
        var current = _session.GetText(s, row);
        // The side has no text on this row; writing the typed text creates the line there.
        if (current is null)
        {
            // Side lacks this row (filler line); materialise the row by
            // setting its text directly.
            _session.SetText(s, sourceLine, text);
            MarkEdited(sourceLine);
            // Move caret to end of inserted text.
            var lines = LineSplitter.Split(text);
            if (lines.Length == 1)
                _selection.PressBody(s, new ViewPosition(sourceLine, lines[0].Length), extend: false);
            else
            {
                int lastLen = lines[^1].Length;
                _selection.PressBody(s, new ViewPosition(sourceLine + lines.Length - 1, lastLen), extend: false);
            }
        }
        else
        {
            // Assumes the caret column is within the line; a column past the end throws on the
            // range slice.
            var before = current[..col];
            var after = current[col..];
            // The insert is rebuilt as one string and split again, so pasted text containing line
            // breaks becomes several lines: sub[0] stays in place, the rest follow below.
            var replacement = before + text + after;
            var sub = LineSplitter.Split(replacement);
            _session.SetText(s, sourceLine, sub[0]);
            // Extra lines from a multi-line paste become new rows. They're
            // also manual edits — flag them so the RE diff doesn't steal
            // them on the next re-render.
            for (int i = 1; i < sub.Length; i++)
            {
                // Insert each new line right after the previous one.
                _session.InsertLine(s, sourceLine + i - 1, sub[i]);
            }
            MarkEdited(sourceLine);
            // A single-line insert leaves the caret just after the typed text; a multi-line one
            // leaves it at the end of the last new line.
            if (sub.Length == 1)
                _selection.PressBody(s, new ViewPosition(sourceLine, col + text.Length), extend: false);
            else
            {
                string last = sub[^1];
                _selection.PressBody(s, new ViewPosition(sourceLine + sub.Length - 1, last.Length), extend: false);
            }
            // Mark every touched line as edited.
            for (int i = 0; i < sub.Length; i++)
                MarkEdited(sourceLine + i);
        }
        _session.EndBatch();
    }

    public void DeleteForward()
    {
        var side = _selection.Side;
        if (side is null)
            return;
        var s = side.Value;
        if (_selection.HasTextSpan)
        {
            DeleteSpan(s);
            return;
        }
        // A block counts for line removal only when the caret has not moved away from the origin
        // and the block covers more than one row.
        if (_selection.HasBlock && _selection.Origin == _selection.Caret && _selection.BlockStart != _selection.BlockEnd)
        {
            // Multi-line block with no text span → file-line deletion.
            DeleteBlockFileLines(s);
            return;
        }
        var caret = _selection.Caret;
        int line = caret.ViewLine;
        int col = caret.Column;
        if (line >= _session.Rows.Count)
            return;
        var row = _session.Rows[line];
        var current = _session.GetText(s, row);
        // A filler row holds nothing to delete on this side, so Delete only steps to the next real
        // line.
        if (current is null)
        {
            // Filler line — just move the caret to the next file-line on
            // this side.
            MoveCaretToFileLine(s, line, direction: 1, toLineEnd: false);
            return;
        }
        _session.BeginBatch();
        if (col < current.Length)
        {
            var replacement = current[..col] + current[(col + 1)..];
            _session.SetText(s, line, replacement);
            MarkEdited(line);
        }
        else
        {
            // At or past the end of the line, Delete pulls the next real line of this side up onto
            // this one.
            JoinWithNextLine(s, line);
        }
        _session.EndBatch();
    }

    public void DeleteBackward()
    {
        var side = _selection.Side;
        if (side is null)
            return;
        var s = side.Value;
        if (_selection.HasTextSpan)
        {
            DeleteSpan(s);
            return;
        }
        if (_selection.HasBlock && _selection.Origin == _selection.Caret && _selection.BlockStart != _selection.BlockEnd)
        {
            DeleteBlockFileLines(s);
            return;
        }
        var caret = _selection.Caret;
        int line = caret.ViewLine;
        int col = caret.Column;
        if (line >= _session.Rows.Count)
            return;
        var row = _session.Rows[line];
        var current = _session.GetText(s, row);
        _session.BeginBatch();
        // A filler row with the caret past column 0 matches neither branch, so nothing changes.
        if (col > 0 && current is not null)
        {
            var replacement = current[..(col - 1)] + current[col..];
            _session.SetText(s, line, replacement);
            MarkEdited(line);
            _selection.PressBody(s, new ViewPosition(line, col - 1), extend: false);
        }
        else if (col == 0)
        {
            if (current is null)
            {
                // Filler line: skip to the previous real file-line on this side.
                MoveCaretToFileLine(s, line, direction: -1, toLineEnd: true);
            }
            else
            {
                JoinWithPreviousLine(s, line);
            }
        }
        _session.EndBatch();
    }

    public void InsertNewLine()
    {
        var side = _selection.Side;
        if (side is null)
            return;
        var s = side.Value;
        _session.BeginBatch();
        if (_selection.HasTextSpan)
            DeleteSpan(s);
        var caret = _selection.Caret;
        int line = caret.ViewLine;
        int col = caret.Column;
        if (line >= _session.Rows.Count)
        {
            _session.EndBatch();
            return;
        }
        var row = _session.Rows[line];
        var current = _session.GetText(s, row);
        if (current is null)
        {
            // Filler: materialise an empty line on this side, then add a
            // blank line below it.
            _session.SetText(s, line, string.Empty);
            MarkEdited(line);
            _session.InsertLine(s, line, string.Empty);
            MarkEdited(line + 1);
        }
        else
        {
            // The tail after the caret goes to a new line right below; the caret then sits at its
            // start.
            var before = current[..col];
            var after = current[col..];
            _session.SetText(s, line, before);
            MarkEdited(line);
            // The new line is also a manual edit; otherwise the RE diff
            // could re-pair it and collapse the split.
            _session.InsertLine(s, line, after);
            MarkEdited(line + 1);
        }
        _selection.PressBody(s, new ViewPosition(line + 1, 0), extend: false);
        _session.EndBatch();
    }

    public void DeleteBlockIfNoSpan()
    {
        var side = _selection.Side;
        if (side is null || _selection.HasTextSpan)
            return;
        DeleteBlockFileLines(side.Value);
    }

    // ---------------------------------------------------------------- helpers

    private void DeleteSpan(DiffEditSide side)
    {
        var origin = _selection.Origin;
        var caret = _selection.Caret;
        // Order origin/caret so we always delete the earlier->later span.
        if (origin.ViewLine > caret.ViewLine || (origin.ViewLine == caret.ViewLine && origin.Column > caret.Column))
        {
            (origin, caret) = (caret, origin);
        }
        _session.BeginBatch();
        if (origin.ViewLine == caret.ViewLine)
        {
            var row = _session.Rows[origin.ViewLine];
            var current = _session.GetText(side, row);
            if (current is not null)
            {
                int startCol = Math.Clamp(origin.Column, 0, current.Length);
                int endCol = Math.Clamp(caret.Column, 0, current.Length);
                var replacement = current[..startCol] + current[endCol..];
                _session.SetText(side, origin.ViewLine, replacement);
                MarkEdited(origin.ViewLine);
            }
        }
        else
        {
            // Multi-line span — collapse it: keep the prefix of origin.line
            // and the suffix of caret.line, then remove the rest.
            var firstRow = _session.Rows[origin.ViewLine];
            // A filler row at either end of the span counts as empty text.
            var firstText = _session.GetText(side, firstRow) ?? string.Empty;
            var head = firstText[..Math.Clamp(origin.Column, 0, firstText.Length)];
            var lastRow = _session.Rows[caret.ViewLine];
            var lastText = _session.GetText(side, lastRow) ?? string.Empty;
            var tail = lastText[Math.Clamp(caret.Column, 0, lastText.Length)..];
            _session.SetText(side, origin.ViewLine, head + tail);
            MarkEdited(origin.ViewLine);
            // Remove the in-between lines (and the last one which has been
            // merged into origin.ViewLine).
            for (int line = caret.ViewLine; line > origin.ViewLine; line--)
            {
                if (line < _session.Rows.Count && _session.Rows[line].Has(side))
                    _session.RemoveLine(side, line);
            }
        }
        _session.EndBatch();
        _selection.PressBody(side, origin, false);
    }

    private void DeleteBlockFileLines(DiffEditSide side)
    {
        if (!_selection.HasBlock)
            return;
        int start = _selection.BlockStart!.Value;
        int end = _selection.BlockEnd!.Value;
        _session.BeginBatch();
        // Walk from the end backward for the same reason: removing a row does not shift the ones
        // still to be removed.
        for (int line = end; line >= start; line--)
        {
            if (line < _session.Rows.Count && _session.Rows[line].Has(side))
                _session.RemoveLine(side, line);
        }
        _session.EndBatch();
        // The remaining rows on the surviving side need to be flagged as
        // hand-edited — they're now manual content (the lines they used
        // to be aligned with on the other side are gone). Without this,
        // the next RE diff would re-pair them and the user would see the
        // block-delete silently undone.
        for (int i = start; i <= Math.Min(end, _session.Rows.Count - 1); i++)
        {
            if (_session.Rows[i].Has(side))
                MarkEdited(i);
        }
        // After removing the block, place the caret on the block's first
        // row, clamped to the last valid index.
        int newFileLine = Math.Min(start, _session.Rows.Count - 1);
        _selection.PressBody(side, new ViewPosition(newFileLine, 0), extend: false);
    }

    private void JoinWithNextLine(DiffEditSide side, int viewLine)
    {
        var row = _session.Rows[viewLine];
        var current = _session.GetText(side, row);
        if (current is null)
            return;
        // The next line of this side may be several view-lines below, past filler rows; with none
        // left the join does nothing.
        int? nextLine = _session.FindFileLine(side, viewLine, 1);
        if (nextLine is null)
            return;
        int next = nextLine.Value;
        var nextText = _session.GetText(side, _session.Rows[next]) ?? string.Empty;
        int joinPoint = current.Length;
        var joined = current + nextText;
        _session.SetText(side, viewLine, joined);
        MarkEdited(viewLine);
        _session.RemoveLine(side, next);
        // The caret sits at the old end of the line, where the joined text begins.
        _selection.PressBody(side, new ViewPosition(viewLine, joinPoint), extend: false);
    }

    private void JoinWithPreviousLine(DiffEditSide side, int viewLine)
    {
        int? prevLine = _session.FindFileLine(side, viewLine, -1);
        if (prevLine is null)
            return;
        int prev = prevLine.Value;
        var prevText = _session.GetText(side, _session.Rows[prev]) ?? string.Empty;
        var current = _session.GetText(side, _session.Rows[viewLine]) ?? string.Empty;
        var joined = prevText + current;
        _session.SetText(side, prev, joined);
        MarkEdited(prev);
        _session.RemoveLine(side, viewLine);
        // The caret lands where the current line's text now begins, at the end of the previous
        // line's old text.
        _selection.PressBody(side, new ViewPosition(prev, prevText.Length), extend: false);
    }

    private void MoveCaretToFileLine(DiffEditSide side, int fromViewLine, int direction, bool toLineEnd)
    {
        int? target = _session.FindFileLine(side, fromViewLine, direction);
        if (target is null)
            return;
        int t = target.Value;
        var text = _session.GetText(side, _session.Rows[t]) ?? string.Empty;
        int col = toLineEnd ? text.Length : 0;
        _selection.PressBody(side, new ViewPosition(t, col), extend: false);
    }

    /// <summary>
    /// Mark <paramref name="viewLine"/> as a hand-edit row.
    /// </summary>
    private void MarkEdited(int viewLine)
    {
        // Out-of-range indexes are ignored, so callers can mark line + 1 or a clamped range
        // without checking first.
        if (viewLine < 0 || viewLine >= _session.Rows.Count)
            return;
        _session.Rows[viewLine].IsHandEdited = true;
    }
}
