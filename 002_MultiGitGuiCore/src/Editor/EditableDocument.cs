/*
 * Holds a text as a list of lines and keeps a bounded undo and redo history of line edits. Each
 * public edit changes the lines directly, then calls Push, which records an EditCommand unless
 * recording is off, caps the undo stack, clears redo, marks the document dirty and raises Changed.
 * Undo and Redo pop a command, replay it backward or forward through Apply, and move it to the
 * other stack. ToText joins the lines with the requested line ending.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using MultiGitGui.Core.Text;

namespace MultiGitGui.Core.Editor;

/// <summary>
/// Line-oriented document model with a bounded undo/redo stack. Text is exchanged
/// as lines; the requested line ending and the trailing-newline state are applied on output.
/// </summary>
public sealed class EditableDocument
{
    public const int MaxUndoDepth = 1000;

    private enum EditKind
    {
        Insert,
        Remove,
        Replace
    }

    /// <summary>
    /// OldLines are the lines found at Index before the edit and NewLines the lines left there
    /// after it; Insert has no OldLines and Remove has no NewLines, so Apply can reverse any edit
    /// from these two lists alone.
    /// </summary>
    private sealed record EditCommand(
        EditKind Kind,
        int Index,
        IReadOnlyList<string> OldLines,
        IReadOnlyList<string> NewLines);

    private readonly List<string> _lines;
    private readonly Stack<EditCommand> _undo = new();
    private readonly Stack<EditCommand> _redo = new();
    /// <summary>
    /// Set only by the constructor and ReplaceAll; line edits and undo or redo leave it unchanged.
    /// </summary>
    private bool _endsWithNewline;
    private bool _recordUndo = true;

    public EditableDocument(string text)
    {
        _lines = [.. LineSplitter.Split(text)];
        _endsWithNewline = LineSplitter.EndsWithNewline(text);
    }

    public bool IsDirty { get; private set; }

    public int LineCount => _lines.Count;

    public bool EndsWithNewline => _endsWithNewline;

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    public event EventHandler? Changed;

    public string GetLine(int index) => _lines[index];

    public IReadOnlyList<string> Lines => _lines;

    public void ReplaceLine(int index, string newText)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _lines.Count);
        string[] parts = [.. LineSplitter.Split(newText)];
        if (parts.Length == 0)
        {
            // Keeps a replacement by an empty string as one empty line, so the line count does not
            // drop.
            parts = [string.Empty];
        }

        if (parts.Length == 1)
        {
            // An ordinal match returns before Push, so nothing is recorded, IsDirty is not set and
            // Changed is not raised.
            if (string.Equals(_lines[index], parts[0], StringComparison.Ordinal))
            {
                return;
            }

            string oldText = _lines[index];
            _lines[index] = parts[0];
            Push(new EditCommand(EditKind.Replace, index, [oldText], [parts[0]]));
            return;
        }

        // Text with line breaks splits one line into several: replacing "ab" at index 2 with
        // "a\nb" removes one line and inserts two, and undo removes those two and puts "ab" back.
        string single = _lines[index];
        _lines.RemoveAt(index);
        _lines.InsertRange(index, parts);
        Push(new EditCommand(EditKind.Replace, index, [single], parts));
    }

    public void InsertLines(int index, IReadOnlyList<string> lines)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(index, _lines.Count);
        if (lines.Count == 0)
        {
            return;
        }

        _lines.InsertRange(index, lines);
        // The lines are copied into the command, so later changes to the caller's list do not
        // alter the history.
        Push(new EditCommand(EditKind.Insert, index, [], [.. lines]));
    }

    public void RemoveLines(int index, int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(index + count, _lines.Count);
        if (count == 0)
        {
            return;
        }

        string[] removed = [.. _lines.GetRange(index, count)];
        _lines.RemoveRange(index, count);
        Push(new EditCommand(EditKind.Remove, index, removed, []));
    }

    /// <summary>Replaces <paramref name="count"/> lines at <paramref name="index"/> with <paramref name="newLines"/>.</summary>
    public void ReplaceLines(int index, int count, IReadOnlyList<string> newLines)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(index + count, _lines.Count);
        string[] old = [.. _lines.GetRange(index, count)];
        // Skips the edit, and the undo entry, when the range already holds the same strings in the
        // same order.
        if (old.SequenceEqual(newLines))
        {
            return;
        }

        _lines.RemoveRange(index, count);
        _lines.InsertRange(index, newLines);
        Push(new EditCommand(EditKind.Replace, index, old, [.. newLines]));
    }

    /// <summary>Replaces the entire document content as a single undoable edit.</summary>
    public void ReplaceAll(string text)
    {
        ImmutableArray<string> parts = LineSplitter.Split(text);
        bool ends = LineSplitter.EndsWithNewline(text);
        if (_lines.SequenceEqual(parts) && _endsWithNewline == ends)
        {
            return;
        }

        string[] old = [.. _lines];
        _lines.Clear();
        _lines.AddRange(parts);
        _endsWithNewline = ends;
        // Recorded as a Replace of every old line from index 0, so undo removes all new lines and
        // restores the old ones in one step.
        Push(new EditCommand(EditKind.Replace, 0, old, parts));
    }

    public bool Undo()
    {
        if (_undo.Count == 0)
        {
            return false;
        }

        EditCommand command = _undo.Pop();
        // The command moves to the redo stack only after it is applied, so Redo replays it
        // forward.
        Apply(command, forward: false);
        _redo.Push(command);
        return true;
    }

    public bool Redo()
    {
        if (_redo.Count == 0)
        {
            return false;
        }

        EditCommand command = _redo.Pop();
        Apply(command, forward: true);
        _undo.Push(command);
        return true;
    }

    /// <summary>Runs <paramref name="action"/> without recording undo entries.</summary>
    public void ApplyWithoutRecording(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Restoring the earlier value, not true, keeps an outer call's setting when calls are
        // nested; the finally block restores it even if the action throws.
        bool previous = _recordUndo;
        _recordUndo = false;
        try
        {
            action();
        }
        finally
        {
            _recordUndo = previous;
        }
    }

    /// <summary>
    /// Any later edit, undo or redo sets IsDirty again, even one that brings back the saved text.
    /// </summary>
    public void MarkSaved() => IsDirty = false;

    /// <summary>The full text, joined with <paramref name="eol"/> and keeping the original trailing-newline state.</summary>
    public string ToText(string eol)
    {
        StringBuilder builder = new();
        for (int i = 0; i < _lines.Count; i++)
        {
            if (i > 0)
            {
                builder.Append(eol);
            }

            builder.Append(_lines[i]);
        }

        // An empty last line already produces the final line ending through the join, so no extra
        // one is added; with endsWithNewline set, lines "a","b" and eol "\n" give "a\nb\n", and
        // lines "a","" give "a\n".
        if (_endsWithNewline && _lines.Count > 0 && _lines[^1].Length > 0)
        {
            builder.Append(eol);
        }

        return builder.ToString();
    }

    private void Push(EditCommand command)
    {
        if (_recordUndo)
        {
            _undo.Push(command);
            if (_undo.Count > MaxUndoDepth)
            {
                // With 1000 entries held, the next push makes 1001, so the oldest entry is dropped
                // to return to 1000.
                _undo.PopFromBottom();
            }

            // A recorded edit clears the redo history. An edit made while recording is off is
            // undone by its owner's own history, so the redo history stays for that owner.
            _redo.Clear();
        }

        // Set even when recording is off, because the lines still changed.
        IsDirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Apply(EditCommand command, bool forward)
    {
        switch (command.Kind)
        {
            case EditKind.Insert:
                if (forward)
                {
                    _lines.InsertRange(command.Index, command.NewLines);
                }
                else
                {
                    _lines.RemoveRange(command.Index, command.NewLines.Count);
                }

                break;
            case EditKind.Remove:
                if (forward)
                {
                    _lines.RemoveRange(command.Index, command.OldLines.Count);
                }
                else
                {
                    _lines.InsertRange(command.Index, command.OldLines);
                }

                break;
            case EditKind.Replace:
                if (forward)
                {
                    ApplyReplace(command.Index, command.OldLines.Count, command.NewLines);
                }
                else
                {
                    // Undo swaps the roles: it removes the NewLines.Count lines the edit inserted
                    // and puts OldLines back at the same index.
                    ApplyReplace(command.Index, command.NewLines.Count, command.OldLines);
                }

                break;
        }

        IsDirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyReplace(int index, int oldCount, IReadOnlyList<string> newLines)
    {
        _lines.RemoveRange(index, oldCount);
        _lines.InsertRange(index, newLines);
    }
}

internal static class StackExtensions
{
    /// <summary>Drops the oldest entry, preserving newest-first order.</summary>
    public static void PopFromBottom<T>(this Stack<T> stack)
    {
        // Enumerating a stack yields newest first; reversing puts the oldest at index 0, and
        // pushing from index 1 upward skips it and leaves the newest on top again.
        T[] items = [.. stack];
        Array.Reverse(items);
        stack.Clear();
        for (int i = 1; i < items.Length; i++)
        {
            stack.Push(items[i]);
        }
    }
}
