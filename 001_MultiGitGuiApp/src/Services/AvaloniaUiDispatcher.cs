using Avalonia.Threading;
using MultiGitGui.App.ViewModels;
using MultiGitGui.Ui.ViewModels;

namespace MultiGitGui.App.Services;

/// <summary>
/// Avalonia-backed implementation of <see cref="IUiDispatcher"/>.
///
/// Runs the action inline when already on the UI thread, otherwise posts it
/// to the Avalonia UI thread, so view models need no direct Avalonia
/// references.
/// </summary>
internal sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    /// <summary>
    /// Already on the UI thread, the action finishes before Post returns; from any other thread it
    /// is queued to run later on the UI thread.
    /// </summary>
    public void Post(System.Action action)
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
