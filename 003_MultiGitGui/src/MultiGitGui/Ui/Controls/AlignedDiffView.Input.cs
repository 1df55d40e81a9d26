using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Controls;
using MultiGitGui.Core.Editor;
using MultiGitGui.Ui.Input;

namespace MultiGitGui.Ui.Controls;

public sealed partial class AlignedDiffView
{
    private enum DragMode { None, Body, Gutter }

    private DragMode _dragMode;

    /// <summary>The view line under the pointer, or null when the pointer is outside the rows.</summary>
    public int? HoverViewLine { get; private set; }

    public event EventHandler? HoverViewLineChanged;

    /// <summary>Raised on a right-click with the view line under it, before the context menu opens.</summary>
    public event EventHandler<int>? ContextMenuPrepareRequested;

    private void SetHoverViewLine(int? viewLine)
    {
        if (HoverViewLine == viewLine)
            return;
        HoverViewLine = viewLine;
        InvalidateVisual();
        if (OppositePane is { } other && !ReferenceEquals(other, this))
            other.InvalidateVisual();
        HoverViewLineChanged?.Invoke(this, EventArgs.Empty);
    }

    private int? ViewLineAt(Point point)
    {
        var map = WrapMap;
        if (Session is null || point.Y < 0 || point.Y + ScrollY >= map.TotalScreenLines * RowHeight)
            return null;
        return map.Get(map.ScreenLineFromY(point.Y, ScrollY)).ViewLine;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Session is null || Selection is not { } selection)
            return;

        var point = e.GetCurrentPoint(this);
        var position = HitTestPoint(point.Position);
        if (point.Properties.IsRightButtonPressed)
        {
            // A right-click outside the selection moves the caret there, so the menu acts on the
            // clicked line; inside it the selection is kept for Copy and Cut.
            if (selection.Side != Side || !selection.CoversViewLine(position.ViewLine))
                selection.PressBody(Side, position, false);
            ContextMenuPrepareRequested?.Invoke(this, position.ViewLine);
            return;
        }

        if (!point.Properties.IsLeftButtonPressed)
            return;

        Focus();
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (AlignedDiffHitTest.IsGutter(point.Position.X, GutterWidth))
        {
            selection.PressGutter(Side, position.ViewLine, shift);
            _dragMode = DragMode.Gutter;
        }
        else if (e.ClickCount == 2)
        {
            selection.SelectWord(Side, position);
            _dragMode = DragMode.None;
        }
        else if (e.ClickCount >= 3)
        {
            selection.SelectWholeViewLine(Side, position.ViewLine);
            _dragMode = DragMode.None;
        }
        else
        {
            selection.PressBody(Side, position, shift);
            _dragMode = DragMode.Body;
        }

        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var point = e.GetPosition(this);
        SetHoverViewLine(ViewLineAt(point));
        if (_dragMode == DragMode.None || Selection is not { } selection || !ReferenceEquals(e.Pointer.Captured, this))
            return;

        // Dragging at or past an edge scrolls toward it, faster the further out the pointer is.
        var stepY = AlignedDiffHitTest.DragAutoScrollStep(point.Y, Bounds.Height,
            AlignedDiffHitTest.DragAutoScrollEdge, AlignedDiffHitTest.DragAutoScrollMaxStep);
        if (stepY != 0) SetScrollY(ScrollY + stepY);
        if (!WrapLines && _dragMode == DragMode.Body)
        {
            var stepX = AlignedDiffHitTest.DragAutoScrollStep(point.X - GutterWidth, Bounds.Width - GutterWidth,
                AlignedDiffHitTest.DragAutoScrollEdge, AlignedDiffHitTest.DragAutoScrollMaxStep);
            if (stepX != 0) SetScrollX(ScrollX + stepX);
        }

