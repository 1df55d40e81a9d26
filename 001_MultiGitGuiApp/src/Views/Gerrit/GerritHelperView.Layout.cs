using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MultiGitGui.App.Views.Gerrit;

/// <summary>
/// The view's construction and the builders its markup templates use.
/// </summary>
public partial class GerritHelperView : UserControl
{
    public static readonly Func<IServiceProvider, object> QueryListItemBuilder = GerritHelperBuilders.BuildRootGrid;
    public static readonly Func<IServiceProvider, object> BatchCheckBoxBuilder = GerritHelperBuilders.BuildBatchCheckBox;
    public static readonly Func<IServiceProvider, object> ActionButtonsBuilder = GerritHelperBuilders.BuildActionButtons;
    public static readonly Func<IServiceProvider, object> VotesPanelBuilder = GerritHelperBuilders.BuildVotesPanel;

    public GerritHelperView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The delete button sits inside a query list entry: its press and click stay with the button,
    /// so deleting a query does not also pick it.
    /// </summary>
    private void OnDeleteSavedQueryPointerPressed(object? sender, PointerPressedEventArgs e) => e.Handled = true;

    private void OnDeleteSavedQueryClick(object? sender, RoutedEventArgs e) => e.Handled = true;
}
