using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace MultiGitGui.App.Views;

/// <summary>
/// Applies the repository's explicit dialog focus contract after the initial
/// layout pass. Tab-stop controls remain reachable, while the intended first
/// field receives deterministic ownership and edit text is fully selected.
/// </summary>
internal static class DialogFocus
{
    /// <summary>
    /// Posting at Loaded priority defers the search until after the initial layout pass, when the
    /// visual tree and visibility are settled.
    /// </summary>
    public static void FocusPreferred(Control root)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var controls = root.GetVisualDescendants().OfType<Control>().ToList();
            // A visible, focusable control with the "preferredFocus" class wins over tab order;
            // the first in visual-tree order is taken if several match.
            var preferred = controls.FirstOrDefault(control =>
                control.Classes.Contains("preferredFocus") &&
                control.IsVisible &&
                control.Focusable);
            if (preferred != null)
            {
                preferred.Focus(NavigationMethod.Unspecified);
                if (preferred is TextBox editor &&
                    editor.Classes.Contains("selectAllOnFocus"))
                {
                    editor.SelectAll();
                }
                return;
            }
            // Without a preferred control, the first visible focusable tab stop gets focus; if
            // none exists, focus is left unchanged.
            controls.FirstOrDefault(control =>
                control.IsVisible &&
                control.Focusable &&
                control.IsTabStop)?.Focus(NavigationMethod.Unspecified);
        }, DispatcherPriority.Loaded);
    }
}
