using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace MultiGitGui.DiffTool.Viewer;

/// <summary>
/// A read-only text file view. A toolbar holds the file name, a word-wrap toggle and
/// the theme button. Below it, the numbered lines are listed in a monospace font, and
/// a status bar shows the status text and an optional notice.
/// </summary>
public partial class TextViewerView : UserControl
{
    public TextViewerView()
    {
        InitializeComponent();
        // DataContext is often still unset during construction, so the shared Loc.Instance is the
        // usual source; the theme button is created once and not rebuilt when DataContext changes.
        ThemeHost.Content = ToolWindowChrome.CreateThemeButton((DataContext as TextViewerViewModel)?.Localization ?? MultiGitGui.Ui.Localization.Loc.Instance);
    }
}
