using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Text;

namespace MultiGitGui.Core.Editor;

/// <summary>
/// An editable, side-by-side compare session. The two <see cref="EditableDocument"/>s and
/// their rows are built once from a <see cref="DiffDocument"/> (or row by row), and every edit
/// keeps the documents and the rows' index columns in lock-step.
/// Edits are undoable up to <see cref="MaxUndoDepth"/> steps.
/// </summary>
public sealed class DiffEditSession
{
    public const int MaxUndoDepth = 200;

    private readonly Stack<(Action Undo, Action Redo)> _undo = new();
    private readonly Stack<(Action Undo, Action Redo)> _redo = new();
    private readonly List<(Action Undo, Action Redo)> _batchOps = new();
    private int _batchDepth;
    private bool _isDirty;

    public DiffEditSession(string leftText, string rightText) : this(leftText, rightText, null)
    {
    }

    /// <param name="pairChangedLines">Pairs a hunk's removed and added lines row by row as modified
    /// rows (the diff tool's editor); otherwise they stay separate removed and added rows.</param>
    public DiffEditSession(string leftText, string rightText, DiffDocument? document, bool pairChangedLines = false)
    {
        Left = new EditableDocument(leftText);
        Right = new EditableDocument(rightText);
        LeftLineEols  = FileLineEolMap.FromText(leftText);
        RightLineEols = FileLineEolMap.FromText(rightText);
        var leftLines  = Left.Lines;
        var rightLines = Right.Lines;
        foreach (var row in BuildAlignment(leftLines, rightLines, document, pairChangedLines))
        {
            Rows.Add(row);
        }

        RefreshKinds();
        DetectMovedPartners();
    }

    public EditableDocument Left  { get; }
    public EditableDocument Right { get; }

    /// <summary>Original line endings per line index on the left.</summary>
    public FileLineEolMap LeftLineEols  { get; }

    /// <summary>Original line endings per line index on the right.</summary>
    public FileLineEolMap RightLineEols { get; }

    /// <summary>One entry per viewer row, in display order.</summary>
    public ObservableCollection<DiffEditRow> Rows { get; } = new();

    /// <summary>Fires after every edit, and after undo / redo.</summary>
    public event EventHandler? Changed;

    /// <summary>True after an edit, cleared by <see cref="MarkSaved"/>; the document-level dirty flag.</summary>
    public bool IsDirty => _isDirty;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>The line shown on one side of a row, or null for a blank padding line.</summary>
    public string? GetText(DiffEditSide side, DiffEditRow row)
    {
        if (row.Index(side) is not int index)
        {
            return null;
        }

        return Document(side).GetLine(index);
    }

    /// <summary>The nearest row (scanning away from <paramref name="fromViewLine"/>) that still carries
    /// a real line on <paramref name="side"/>, or null at the ends of the file.
    /// <paramref name="direction"/> is -1 to scan up or +1 to scan down.</summary>
    public int? FindFileLine(DiffEditSide side, int fromViewLine, int direction)
    {
        // Any direction other than -1 or +1 finds nothing, rather than stepping by a larger
        // amount.
        if (direction != -1 && direction != 1)
        {
            return null;
        }

        for (var i = fromViewLine + direction;
             i >= 0 && i < Rows.Count;
             i += direction)
        {
            if (GetText(side, Rows[i]) is not null)
            {
                return i;
            }
        }

        return null;
    }

    /// <summary>The document text on <paramref name="side"/> joined with <paramref name="eol"/> — the save path.</summary>
    public string GetFullText(DiffEditSide side, string eol) => Document(side).ToText(eol);

    /// <summary>
    /// Sets the text of one side at <paramref name="rowIndex"/>. An empty side gets a line
    /// inserted on that side's document (keeping later indices valid by lock-step).
    /// Multi-line text: the row keeps its first line and the rest become new lines below
    /// it on the same side.
    /// </summary>
    public void SetText(DiffEditSide side, int rowIndex, string text)
    {
        if (rowIndex < 0 || rowIndex >= Rows.Count)
        {
            return;
        }

        var row = Rows[rowIndex];
        var lines = LineSplitter.Split(text);
        // Empty input still becomes one empty line, so the row keeps a line rather than losing it.
        if (lines.Length == 0)
        {
            lines = [string.Empty];
        }

        if (row.Index(side) is int index)
        {
            var old = Document(side).GetLine(index);
            // Setting a single line to its current text is a no-op, and no undo entry is pushed.
            if (lines.Length == 1 && old == lines[0])
            {
                return;
            }

            ReplaceDocumentLine(side, index, lines[0]);
            var extra = lines.Length - 1;

            // Remember where each extra line lands so undo can reverse exactly.
            var positions = new int[extra];
            for (var k = 0; k < extra; k++)
            {
                // Each extra line is anchored on the row just inserted before it, so the extra
                // lines stack downwards in order beneath rowIndex.
                positions[k] = InsertRowAfter(side, rowIndex + k, lines[k + 1], out _);
            }

            if (extra > 0)
            {
                Push(() =>
                {
                    // Rows are removed from the bottom of the inserted run upward, so each
                    // RemoveAt position still refers to the intended row.
                    for (var k = extra - 1; k >= 0; k--)
                    {
                        Rows.RemoveAt(rowIndex + 1 + k);
                    }

                    RemoveDocumentLines(side, index + 1, extra);
                    ReplaceDocumentLine(side, index, old);
                    BumpIndices(side, fromRow: rowIndex + 1, threshold: index + 1, delta: -extra);
                }, () =>
                {
                    ReplaceDocumentLine(side, index, lines[0]);
                    for (var k = 0; k < extra; k++)
                    {
                        InsertDocumentLines(side, positions[k], [lines[k + 1]]);
                        Rows.Insert(rowIndex + 1 + k, new DiffEditRow
                        {
                            Kind = DiffEditRowKind.Context,
                            LeftIndex = side == DiffEditSide.Left ? positions[k] : null,
                            RightIndex = side == DiffEditSide.Right ? positions[k] : null,
                        });
                    }

                    // The inserted rows already carry their final indices. The bump therefore
                    // starts below them, at rowIndex + 1 + extra.
                    BumpIndices(side, fromRow: rowIndex + 1 + extra, threshold: index + 1, delta: extra);
                });
            }
            else
            {
                Push(() => ReplaceDocumentLine(side, index, old), () => ReplaceDocumentLine(side, index, lines[0]));
            }
        }
        else
        {
            // Multi-line text: the first line fills the existing empty row,
            // the rest become inserted rows below.
            var insertedAt = FillRow(side, rowIndex, lines[0]);
            Push(() =>
            {
                RemoveDocumentLines(side, insertedAt, 1);
                row.SetIndex(side, null);
                BumpIndices(side, fromRow: rowIndex + 1, threshold: insertedAt, delta: -1);
            }, () =>
            {
                InsertDocumentLines(side, insertedAt, [lines[0]]);
                row.SetIndex(side, insertedAt);
                BumpIndices(side, fromRow: rowIndex + 1, threshold: insertedAt, delta: 1);
            });
            // Each extra line here goes through InsertLine, which pushes its own undo entry.
            // Unless a batch is open, undoing this edit takes one step per line plus one for the
            // fill.
            for (var i = 1; i < lines.Length; i++)
            {
                InsertLine(side, rowIndex + i - 1, lines[i]);
            }
        }

        RefreshKind(row);
        RaiseChanged();
    }

