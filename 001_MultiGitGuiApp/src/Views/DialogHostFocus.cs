/*
 * Focuses a control on the UI thread at Loaded priority, after layout runs. Non-controls are
 * skipped, and so are controls that are by then detached, hidden or not focusable.
 */
namespace MultiGitGui.App.Views;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

internal static class DialogHostFocus
{
    public static void FocusElement(IInputElement element)
    {
        if (element is not Control control)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (control.IsAttachedToVisualTree()
                && control.IsVisible
                && control.Focusable)
            {
                control.Focus();
            }
        }, DispatcherPriority.Loaded);
    }
}
