/*
 * Retries on each target resize until the chosen diff pane has positive height, then detaches and
 * asks the bound view model to reveal the first difference.
 */
using System;
using Avalonia.Controls;
using MultiGitGui.Ui.Controls;

namespace MultiGitGui.Ui.Views;

public partial class DiffView : UserControl
{
    // Waits until the active pane has a real height, then reveals the first difference once.
    private void RevealFirstDifferenceOnceSized(Control target)
    {
        void OnTargetSizeChanged(object? sender, EventArgs e)
        {
            // Without a bound view model this falls back to the locator pane.
            AlignedDiffView? pane = _boundViewModel?.UsesWorktreeSession ?? false
                ? CurrentWorktreePane()
                : ActiveLocatorPane();
            if (pane is null || pane.Bounds.Height <= 0d)
            {
                return;
            }

            // Detaching first stops later resizes from revealing again.
            target.SizeChanged -= OnTargetSizeChanged;
            _boundViewModel?.RevealFirstDifference();
        }

        target.SizeChanged += OnTargetSizeChanged;
    }
}
