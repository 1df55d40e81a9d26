using Avalonia.Threading;

namespace MultiGitGui.App.Services;

/// <summary>
/// Runs an action on the UI thread, inline when already there.
/// </summary>
public static class UiThread
{
    /// <summary>
    /// Already on the UI thread, the action finishes before Post returns; from other threads it
    /// runs later.
    /// </summary>
    public static void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }

        Dispatcher.UIThread.Post(action);
    }
}
