/*
 * Keeps a Blame header grid's columns and width in step with BlameViewLayout through an attached
 * IsEnabled property on Grid. Turning the property on subscribes the grid to
 * BlameViewLayout.Changed and applies the layout at once. Turning it off removes the subscription,
 * its stored state and the visual-tree hooks. While enabled, leaving the visual tree only
 * unsubscribes and keeps the state, and rejoining resubscribes and reapplies. Per-grid state lives
 * in a weak table so it does not by itself keep a grid alive.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace MultiGitGui.App.Views;

/// <summary>
/// Syncs the Blame header grid when <see cref="BlameViewLayout.Changed"/> fires.
/// </summary>
public static class BlameColumnSync
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<Grid, bool>(
            "IsEnabled",
            typeof(BlameColumnSync));

    private static readonly ConditionalWeakTable<Grid, AttachState> States = new();

    static BlameColumnSync()
    {
        IsEnabledProperty.Changed.AddClassHandler<Grid>(
            (grid, e) => OnIsEnabledChanged(grid, e));
    }

    public static bool GetIsEnabled(AvaloniaObject element)
        => element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(AvaloniaObject element, bool value)
        => element.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(Grid grid, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            Attach(grid);
        }
        else
        {
            DetachFully(grid);
        }
    }

    private static void Attach(Grid grid)
    {
        // A grid already known here only needs its subscription restored, and reapplying catches
        // layout changes missed while it was unsubscribed. Visual-tree hooks were added on first
        // attach and are not added twice.
        if (States.TryGetValue(grid, out var existing))
        {
            if (!existing.IsSubscribed)
            {
                BlameViewLayout.Changed += existing.Handler;
                existing.IsSubscribed = true;
                Apply(grid);
            }

            return;
        }

        EventHandler handler = (_, _) => Apply(grid);
        var state = new AttachState { Handler = handler, IsSubscribed = true };
        States.Add(grid, state);

        BlameViewLayout.Changed += handler;
        Apply(grid);
        grid.AttachedToVisualTree += OnGridAttached;
        grid.DetachedFromVisualTree += OnGridDetached;
    }

    private static void DetachFully(Grid grid)
    {
        if (States.TryGetValue(grid, out var state))
        {
            if (state.IsSubscribed)
            {
                BlameViewLayout.Changed -= state.Handler;
                state.IsSubscribed = false;
            }

            States.Remove(grid);
        }

        // The visual-tree hooks are removed even when no state existed; removing a handler that
        // was never added does nothing.
        grid.AttachedToVisualTree -= OnGridAttached;
        grid.DetachedFromVisualTree -= OnGridDetached;
    }

    private static void OnGridAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        if (sender is not Grid grid || !GetIsEnabled(grid))
        {
            return;
        }

        if (States.TryGetValue(grid, out var state))
        {
            if (!state.IsSubscribed)
            {
                BlameViewLayout.Changed += state.Handler;
                state.IsSubscribed = true;
                Apply(grid);
            }
        }
        else if (!States.TryGetValue(grid, out _))
        {
            Attach(grid);
        }
    }

    private static void OnGridDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        if (sender is not Grid grid)
        {
            return;
        }

        // Only the subscription is dropped; the state stays so OnGridAttached can reuse the same
        // handler.
        if (States.TryGetValue(grid, out var state) && state.IsSubscribed)
        {
            BlameViewLayout.Changed -= state.Handler;
            state.IsSubscribed = false;
        }
    }

    private static void Apply(Grid grid)
    {
        // When the caller lacks access to the grid, the work is posted to the UI thread at
        // background priority. If the caller is already the UI thread and still lacks access, the
        // update is skipped instead.
        if (!grid.CheckAccess())
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                return;
            }

            Dispatcher.UIThread.Post(
                () => Apply(grid),
                DispatcherPriority.Background);
            return;
        }

        try
        {
            // Exactly five columns are updated in place, and any other non-empty set is replaced
            // by fresh definitions. An empty grid keeps its columns but still gets the total
            // width.
            if (grid.ColumnDefinitions.Count == 5)
            {
                BlameViewLayout.ApplyTo(grid.ColumnDefinitions);
            }
            else if (grid.ColumnDefinitions.Count > 0)
            {
                var replacement = BlameViewLayout.CreateColumnDefinitions();
                grid.ColumnDefinitions.Clear();
                foreach (var column in replacement)
                {
                    grid.ColumnDefinitions.Add(column);
                }
            }

            grid.Width = BlameViewLayout.TotalWidth;
        }
        catch (InvalidOperationException)
        {
        }
    }

    private sealed class AttachState
    {
        public EventHandler? Handler;
        public bool IsSubscribed;
    }
}