    /// <summary>
    /// Inserts a new line on <paramref name="side"/> directly below <paramref name="rowIndex"/>.
    /// A new viewer row is created for the inserted line, carrying only that side's index, so
    /// every subsequent row's indices stay valid.
    /// </summary>
    public void InsertLine(DiffEditSide side, int rowIndex, string text)
    {
        if (rowIndex < -1 || rowIndex >= Rows.Count)
        {
            return;
        }

        var insertedAt = InsertRowAfter(side, rowIndex, text, out var rowIndexInList);
        RefreshKind(Rows[rowIndexInList]);

        Push(
            // The inserted line carries only its own side's index, so removing the row
            // and letting BumpIndices undo the shift reverses the insert exactly.
            () =>
            {
                RemoveDocumentLines(side, insertedAt, 1);
                Rows.RemoveAt(rowIndexInList);
                BumpIndices(side, fromRow: rowIndexInList, threshold: insertedAt, delta: -1);
            },
            () =>
            {
                InsertDocumentLines(side, insertedAt, [text]);
                Rows.Insert(rowIndexInList, new DiffEditRow
                {
                    Kind = DiffEditRowKind.Context,
                    LeftIndex = side == DiffEditSide.Left ? insertedAt : null,
                    RightIndex = side == DiffEditSide.Right ? insertedAt : null,
                });
                BumpIndices(side, fromRow: rowIndexInList + 1, threshold: insertedAt, delta: 1);
            });
        RaiseChanged();
    }

    /// <summary>Removes the line on <paramref name="side"/> at <paramref name="rowIndex"/>.</summary>
    public void RemoveLine(DiffEditSide side, int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= Rows.Count)
        {
            return;
        }

        var row = Rows[rowIndex];
        if (row.Index(side) is not int index)
        {
            return;
        }

        var removedText = Document(side).GetLine(index);
        // The check is made before removal. If the other side keeps a line, the row stays with
        // this side blanked; otherwise the whole row goes.
        var otherWillStay = row.Has(Opposite(side));
        // The removed line endings are kept so that undo restores the line with its original
        // ending.
        var removedEols = RemoveDocumentLines(side, index, 1);
        if (otherWillStay)
        {
            row.SetIndex(side, null);
            // The row stays in place, so the bump starts at the next row. It shifts only lines
            // that were behind the removed one.
            BumpIndices(side, rowIndex + 1, index + 1, -1);
            var keptRow = row;
            Push(() =>
            {
                InsertDocumentLines(side, index, [removedText], removedEols);
                keptRow.SetIndex(side, index);
                BumpIndices(side, rowIndex + 1, index, 1);
            }, () =>
            {
                RemoveDocumentLines(side, index, 1);
                keptRow.SetIndex(side, null);
                BumpIndices(side, rowIndex + 1, index + 1, -1);
            });
            RefreshKind(row);
        }
        else
        {
            Rows.RemoveAt(rowIndex);
            // The row was deleted, so the row that now sits at rowIndex is the first one that may
            // need shifting.
            BumpIndices(side, rowIndex, index + 1, -1);
            var index0 = index;
            Push(() =>
            {
                Rows.Insert(rowIndex, new DiffEditRow
                {
                    Kind = DiffEditRowKind.Context,
                    LeftIndex = side == DiffEditSide.Left ? index0 : null,
                    RightIndex = side == DiffEditSide.Right ? index0 : null,
                });
                InsertDocumentLines(side, index0, [removedText], removedEols);
                BumpIndices(side, rowIndex + 1, index0, 1);
            }, () =>
            {
                RemoveDocumentLines(side, index0, 1);
                Rows.RemoveAt(rowIndex);
                BumpIndices(side, rowIndex, index0 + 1, -1);
            });
        }

