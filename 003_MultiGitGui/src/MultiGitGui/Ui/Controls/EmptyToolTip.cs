using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MultiGitGui.Ui.Controls;

/// <summary>
/// Keeps tooltips whose tip is null or blank text from opening as an empty box, for instance a
/// localized tooltip whose text is empty in the active language.
/// </summary>
public static class EmptyToolTip
{
    private static bool _registered;

    /// <summary>Installs the class handler once per process.</summary>
    public static void Register()
    {
        if (_registered)
            return;

        _registered = true;
        ToolTip.ToolTipOpeningEvent.AddClassHandler<Control>(OnToolTipOpening);
    }

    private static void OnToolTipOpening(Control control, CancelRoutedEventArgs e)
    {
        if (ToolTip.GetTip(control) is null || ToolTip.GetTip(control) is string text && string.IsNullOrWhiteSpace(text))
            e.Cancel = true;
    }
}
