using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using MultiGitGui.App.ViewModels;

namespace MultiGitGui.App.Views;

public partial class SparseCheckoutDialog : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; behaviour comes from bindings to SparseCheckoutDialogViewModel.
    /// </summary>
    public SparseCheckoutDialog()
    {
        InitializeComponent();
    }
}
