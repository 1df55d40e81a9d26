/*
 * Avalonia user control whose code-behind only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace MultiGitGui.App.Views;

public partial class RefsView : UserControl
{
    public RefsView()
    {
        InitializeComponent();
    }
}
