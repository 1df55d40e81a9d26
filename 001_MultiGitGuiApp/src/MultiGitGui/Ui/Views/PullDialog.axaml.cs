using Avalonia;
using Avalonia.Controls;

namespace MultiGitGui.Ui.Views;

/// <summary>
/// Code-behind for the pull options dialog view.
/// </summary>
public partial class PullDialog : UserControl
{
    public PullDialog()
    {
        // Loads the paired XAML markup; without it the dialog renders empty.
        InitializeComponent();
    }
}