        RaiseChanged();
    }

    /// <summary>
    /// Copies one line from <paramref name="from"/> to the other side: replaces the opposite
    /// line when the row has one, else fills the empty opposite row (keeping later indices
    /// valid by lock-step).
    /// </summary>
    public void CopyRow(DiffEditSide from, int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= Rows.Count)
        {
            return;
        }

        var row = Rows[rowIndex];
        if (GetText(from, row) is not string text)
        {
            return;
        }

        var to = Opposite(from);
        // When the row already has a line on the target side, the text is replaced in place and no
        // index moves. Otherwise the line is inserted, which shifts the lines below.
        if (row.Index(to) is int existing)
        {
            var old = Document(to).GetLine(existing);
            if (old == text)
            {
                return;
            }

            ReplaceDocumentLine(to, existing, text);
            Push(() => ReplaceDocumentLine(to, existing, old), () => ReplaceDocumentLine(to, existing, text));
        }
        else
        {
            var insertedAt = FillRow(to, rowIndex, text);
            Push(() =>
            {
                RemoveDocumentLines(to, insertedAt, 1);
                row.SetIndex(to, null);
                BumpIndices(to, rowIndex + 1, insertedAt, -1);
            }, () =>
            {
                InsertDocumentLines(to, insertedAt, [text]);
                row.SetIndex(to, insertedAt);
                BumpIndices(to, rowIndex + 1, insertedAt, 1);
            });
        }

        RefreshKind(row);
        RaiseChanged();
    }

    /// <summary>Replaces the whole <paramref name="to"/> side with the other side's text and rebuilds
    /// the rows identity-wise (row i == line i afterwards); one undo step, good for any number of lines.</summary>
    public void UseSideFile(DiffEditSide from)
    {
        var to = Opposite(from);

        // Snapshots are taken as arrays, so later edits to the live documents cannot change what
        // undo restores.
        var newLines = Document(from).Lines.ToArray();
        var oldLines = Document(to).Lines.ToArray();

        var oldRows = Rows.Select(r => (r.LeftIndex, r.RightIndex)).ToList();

        var newRows = new List<(int? Left, int? Right)>();
        for (var i = 0; i < newLines.Length; i++)
        {
            // After this operation both sides hold the same lines, so row i points at line i on
            // both sides.
            newRows.Add((i, i));
        }

        // The maps are cloned here, and cloned again inside ApplyOldState. Repeated undo and redo
        // therefore always start from an unchanged copy.
        var oldTargetEols = LineEols(to).Clone();
        var newTargetEols = LineEols(from).Clone();

        // This rebuilds only the target side and the row list. The source document is never
        // touched, so one closure serves both undo and redo.
        void ApplyOldState(string[] lines, List<(int? Left, int? Right)> rows, FileLineEolMap targetEols)
        {
            var doc = Document(to);
            doc.ApplyWithoutRecording(() =>
            {
                doc.RemoveLines(0, doc.Lines.Count);
                doc.InsertLines(0, lines);
            });
            LineEols(to).ReplaceFrom(targetEols.Clone());

            Rows.Clear();
            foreach (var (leftIndex, rightIndex) in rows)
            {
                Rows.Add(new DiffEditRow { LeftIndex = leftIndex, RightIndex = rightIndex });
            }
        }

        ApplyOldState(newLines, newRows, newTargetEols);
        Push(() => ApplyOldState(oldLines, oldRows, oldTargetEols), () => ApplyOldState(newLines, newRows, newTargetEols));
        RefreshKinds();
        RaiseChanged();
    }

    /// <summary>Undoes the last edit; returns false when there is nothing to undo.</summary>
    public bool Undo()
    {
        if (_undo.Count == 0)
        {
            return false;
        }

        var (undo, redo) = _undo.Pop();
        // Undo and redo actions only move lines and indices. Row kinds are recomputed afterwards
        // for every row.
        undo();
        _redo.Push((undo, redo));
        // The flag is set even when undo returns to the saved text, because only MarkSaved clears
        // it.
        _isDirty = true;
        RefreshKinds();
        RaiseChanged();
        return true;
    }

    /// <summary>Re-applies the last undone edit; returns false when there is nothing to redo.</summary>
    public bool Redo()
    {
        if (_redo.Count == 0)
        {
            return false;
        }

        var (undo, redo) = _redo.Pop();
        redo();
        _undo.Push((undo, redo));
        _isDirty = true;
        RefreshKinds();
        RaiseChanged();
        return true;
    }

    public void MarkSaved()
    {
        _isDirty = false;
        Left.MarkSaved();
        Right.MarkSaved();
    }

    private EditableDocument Document(DiffEditSide side) => side == DiffEditSide.Left ? Left : Right;

    private static DiffEditSide Opposite(DiffEditSide side) => side == DiffEditSide.Left ? DiffEditSide.Right : DiffEditSide.Left;

    private void RaiseChanged()
    {
        // While a batch is open, Changed is held back. EndBatch raises it once at the end.
        if (_batchDepth == 0)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>An external action on a live session: pushed onto the same undo/redo stacks as row edits.</summary>
    public void PushExternal(Action undo, Action redo)
    {
        ArgumentNullException.ThrowIfNull(undo);
        ArgumentNullException.ThrowIfNull(redo);
        Push(undo, redo);
        RaiseChanged();
    }

    private void Push(Action undo, Action redo)
    {
        // Inside a batch, entries are only collected. The redo stack is left alone until the
        // outermost EndBatch pushes the combined entry.
        if (_batchDepth > 0)
        {
            _batchOps.Add((undo, redo));
            _isDirty = true;
            return;
        }

        _undo.Push((undo, redo));
        // Stack.ToArray returns the newest entry first. After the reverse, element 0 is the
        // oldest, and pushing elements 1..n rebuilds the stack in its original order without that
        // oldest entry.
        if (_undo.Count > MaxUndoDepth)
        {
            // Drop the oldest entry.
            var kept = _undo.ToArray();
            Array.Reverse(kept);
            _undo.Clear();
            for (var i = 1; i < kept.Length; i++)
            {
                _undo.Push(kept[i]);
            }
        }

        _redo.Clear();
        _isDirty = true;
    }

    public void BeginBatch()
    {
        _batchDepth++;
    }

    public void EndBatch()
    {
        // Batches nest. Only the outermost EndBatch turns the collected entries into one undo
        // step. An empty batch pushes nothing and raises no event.
        if (--_batchDepth > 0)
        {
            return;
        }

        if (_batchOps.Count == 0)
        {
            return;
        }

        var ops = _batchOps.ToArray();
        _batchOps.Clear();

        void ForwardAll()
        {
            foreach (var (_, fwd) in ops)
            {
                fwd();
            }
        }

        // Collected entries are undone newest-first and redone oldest-first, because each one was
        // recorded against the state the previous one left behind.
        void ReverseAll()
        {
            for (var i = ops.Length - 1; i >= 0; i--)
            {
                ops[i].Undo();
            }
        }

        Push(ReverseAll, ForwardAll);
        RaiseChanged();
    }

    /// <summary>Makes a block of rows on the other side match <paramref name="from"/>: rows with a
    /// line on <paramref name="from"/> are copied over, rows with a line only on the other side
    /// lose it; one undo step.</summary>
    public void CopyBlock(DiffEditSide from, int rowStart, int count)
    {
        if (rowStart < 0 || count <= 0 || rowStart >= Rows.Count)
        {
            return;
        }

        var rowEnd = Math.Min(rowStart + count, Rows.Count);
        var to = Opposite(from);
        BeginBatch();
        // The loop walks bottom-up because RemoveLine can delete a row, and FillRow or RemoveLine
        // shift only the rows below. Either way, the rows still to be visited keep their
        // positions.
        for (var row = rowEnd - 1; row >= rowStart; row--)
        {
            var viewerRow = Rows[row];
            if (viewerRow.Has(from))
            {
                CopyRow(from, row);
            }
            else if (viewerRow.Has(to))
            {
                // Other side only: the source side lacks that line — delete it.
                RemoveLine(to, row);
            }
        }

        EndBatch();
    }

    /// <summary>Like <see cref="CopyBlock"/> but only copies the rows that have a line on
    /// <paramref name="from"/>; rows without one are left untouched.</summary>
    public void CopyTextBlock(DiffEditSide from, int rowStart, int count)
    {
        if (rowStart < 0 || count <= 0 || rowStart >= Rows.Count)
        {
            return;
        }

        var rowEnd = Math.Min(rowStart + count, Rows.Count);
        BeginBatch();
        for (var row = rowEnd - 1; row >= rowStart; row--)
        {
            var viewerRow = Rows[row];
            if (viewerRow.Has(from))
            {
                CopyRow(from, row);
            }
        }

        EndBatch();
    }

    /// <summary>The contiguous run of non-context rows (start, count) around the line that was
    /// clicked — null for a context line.</summary>
    public static (int Start, int Count)? FindDifferenceBlock(IReadOnlyList<DiffEditRow> rows, int viewLine)
    {
        if (viewLine < 0 || viewLine >= rows.Count || rows[viewLine].Kind == DiffEditRowKind.Context)
        {
            return null;
        }

        var start = viewLine;
        while (start > 0 && rows[start - 1].Kind != DiffEditRowKind.Context)
        {
            start--;
        }

        var end = viewLine;
        while (end + 1 < rows.Count && rows[end + 1].Kind != DiffEditRowKind.Context)
        {
            end++;
        }

        return (start, end - start + 1);
    }

    /// <summary>Marks (or unmarks) a contiguous run of rows for the block operations.</summary>
    public void SetMarked(int rowStart, int count, bool marked)
    {
        if (rowStart < 0 || count <= 0 || rowStart >= Rows.Count)
        {
            return;
        }

        var end = Math.Min(rowStart + count, Rows.Count);
        for (var row = rowStart; row < end; row++)
        {
            Rows[row].IsMarked = marked;
        }

        RaiseChanged();
    }

    /// <summary>"This one first / other one first": inserts the other side's lines of the block
    /// on <paramref name="thisSide"/>, directly below or above this block; one undo step.</summary>
    public void UseBothBlocks(DiffEditSide thisSide, int rowStart, int count, bool thisFirst)
    {
        if (rowStart < 0 || count <= 0 || rowStart >= Rows.Count)
        {
            return;
        }

        var rowEnd = Math.Min(rowStart + count, Rows.Count);
        var otherSide = Opposite(thisSide);
        var otherTexts = new List<string>();
        // Only rows that really have a line on the other side contribute. If there are none,
        // nothing is changed and no undo step is pushed.
        for (var row = rowStart; row < rowEnd; row++)
        {
            if (GetText(otherSide, Rows[row]) is string text)
            {
                otherTexts.Add(text);
            }
        }

        if (otherTexts.Count == 0)
        {
            return;
        }

        BeginBatch();
        if (thisFirst)
        {
            // Below this block, each line after the previous one.
            for (var i = 0; i < otherTexts.Count; i++)
            {
                // Each InsertLine adds a row, so the anchor moves by one row per line. The lines
                // then land below the block in their original order.
                InsertLine(thisSide, rowEnd - 1 + i, otherTexts[i]);
            }
        }
        else
        {
            for (var i = 0; i < otherTexts.Count; i++)
            {
                // An anchor of rowStart - 1 puts the first line directly above the block.
                // InsertLine accepts -1 for the case where the block starts at row 0.
                InsertLine(thisSide, rowStart - 1 + i, otherTexts[i]);
            }
        }

        EndBatch();
    }

    /// <summary>Marks a block, or unmarks it when every row of it is already marked.</summary>
    public void ToggleMarked(int rowStart, int count)
    {
        if (rowStart < 0 || count <= 0 || rowStart >= Rows.Count)
        {
            return;
        }

        var end = Math.Min(rowStart + count, Rows.Count);
        var anyUnmarked = false;
        for (var row = rowStart; row < end; row++)
        {
            if (!Rows[row].IsMarked)
            {
                anyUnmarked = true;
                break;
            }
        }

        // If any row in the block is unmarked, the whole block is marked. Only a fully marked
        // block gets unmarked.
        SetMarked(rowStart, count, anyUnmarked);
    }

    /// <summary>Keeps only the marked blocks of one side — every row of that side that isn't
    /// marked is deleted from it (lone lines and paired lines alike), one undo step.</summary>
    public void KeepOnlyMarkedBlocks(DiffEditSide side)
    {
        BeginBatch();
        for (var row = Rows.Count - 1; row >= 0; row--)
        {
            var r = Rows[row];
            if (r.Has(side) && !r.IsMarked)
            {
                RemoveLine(side, row);
            }
        }

        EndBatch();
    }

    /// <summary>Copies the opposite side's lines onto <paramref name="side"/> for every row that is
    /// neither marked nor hand-edited, as one undo step.</summary>
    public void UseOppositeExceptMarkedAndHandEdited(DiffEditSide side)
    {
        var other = Opposite(side);
        BeginBatch();
        for (var row = Rows.Count - 1; row >= 0; row--)
        {
            var r = Rows[row];
            // Rows that are marked or hand-edited keep this side's line. Rows with nothing on the
            // other side are skipped rather than cleared.
            if (!r.IsMarked && !r.IsHandEdited && r.Has(other))
            {
                CopyRow(other, row);
            }
        }

        EndBatch();
    }

    /// <summary>Deletes every row in the block — whatever each side has on it, one undo step.</summary>
    public void RemoveRows(int rowStart, int count)
    {
        if (rowStart < 0 || count <= 0 || rowStart >= Rows.Count)
        {
            return;
        }

        var rowEnd = Math.Min(rowStart + count, Rows.Count);
        BeginBatch();
        for (var row = rowEnd - 1; row >= rowStart; row--)
        {
            // The row is read once before both removals. After removing the left line the row can
            // be gone, so the right removal goes by row position.
            var viewerRow = Rows[row];
            if (viewerRow.HasLeft)
            {
                RemoveLine(DiffEditSide.Left, row);
            }

            if (viewerRow.HasRight)
            {
                RemoveLine(DiffEditSide.Right, row);
            }
        }

        EndBatch();
    }

    private int FillRow(DiffEditSide side, int rowIndex, string text)
    {
        var insertPosition = PositionOf(side, rowIndex);
        InsertDocumentLines(side, insertPosition, [text]);
        Rows[rowIndex].SetIndex(side, insertPosition);
        // The filled row itself already holds the new index, so only the rows below it with an
        // index at or after the insert point move by one.
        BumpIndices(side, rowIndex + 1, insertPosition, 1);
        return insertPosition;
    }

    private int InsertRowAfter(DiffEditSide side, int rowIndex, string text, out int rowIndexInList)
    {
        var anchor = PositionOf(side, rowIndex);
        // When the anchor row already has a line on this side, the new line goes just below it.
        // Otherwise it goes where that row's line would sit, which is the count of this side's
        // lines above the row. For rowIndex -1 the position is 0 and the new row becomes row 0.
        var gap = rowIndex >= 0 && rowIndex < Rows.Count && Rows[rowIndex].Has(side) ? 1 : 0;
        var insertPosition = anchor + gap;
        InsertDocumentLines(side, insertPosition, [text]);
        rowIndexInList = rowIndex + 1;
        Rows.Insert(rowIndexInList, new DiffEditRow
        {
            Kind = DiffEditRowKind.Context,
            LeftIndex = side == DiffEditSide.Left ? insertPosition : null,
            RightIndex = side == DiffEditSide.Right ? insertPosition : null,
        });
        // Bumping starts after the new row, so the inserted row's own index is never shifted.
        // Every later line on this side moves down by one.
        BumpIndices(side, rowIndexInList + 1, insertPosition, 1);
        return insertPosition;
    }

    /// <summary>Count of rows on <paramref name="side"/> before <paramref name="rowIndex"/>, which is also
    /// the document index of the first line of a row appended at the end.</summary>
    private int PositionOf(DiffEditSide side, int rowIndex)
    {
        var position = 0;
        // The Math.Min caps the scan at the row count. A negative rowIndex makes the loop run zero
        // times, so the position is 0.
        var end = Math.Min(rowIndex, Rows.Count);
        for (var i = 0; i < end; i++)
        {
            if (Rows[i].Has(side))
            {
                position++;
            }
        }

        return position;
    }

    /// <summary>Shifts the index of <paramref name="side"/> by <paramref name="delta"/> for every row
    /// at or after <paramref name="fromRow"/> whose index on that side is ≥ <paramref name="threshold"/>,
    /// i.e. behind a line just removed or inserted.</summary>
    private void BumpIndices(DiffEditSide side, int fromRow, int threshold, int delta)
    {
        // The threshold matters as well as fromRow. Rows at or after fromRow can still point at
        // lines above the edit, and those must not move.
        for (var i = fromRow; i < Rows.Count; i++)
        {
            var row = Rows[i];
            if (row.Index(side) is int index && index >= threshold)
            {
                row.SetIndex(side, index + delta);
            }
        }
    }

    private void RefreshKind(DiffEditRow row)
    {
        var left = row.LeftIndex is int li ? Left.GetLine(li) : null;
        var right = row.RightIndex is int ri ? Right.GetLine(ri) : null;
        // A row with no line on either side counts as context. Equal texts are compared ordinally,
        // so case or culture differences make a row Modified.
        row.Kind = left is null && right is null ? DiffEditRowKind.Context
            : left is null ? DiffEditRowKind.Added
            : right is null ? DiffEditRowKind.Removed
            : string.Equals(left, right, StringComparison.Ordinal) ? DiffEditRowKind.Context
            : DiffEditRowKind.Modified;
    }

    private void RefreshKinds()
    {
        foreach (var row in Rows)
        {
            RefreshKind(row);
        }
    }

    /// <summary>
    /// Returns the contiguous block of moved rows around the line that was clicked: an unbroken
    /// run of rows whose MovedPartnerViewLine values increase by exactly one from row to row.
    /// Returns (viewLine, viewLine) when the line is not part of any pair.
    /// </summary>
    public (int Start, int End) GetMovedBlockRange(int viewLine)
    {
        if (viewLine < 0 || viewLine >= Rows.Count)
        {
            return (viewLine, viewLine);
        }

        if (Rows[viewLine].MovedPartnerViewLine is not int)
        {
            return (viewLine, viewLine);
        }

        // Scan upward while the previous row's partner is exactly one before the current one's.
        var start = viewLine;
        // A block only grows while the partner numbers stay consecutive. For example, partners 10,
        // 11, 12 form one block, but 10, 11, 15 stop after 11.
        while (start > 0 &&
               Rows[start - 1].MovedPartnerViewLine is int prevPartner &&
               Rows[start].MovedPartnerViewLine is int curPartner &&
               prevPartner == curPartner - 1)
        {
            start--;
        }

        // Scan downward with the same logic.
        var end = viewLine;
        while (end < Rows.Count - 1 &&
               Rows[end + 1].MovedPartnerViewLine is int nextPartner &&
               Rows[end].MovedPartnerViewLine is int curPartner2 &&
               nextPartner == curPartner2 + 1)
        {
            end++;
        }

        return (start, end);
    }

    /// <summary>
    /// Moved pairs are only computed by the constructors. Later edits, undo and redo leave
    /// MovedPartnerViewLine as it was.
    /// </summary>
    private void DetectMovedPartners()
    {
        foreach (var row in Rows)
        {
            row.MovedPartnerViewLine = null;
        }

        if (Rows.Count == 0)
        {
            return;
        }

        var removedRuns = new List<(int Start, int Count)>();
        var addedRuns = new List<(int Start, int Count)>();
        var i = 0;
        while (i < Rows.Count)
        {
            if (Rows[i].Kind == DiffEditRowKind.Removed)
            {
                var rs = i;
                while (i < Rows.Count && Rows[i].Kind == DiffEditRowKind.Removed)
                {
                    i++;
                }

                removedRuns.Add((rs, i - rs));
            }
            else if (Rows[i].Kind == DiffEditRowKind.Added)
            {
                var s = i;
                while (i < Rows.Count && Rows[i].Kind == DiffEditRowKind.Added)
                {
                    i++;
                }

                addedRuns.Add((s, i - s));
            }
            else
            {
                i++;
            }
        }

        var matchedRemoved = new bool[Rows.Count];
        var matchedAdded = new bool[Rows.Count];

        // Longer runs are tried first. A removed run needs at least two rows, an added run of the
        // same length, and identical text line by line. The first such match wins, and each row
        // joins at most one pair.
        foreach (var rem in removedRuns.OrderByDescending(r => r.Count))
        {
            var (rs, rc) = rem;
            if (rc < 2 ||
                Enumerable.Range(rs, rc).Any(k => matchedRemoved[k]))
            {
                continue;
            }

            foreach (var add in addedRuns.OrderByDescending(r => r.Count))
            {
                var (aStart, aCount) = add;
                if (aCount != rc || aCount < 2 ||
                    Enumerable.Range(aStart, aCount).Any(k => matchedAdded[k]))
                {
                    continue;
                }

                // Check content: all lines must be identical between removed and added.
                var match = true;
                for (var k = 0; k < rc; k++)
                {
                    var lt = GetText(DiffEditSide.Left, Rows[rs + k]);
                    var rt = GetText(DiffEditSide.Right, Rows[aStart + k]);
                    if (lt != rt)
                    {
                        match = false;
                        break;
                    }
                }

                if (!match)
                {
                    continue;
                }

                for (var k = 0; k < rc; k++)
                {
                    matchedRemoved[rs + k] = true;
                    matchedAdded[aStart + k] = true;
                    // Partners are stored as row positions, not document indices. Inserting or
                    // removing rows above them shifts what those positions point at.
                    Rows[rs + k].MovedPartnerViewLine = aStart + k;
                    Rows[aStart + k].MovedPartnerViewLine = rs + k;
                }

                break;
            }
        }
    }

    /// <summary>
    /// Builds a session row-by-row from the full-file text of each side (NOT a diff document),
    /// pairing line i with line i whenever both sides have one: pairs with equal text become
    /// context, pairs with different text become modified, unmatched ones added/removed.
    /// </summary>
    public static DiffEditSession CreateFromAlignedRows(string[] leftTexts, string[] rightTexts)
    {
        var rowCount = Math.Max(leftTexts.Length, rightTexts.Length);
        var leftLines = new List<string>();
        var rightLines = new List<string>();
        var rows = new List<DiffEditRow>();
        for (var i = 0; i < rowCount; i++)
        {
            var left = i < leftTexts.Length ? leftTexts[i] : null;
            var right = i < rightTexts.Length ? rightTexts[i] : null;
            int? leftIndex = null, rightIndex = null;
            if (left is not null)
            {
                leftIndex = leftLines.Count;
                leftLines.Add(left);
            }

            if (right is not null)
            {
                rightIndex = rightLines.Count;
                rightLines.Add(right);
            }

            // These are the same kind rules as RefreshKind, except the text comparison here uses
            // ==, which is also ordinal for strings.
            var kind = left is null && right is null ? DiffEditRowKind.Context
                : left is null ? DiffEditRowKind.Added
                : right is null ? DiffEditRowKind.Removed
                : left == right ? DiffEditRowKind.Context
                : DiffEditRowKind.Modified;
            rows.Add(new DiffEditRow { Kind = kind, LeftIndex = leftIndex, RightIndex = rightIndex });
        }

        // The lines are joined with '\n', and the private constructor starts both ending maps
        // empty, so no original endings are known.
        var leftDoc = new EditableDocument(string.Join('\n', leftLines));
        var rightDoc = new EditableDocument(string.Join('\n', rightLines));
        return new DiffEditSession(leftDoc, rightDoc, rows);
    }

    /// <summary>
    /// Builds a mirror session aligned by ROW (row i ↔ row i in both panes): both sides start
    /// with the same texts, and the given row kinds are applied on top.
    /// </summary>
    public static DiffEditSession CreateFromMirrorRows(
        IReadOnlyList<string> texts,
        IReadOnlyList<DiffEditRowKind> rowKinds)
    {
        var rowCount = texts.Count;
        var leftTexts = new string[rowCount];
        var rightTexts = new string[rowCount];
        for (var i = 0; i < rowCount; i++)
        {
            leftTexts[i] = texts[i];
            rightTexts[i] = texts[i];
        }

        var session = CreateFromAlignedRows(leftTexts, rightTexts);

        // Preserve the given kinds.
        for (var i = 0; i < rowCount && i < rowKinds.Count; i++)
        {
            session.Rows[i].Kind = rowKinds[i];
        }

        return session;
    }

    /// <summary>Row-by-row session over an EXISTING left document — Left keeps its
    /// EditableDocument; Right starts empty, and every row i carries Left line i only.</summary>
    public static DiffEditSession CreateFromExistingLeftDocument(EditableDocument left)
    {
        var rows = new List<DiffEditRow>(left.LineCount);
        for (var i = 0; i < left.LineCount; i++)
        {
            rows.Add(new DiffEditRow { Kind = DiffEditRowKind.Context, LeftIndex = i, RightIndex = null });
        }

        // No kinds are refreshed here, so every row stays Context even though the right side is
        // empty.
        return new DiffEditSession(left, new EditableDocument(string.Empty), rows);
    }

    private DiffEditSession(EditableDocument left, EditableDocument right, List<DiffEditRow> rows)
    {
        Left = left;
        Right = right;
        LeftLineEols  = new FileLineEolMap();
        RightLineEols = new FileLineEolMap();
        foreach (var row in rows)
        {
            Rows.Add(row);
        }

        DetectMovedPartners();
    }

    private FileLineEolMap LineEols(DiffEditSide side) => side == DiffEditSide.Left ? LeftLineEols : RightLineEols;

    /// <summary>Rebuilds <see cref="Rows"/> as the index over <see cref="Left"/>.
    /// Every Left line i becomes Context row i with Right=null; the undo history
    /// is optionally cleared.</summary>
    public void RebuildLeftIdentityRows(bool clearHistory = false)
    {
        // This rebuilds only the row index. Unless clearHistory is set, undo entries recorded
        // against the old rows stay on the stacks.
        Rows.Clear();
        var n = Left.LineCount;
        for (var i = 0; i < n; i++)
        {
            Rows.Add(new DiffEditRow
            {
                Kind = DiffEditRowKind.Context,
                LeftIndex = i,
                RightIndex = null,
            });
        }

        if (clearHistory)
        {
            _undo.Clear();
            _redo.Clear();
        }

        RaiseChanged();
    }

    // ---- Document mutations (lock-step helpers) ----

    private void ReplaceDocumentLine(DiffEditSide side, int index, string text)
    {
        var doc = Document(side);
        doc.ApplyWithoutRecording(() => doc.ReplaceLine(index, text));
    }

    private void InsertDocumentLines(DiffEditSide side, int index, IReadOnlyList<string> lines, IReadOnlyList<LineEndingKind?>? kinds = null)
    {
        var doc = Document(side);
        doc.ApplyWithoutRecording(() => doc.InsertLines(index, lines));

        var map = LineEols(side);
        for (var k = 0; k < lines.Count; k++)
        {
            // A missing or short kinds list gives the new line a null ending, meaning no recorded
            // original ending.
            var kind = kinds is null || k >= kinds.Count ? (LineEndingKind?)null : kinds[k];
            map.InsertAt(index + k, kind);
        }
    }

    private LineEndingKind?[] RemoveDocumentLines(DiffEditSide side, int index, int count)
    {
        var map = LineEols(side);

        // Remember the removed line endings so an undo can restore them.
        var removedEols = new LineEndingKind?[count];
        for (var k = 0; k < count; k++)
        {
            // The endings are read before the document and map drop the lines, because afterwards
            // those positions belong to other lines.
            removedEols[k] = map.TryGet(index + k);
        }

        var doc = Document(side);
        doc.ApplyWithoutRecording(() => doc.RemoveLines(index, count));
        map.RemoveRange(index, count);
        return removedEols;
    }

    // ---- Construction from a diff document (two-column alignment) ----

    private static List<DiffEditRow> BuildAlignment(
        IReadOnlyList<string> leftLines,
        IReadOnlyList<string> rightLines,
        DiffDocument? document,
        bool pairChangedLines)
    {
        var rows = new List<DiffEditRow>();
        var file = document?.Files.FirstOrDefault();
        if (file is null || file.Hunks.Length == 0)
        {
            // Without a diff, lines are paired purely by position. The longer side's tail gets
            // rows with a null index on the other side.
            PairRun(rows, leftLines, rightLines, 0, 0, Math.Max(leftLines.Count, rightLines.Count));
            return rows;
        }

        var leftPos = 0;
        var rightPos = 0;
        foreach (var hunk in file.Hunks)
        {
            // Hunk starts are 1-based, so subtracting one gives a 0-based line index. A start of
            // 0, as for an empty side, is clamped to 0. For example, "-5 +7" gives oldStart 4 and
            // newStart 6.
            var oldStart = Math.Max(0, hunk.OldStart - 1);
            var newStart = Math.Max(0, hunk.NewStart - 1);

            // Lines before the hunk are paired through as context, so alignment stays intact.
            var gap = Math.Min(oldStart - leftPos, newStart - rightPos);
            if (gap > 0)
            {
                PairRun(rows, leftLines, rightLines, leftPos, rightPos, gap);
                leftPos += gap;
                rightPos += gap;
            }

            var leftLine = oldStart;
            var rightLine = newStart;
            // The first removed row of the current run that has no right line yet: added lines
            // pair with removed ones row by row (modified rows) when pairChangedLines is set.
            var pairAt = -1;
            foreach (var line in hunk.Lines)
            {
                // The no-newline marker is not a line of either file, so it advances neither
                // cursor.
                if (line.Kind == DiffLineKind.NoNewline)
                {
                    continue;
                }

                // A hunk whose recorded counts don't match the files can run past
                // both ends; stop there.
                if (leftLine >= leftLines.Count && rightLine >= rightLines.Count)
                {
                    break;
                }

                switch (line.Kind)
                {
                    case DiffLineKind.Context:
                        // A line outside either file is skipped without advancing either cursor.
                        // The row list then only ever holds valid indices.
                        if (leftLine < 0 || leftLine >= leftLines.Count || rightLine < 0 || rightLine >= rightLines.Count)
                        {
                            continue;
                        }

                        pairAt = -1;
                        rows.Add(new DiffEditRow { Kind = DiffEditRowKind.Context, LeftIndex = leftLine++, RightIndex = rightLine++ });
                        break;

                    case DiffLineKind.Removed:
                        if (leftLine < 0 || leftLine >= leftLines.Count)
                        {
                            continue;
                        }

                        if (pairAt < 0 || pairAt >= rows.Count || rows[pairAt].RightIndex is not null)
                        {
                            pairAt = rows.Count;
                        }

                        rows.Add(new DiffEditRow { Kind = DiffEditRowKind.Removed, LeftIndex = leftLine++ });
                        break;

                    case DiffLineKind.Added:
                        if (rightLine < 0 || rightLine >= rightLines.Count)
                        {
                            continue;
                        }

                        if (pairChangedLines && pairAt >= 0 && pairAt < rows.Count && rows[pairAt].RightIndex is null)
                        {
                            rows[pairAt++].RightIndex = rightLine++;
                            break;
                        }

                        rows.Add(new DiffEditRow { Kind = DiffEditRowKind.Added, RightIndex = rightLine++ });
                        break;
                }
            }

            // The cursors carry over to the next hunk's gap. Clamping keeps them non-negative.
            leftPos = Math.Max(0, leftLine);
            rightPos = Math.Max(0, rightLine);
        }

        leftPos = Math.Max(0, leftPos);
        rightPos = Math.Max(0, rightPos);

        // A trailing context run covers the lines both files still have; any
        // longer tail is appended as removed / added rows so no line is lost.
        var trailing = Math.Min(
            Math.Max(0, leftLines.Count - leftPos),
            Math.Max(0, rightLines.Count - rightPos));
        if (trailing > 0)
        {
            PairRun(rows, leftLines, rightLines, leftPos, rightPos, trailing);
            leftPos += trailing;
            rightPos += trailing;
        }

        // Lines left over on only one side become removed or added rows, so every document line is
        // covered by exactly one row.
        while (leftPos < leftLines.Count)
        {
            rows.Add(new DiffEditRow { Kind = DiffEditRowKind.Removed, LeftIndex = leftPos++ });
        }

        while (rightPos < rightLines.Count)
        {
            rows.Add(new DiffEditRow { Kind = DiffEditRowKind.Added, RightIndex = rightPos++ });
        }

        return rows;
    }

    private static void PairRun(List<DiffEditRow> rows, IReadOnlyList<string> leftLines, IReadOnlyList<string> rightLines, int leftStart, int rightStart, int count)
    {
        for (var i = 0; i < count; i++)
        {
            var leftIndex = leftStart + i;
            var rightIndex = rightStart + i;
            int? left = leftIndex >= 0 && leftIndex < leftLines.Count ? leftIndex : null;
            int? right = rightIndex >= 0 && rightIndex < rightLines.Count ? rightIndex : null;
            rows.Add(new DiffEditRow { Kind = DiffEditRowKind.Context, LeftIndex = left, RightIndex = right });
        }
    }
}
