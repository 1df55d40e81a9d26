/*
 * Restores a window's saved size, maximized state and position from a per-kind store entry, and
 * writes them back when the window closes. The constructor applies size and maximized state at
 * once with _applying set, and with a store it hooks Opened and Closed. Opened, or
 * RestorePositionIfNeeded for an attached window, moves the window and starts listening for
 * property and position changes. Each change seen in the normal state refreshes the remembered
 * normal bounds. On close the entry for the kind is replaced through the store's Update.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Storage;
using MultiGitGui.Ui.Helpers;

namespace MultiGitGui.DiffTool;

/// <summary>
/// Restores and persists a diff tool window's width, height, position, and maximized state
/// (Core-only Update; the suppression flag prevents WindowState-driven change storms).
/// </summary>
internal sealed class WindowPlacementBehavior
{
    /// <summary>
    /// Keyed weakly by window, so an entry does not keep its window alive; only windows with a
    /// store are added here, and OnClosed removes them.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, WindowPlacementBehavior> Attached = new();

    private readonly Window _window;

    private readonly IDiffToolWindowStore? _store;

    private readonly string _kind;

    /// <summary>
    /// Saved position read at construction; X and Y are either both set or both null, because an
    /// entry with only one coordinate is treated as having no position.
    /// </summary>
    private readonly int? _restoreX;

    private readonly int? _restoreY;

    private double _normalWidth;

    private double _normalHeight;

    private int? _normalX;

    private int? _normalY;

    /// <summary>
    /// Last state other than Minimized, so closing while minimized still records whether the window
    /// was maximized before.
    /// </summary>
    private WindowState _lastNonMinimized;

    /// <summary>
    /// True while this class sets window properties itself, so OnPropertyChanged ignores the
    /// changes it causes.
    /// </summary>
    private bool _applying;

    private bool _propertyChangedHooked;

    /// <summary>Attaches placement tracking to <paramref name="window"/> for the given tool-window <paramref name="kind"/>.</summary>
    public static void Attach(
        Window window,
        IDiffToolWindowStore? store,
        string kind,
        double fallbackWidth,
        double fallbackHeight,
        double minWidth,
        double minHeight)
    {
        var behavior = new WindowPlacementBehavior(window, store, kind, fallbackWidth, fallbackHeight, minWidth, minHeight);
        // Without a store the window still gets its fallback size and minimums, but it is not
        // registered, so RestorePositionIfNeeded does nothing for it.
        if (store is not null)
        {
            Attached.Add(window, behavior);
        }
    }

    /// <summary>Restores the saved position of an attached window and starts tracking its changes.</summary>
    public static void RestorePositionIfNeeded(Window window)
    {
        if (Attached.TryGetValue(window, out var behavior))
        {
            behavior.RestorePosition();
            behavior.HookPropertyChanged();
        }
    }

    private void HookPropertyChanged()
    {
        // Both OnOpened and RestorePositionIfNeeded can reach this; the flag keeps the handlers
        // from being added twice.
        if (_propertyChangedHooked)
        {
            return;
        }

        _propertyChangedHooked = true;
        _window.PropertyChanged += OnPropertyChanged;
        // Position is no styled property, so a move alone reaches only this event.
        _window.PositionChanged += (_, _) => CaptureIfNormal();
    }

    private WindowPlacementBehavior(
        Window window,
        IDiffToolWindowStore? store,
        string kind,
        double fallbackWidth,
        double fallbackHeight,
        double minWidth,
        double minHeight)
    {
        _window = window;
        _store = store;
        _kind = kind;

        var placement = store?.GetPlacement(kind);
        // Each dimension falls back on its own: a saved Width of 0 with Height 700 and fallbacks
        // 1000x800 gives 1000x700.
        var width = placement is { Width: > 0 } ? placement.Width : fallbackWidth;
        var height = placement is { Height: > 0 } ? placement.Height : fallbackHeight;
        var maximized = placement?.Maximized == true;
        // Example: a saved X of 40 with a null Y yields no restore point, so the window starts
        // centered.
        int? restoreX = placement is { X: not null, Y: not null } ? placement.X : null;
        int? restoreY = placement is { X: not null, Y: not null } ? placement.Y : null;

        _applying = true;
        try
        {
            window.Width = width;
            window.Height = height;
            window.MinWidth = minWidth;
            window.MinHeight = minHeight;
            window.WindowStartupLocation = restoreX is not null && restoreY is not null
                ? WindowStartupLocation.Manual
                : WindowStartupLocation.CenterScreen;
            if (maximized)
            {
                window.WindowState = WindowState.Maximized;
            }
        }
        finally
        {
            _applying = false;
        }

        _normalWidth = width;
        _normalHeight = height;
        _restoreX = restoreX;
        _restoreY = restoreY;
        _normalX = restoreX;
        _normalY = restoreY;
        _lastNonMinimized = maximized ? WindowState.Maximized : WindowState.Normal;

        if (store is null)
        {
            return;
        }

        // The position itself is applied in OnOpened, not here; only size, minimums, startup
        // location and maximized state are set before the window opens.
        window.Closed += OnClosed;
        window.Opened += OnOpened;
    }

    private void OnOpened(object? sender, System.EventArgs e)
    {
        _window.Opened -= OnOpened;
        RestorePosition();
        HookPropertyChanged();
    }

    private void RestorePosition()
    {
        if (_restoreX is null || _restoreY is null)
        {
            return;
        }

        // A maximized or full-screen window keeps its state; the saved normal position is not
        // applied over it.
        if (_window.WindowState is WindowState.Maximized or WindowState.FullScreen)
        {
            return;
        }

        // When WindowPlacementFit yields no position, the window is centered instead of being
        // placed at the saved point.
        if (WindowPlacementFit.TryRestorePosition(_window, _restoreX, _restoreY) is not { } position)
        {
            _window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }

        try
        {
            _applying = true;
            _window.WindowStartupLocation = WindowStartupLocation.Manual;
            _window.Position = position;
        }
        catch
        {
            // Leave fallback startup location in place if the backend rejects the move.
        }
        finally
        {
            _applying = false;
        }
    }

    private void OnClosed(object? sender, System.EventArgs e)
    {
        _window.Closed -= OnClosed;
        _window.Opened -= OnOpened;
        if (_propertyChangedHooked)
        {
            _window.PropertyChanged -= OnPropertyChanged;
        }

        // Removed before the store check so the weak table holds no closed windows.
        Attached.Remove(_window);
        if (_store is null)
        {
            return;
        }

        // Takes one last normal-state snapshot before saving, in case the final move or resize
        // raised no event.
        CaptureIfNormal();
        // Full screen is saved as maximized, because the stored entry only has a maximized flag.
        var maximized = _lastNonMinimized is WindowState.Maximized or WindowState.FullScreen;
        var width = _normalWidth;
        var height = _normalHeight;
        var x = _normalX;
        var y = _normalY;

        var kind = _kind;
        // The lambda reads locals copied above rather than fields; width and height are rounded to
        // whole pixels, while X and Y stay null when no position was ever captured.
        _store.Update(settings => settings.Windows[kind] = new DiffToolWindowPlacement
        {
            Width = System.Math.Round(width),
            Height = System.Math.Round(height),
            X = x,
            Y = y,
            Maximized = maximized,
        });
    }

    private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (_applying)
        {
            return;
        }

        // Matched by property name; a state change is handled here and returns, so Width, Height
        // and Position are checked only for other properties.
        if (e.Property.Name == nameof(Window.WindowState))
        {
            var state = _window.WindowState;
            if (state != WindowState.Minimized)
            {
                _lastNonMinimized = state;
            }

            // Maximizing/restoring toggles the Width/Height/Position setters, which would otherwise
            // clobber the remembered normal bounds with maximized metrics. Only capture when the
            // window is genuinely in the normal state.
            CaptureIfNormal();
            return;
        }

        if (e.Property.Name is nameof(Window.Width) or nameof(Window.Height) or nameof(Window.Position))
        {
            CaptureIfNormal();
        }
    }

    private void CaptureIfNormal()
    {
        try
        {
            // Only normal-state bounds are kept, so restoring from maximized reopens at the
            // previous normal size and position. A closed window reads as (0, 0), so the bounds
            // captured while it was shown stand.
            if (_window.WindowState != WindowState.Normal || !_window.IsVisible)
            {
                return;
            }

            _normalWidth = _window.Width;
            _normalHeight = _window.Height;
            var position = _window.Position;
            _normalX = position.X;
            _normalY = position.Y;
        }
        catch
        {
            // ignored
        }
    }
}
