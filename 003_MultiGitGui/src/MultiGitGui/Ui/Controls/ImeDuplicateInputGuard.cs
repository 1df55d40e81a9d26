/*
 * Drops a doubled text commit that arrives right after a Shift press in any TextBox that has the
 * attached IsEnabled flag set. A tunnelling Shift key-down arms a per-box state object. Within the
 * next 500 ms, the state decides for each text input whether to pass it, replace a text made of
 * two identical halves with one half, or suppress later pieces that repeat an earlier commit of
 * two or more characters. Losing focus resets the state, and clearing the flag detaches the
 * handlers and drops the state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Runtime.CompilerServices;

namespace MultiGitGui.Ui.Controls;

public static class ImeDuplicateInputGuard
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>(
            "IsEnabled",
            typeof(ImeDuplicateInputGuard));

    /// <summary>
    /// Holds per-box state without keeping the TextBox alive. An entry exists exactly while the
    /// handlers are attached.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, ImeDuplicateInputGuardState> States = new();

    static ImeDuplicateInputGuard()
    {
        IsEnabledProperty.Changed.AddClassHandler<TextBox>(static (textBox, _) => UpdateHandlers(textBox));
    }

    public static bool GetIsEnabled(AvaloniaObject element) =>
        element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(AvaloniaObject element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    private static void UpdateHandlers(TextBox textBox)
    {
        if (GetIsEnabled(textBox))
        {
            // An existing entry means the handlers are already attached, so setting true again
            // must not add them twice.
            if (States.TryGetValue(textBox, out _))
                return;

            States.Add(textBox, new ImeDuplicateInputGuardState());
            // Tunnel routing lets the guard inspect and rewrite input before the TextBox itself
            // inserts it.
            textBox.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
            textBox.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel, handledEventsToo: false);
            textBox.LostFocus += OnLostFocus;
            return;
        }

        textBox.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        textBox.RemoveHandler(InputElement.TextInputEvent, OnTextInput);
        textBox.LostFocus -= OnLostFocus;
        States.Remove(textBox);
    }

    private static void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is TextBox textBox
            && e.Key is Key.LeftShift or Key.RightShift
            && States.TryGetValue(textBox, out var state))
        {
            // Every Shift press restarts the window and discards any pending expected duplicate.
            state.Arm(Environment.TickCount64);
        }
    }

    private static void OnTextInput(object? sender, TextInputEventArgs e)
    {
        if (e.Handled
            || sender is not TextBox textBox
            || e.Text is not { Length: > 0 } text
            || !States.TryGetValue(textBox, out var state))
        {
            return;
        }

        // Suppress stops the box from inserting the text. Replace rewrites the event text in place
        // before the box sees it.
        var decision = state.Process(text, Environment.TickCount64);
        switch (decision.Action)
        {
            case ImeInputAction.Suppress:
                e.Handled = true;
                break;
            case ImeInputAction.Replace:
                e.Text = decision.Text;
                break;
        }
    }

    private static void OnLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox && States.TryGetValue(textBox, out var state))
            state.Reset();
    }
}

internal sealed class ImeDuplicateInputGuardState
{
    /// <summary>
    /// Both windows use this limit: the one from the Shift press and the one between duplicate
    /// pieces.
    /// </summary>
    internal const long DuplicateWindowMilliseconds = 500;

    private long? _shiftTimestamp;
    /// <summary>
    /// The first multi-character commit after Shift, whose repeat is expected to arrive in pieces.
    /// </summary>
    private string? _expectedDuplicate;
    /// <summary>
    /// How many characters of the expected duplicate have been matched and suppressed so far.
    /// </summary>
    private int _duplicateOffset;
    private long _lastInputTimestamp;

    internal void Arm(long timestamp)
    {
        _shiftTimestamp = timestamp;
        _expectedDuplicate = null;
        _duplicateOffset = 0;
        _lastInputTimestamp = 0;
    }

    internal ImeInputDecision Process(string text, long timestamp)
    {
        // Example: with Shift at 1000 and input at 1600, the gap of 600 exceeds 500, so the input
        // passes and the state resets.
        if (_shiftTimestamp is not { } shiftTimestamp || !IsWithinWindow(shiftTimestamp, timestamp))
        {
            Reset();
            return new ImeInputDecision(ImeInputAction.Pass, null);
        }

        if (_expectedDuplicate is not null)
        {
            // Example: "ab" at 1100 passes and becomes expected. Then "a" at 1200 matches offset 0
            // and is suppressed. "b" at 1300 brings the offset to 2, which equals the length, so
            // it is suppressed and the state resets.
            if (!IsWithinWindow(_lastInputTimestamp, timestamp) || !MatchesExpectedDuplicate(text))
            {
                Reset();
                return new ImeInputDecision(ImeInputAction.Pass, null);
            }

            _duplicateOffset += text.Length;
            _lastInputTimestamp = timestamp;
            if (_duplicateOffset == _expectedDuplicate.Length)
                Reset();

            return new ImeInputDecision(ImeInputAction.Suppress, null);
        }

        if (TryGetRepeatedHalf(text, out var half))
        {
            Reset();
            return new ImeInputDecision(ImeInputAction.Replace, half);
        }

        // A single character cannot be checked for a repeat, so it passes and ends the armed
        // state.
        if (text.Length < 2)
        {
            Reset();
            return new ImeInputDecision(ImeInputAction.Pass, null);
        }

        _expectedDuplicate = text;
        _duplicateOffset = 0;
        _lastInputTimestamp = timestamp;
        return new ImeInputDecision(ImeInputAction.Pass, null);
    }

    internal void Reset()
    {
        _shiftTimestamp = null;
        _expectedDuplicate = null;
        _duplicateOffset = 0;
        _lastInputTimestamp = 0;
    }

    /// <summary>
    /// Requiring end &gt;= start rejects timestamps that run backwards.
    /// </summary>
    private static bool IsWithinWindow(long start, long end) =>
        end >= start && end - start <= DuplicateWindowMilliseconds;

    private bool MatchesExpectedDuplicate(string text) =>
        _expectedDuplicate is not null
        && _duplicateOffset + text.Length <= _expectedDuplicate.Length
        && _expectedDuplicate.AsSpan(_duplicateOffset, text.Length).SequenceEqual(text.AsSpan());

    private static bool TryGetRepeatedHalf(string text, out string half)
    {
        half = string.Empty;
        // Requiring at least 4 characters leaves two per half, so "aa" is never collapsed to "a".
        if (text.Length < 4 || text.Length % 2 != 0)
            return false;

        var midpoint = text.Length / 2;
        if (!text.AsSpan(0, midpoint).SequenceEqual(text.AsSpan(midpoint)))
            return false;

        half = text[..midpoint];
        return true;
    }
}
