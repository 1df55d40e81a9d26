/*
 * Turns keys and double-taps into view-model commands: Enter in the query box runs SearchCommand,
 * and a double-tap or Enter on the hit list runs ActivateHitCommand with the selected hit.
 */
using Avalonia.Controls;
using Avalonia.Input;
using MultiGitGui.App.ViewModels;

namespace MultiGitGui.App.Views;

/// <summary>
/// Enter in the query box searches; double-click or Enter on a hit opens it.
/// </summary>
public partial class SearchView : UserControl
{
    public SearchView()
    {
        InitializeComponent();
    }

    private void OnQueryKeyDown(object? sender, KeyEventArgs e)
    {
        // CanExecute is checked first, so Enter while a search cannot run stays unhandled.
        if (e.Key == Key.Enter && DataContext is SearchViewModel model && model.SearchCommand.CanExecute(null))
        {
            model.SearchCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnHitDoubleTapped(object? sender, TappedEventArgs e) => ActivateSelected(sender);

    private void OnHitKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter stays unhandled when nothing was activated, so the list can still use it.
            e.Handled = ActivateSelected(sender);
        }
    }

    private bool ActivateSelected(object? sender)
    {
        // Needs both a selected hit and the search model; otherwise nothing runs.
        if (sender is not ListBox { SelectedItem: SearchHitViewModel hit } || DataContext is not SearchViewModel model)
        {
            return false;
        }

        model.ActivateHitCommand.Execute(hit);
        return true;
    }
}
