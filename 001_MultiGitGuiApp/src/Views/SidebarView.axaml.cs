using System.Linq;
using Avalonia.Controls;
using MultiGitGui.App.ViewModels;

namespace MultiGitGui.App.Views;

/// <summary>
/// The workspace tree. The single selection follows <see cref="WorkspaceSidebarViewModel.SelectedNode"/>
/// through its binding; the whole multi-selection is handed to the model, which turns it into the scope.
/// </summary>
public partial class SidebarView : UserControl
{
    public SidebarView()
    {
        InitializeComponent();
    }

    private void OnTreeSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is WorkspaceSidebarViewModel model)
        {
            model.OnSelectionChanged(Tree.SelectedItems.OfType<SidebarNodeViewModel>().ToList());
        }
    }
}
