/*
 * Loads the window's XAML and closes the window with whatever result its view model raises through
 * RequestClose.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MultiGitGui.Ui.ViewModels;

namespace MultiGitGui.Ui.Views;

public partial class GerritConnectionWindow : Window
{
    public GerritConnectionWindow()
    {
        AvaloniaXamlLoader.Load(this);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Close(result) hands the view model's result to any caller awaiting ShowDialog.
        if (DataContext is GerritConnectionWindowViewModel viewModel)
            viewModel.RequestClose += result => Close(result);
    }
}