        var position = HitTestPoint(point);
        if (_dragMode == DragMode.Gutter)
            selection.PressGutter(Side, position.ViewLine, true);
        else
            selection.DragTo(position);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_dragMode == DragMode.None)
            return;
        _dragMode = DragMode.None;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        SetHoverViewLine(null);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Shift+wheel is left to the host, which turns it into a horizontal scroll of its own.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            return;
        if (e.Delta.Y != 0)
        {
            SetScrollY(ScrollY - e.Delta.Y * RowHeight * 3);
            e.Handled = true;
        }

        if (e.Delta.X != 0 && !WrapLines)
        {
            SetScrollX(ScrollX - e.Delta.X * Paint.CharWidth * 4);
            e.Handled = true;
        }
    }

    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        InvalidateVisual();
    }

    protected override void OnLostFocus(FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);
        InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || Session is not { } session || Selection is not { } selection)
            return;

        var command = PlatformCommandModifier.HasCommandModifier(e.KeyModifiers);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        e.Handled = true;
        switch (e.Key)
        {
            case Key.C when command:
                CopySelection();
                return;
            case Key.X when command:
                CutSelection();
                return;
            case Key.V when command:
                PasteFromClipboard();
                return;
            case Key.A when command:
                SelectAll(selection, session);
                return;
            case Key.Z when command && !IsReadOnly:
                if (shift) session.Redo(); else session.Undo();
                return;
            case Key.Y when command && !IsReadOnly:
                session.Redo();
                return;
        }

        // Keys below act on the caret, which needs the selection to be on this pane's side.
        if (selection.Side != Side)
        {
            e.Handled = false;
            return;
        }

        var caret = selection.Caret;
        var text = caret.ViewLine < session.Rows.Count ? session.GetText(Side, session.Rows[caret.ViewLine]) ?? string.Empty : string.Empty;
        var pageRows = Math.Max(1, (int)(Bounds.Height / RowHeight) - 1);
        ViewPosition? target = e.Key switch
        {
            Key.Left when caret.Column > 0 => caret with { Column = DisplayColumns.PreviousCodePointIndex(text, caret.Column) },
            Key.Left => session.FindFileLine(Side, caret.ViewLine, -1) is int up
                ? new ViewPosition(up, session.GetText(Side, session.Rows[up])!.Length)
                : null,
            Key.Right when caret.Column < text.Length => caret with { Column = DisplayColumns.NextCodePointIndex(text, caret.Column) },
            Key.Right => session.FindFileLine(Side, caret.ViewLine, 1) is int down ? new ViewPosition(down, 0) : null,
            Key.Up => caret with { ViewLine = caret.ViewLine - 1 },
            Key.Down => caret with { ViewLine = caret.ViewLine + 1 },
            Key.PageUp => caret with { ViewLine = caret.ViewLine - pageRows },
            Key.PageDown => caret with { ViewLine = caret.ViewLine + pageRows },
            Key.Home when command => new ViewPosition(0, 0),
            Key.End when command => new ViewPosition(int.MaxValue, int.MaxValue),
            Key.Home => caret with { Column = 0 },
            Key.End => caret with { Column = text.Length },
            _ => null,
        };
        if (target is { } position)
        {
            // AlignedSelection clamps the line and column into the document.
            selection.PressBody(Side, position, shift);
            RevealCaret();
            return;
        }

        if (IsReadOnly)
        {
            e.Handled = false;
            return;
        }

        var editor = Editor(session, selection);
        switch (e.Key)
        {
            case Key.Back:
                editor.DeleteBackward();
                break;
            case Key.Delete:
                editor.DeleteForward();
                break;
            case Key.Enter:
                editor.InsertNewLine();
                break;
            case Key.Tab when e.KeyModifiers == KeyModifiers.None:
                editor.InsertText("\t");
                break;
            default:
                e.Handled = false;
                return;
        }

        RevealCaret();
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        if (e.Handled || IsReadOnly || Session is not { } session || Selection is not { } selection
            || selection.Side != Side || string.IsNullOrEmpty(e.Text) || e.Text.All(char.IsControl))
            return;
        Editor(session, selection).InsertText(e.Text);
        RevealCaret();
        e.Handled = true;
    }

    private void RevealCaret()
    {
        if (Selection is { } selection && selection.Side == Side)
            ScrollIntoView(selection.Caret.ViewLine, selection.Caret.Column);
    }

    private void SelectAll(AlignedSelection selection, DiffEditSession session)
    {
        if (session.Rows.Count == 0)
            return;
        selection.PressBody(Side, new ViewPosition(0, 0), false);
        selection.PressBody(Side, new ViewPosition(session.Rows.Count - 1, int.MaxValue), true);
    }

    /// <summary>Copies the selected text to <see cref="CopyTextAsync"/> or the clipboard.</summary>
    public void CopySelection()
    {
        var text = Selection?.GetSelectedText(Environment.NewLine);
        if (!string.IsNullOrEmpty(text))
            _ = WriteClipboardAsync(text);
    }

    /// <summary>Copies the selection and, when this pane is editable and holds it, deletes it.</summary>
    public void CutSelection()
    {
        if (IsReadOnly || Session is not { } session || Selection is not { } selection || selection.Side != Side)
        {
            CopySelection();
            return;
        }

        var text = selection.GetSelectedText(Environment.NewLine);
        if (string.IsNullOrEmpty(text))
            return;
        var editor = Editor(session, selection);
        if (selection.HasTextSpan)
            editor.DeleteForward();
        else
            editor.DeleteBlockIfNoSpan();
        _ = WriteClipboardAsync(text);
        RevealCaret();
    }

    /// <summary>Inserts the clipboard's text at the caret of an editable pane.</summary>
    public void PasteFromClipboard() => _ = PasteAsync();

    private async Task PasteAsync()
    {
        if (IsReadOnly || Selection is not { } selection || selection.Side != Side
            || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
            return;
        var text = await clipboard.TryGetTextAsync();
        // The session or selection may have been replaced while the clipboard was read.
        if (string.IsNullOrEmpty(text) || Session is not { } session || !ReferenceEquals(Selection, selection))
            return;
        Editor(session, selection).InsertText(text);
        RevealCaret();
    }

    /// <summary>
    /// An editor over the selection. An undo can leave the caret or origin past the end of the
    /// document; such a selection collapses to the clamped caret first, since the editor expects
    /// positions inside the text.
    /// </summary>
    private AlignedEditor Editor(DiffEditSession session, AlignedSelection selection)
    {
        bool Outside(ViewPosition p) => p.ViewLine >= session.Rows.Count
            || p.Column > (session.GetText(Side, session.Rows[p.ViewLine])?.Length ?? 0);
        if (Outside(selection.Caret) || Outside(selection.Origin))
            selection.PressBody(Side, selection.Caret, false);
        return new AlignedEditor(session, selection);
    }

    private async Task WriteClipboardAsync(string text)
    {
        if (CopyTextAsync is { } copy)
            await copy(text);
        else if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(text);
    }
}
