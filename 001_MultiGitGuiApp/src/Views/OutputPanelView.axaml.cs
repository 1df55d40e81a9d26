/*
 * Keeps the output list following new rows. The view subscribes to the bound view model's
 * RowAppended event and moves the subscription whenever DataContext changes. On each append it
 * scrolls to the new row, but only when AutoScroll is on and the list is already within 12 units
 * of its bottom.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MultiGitGui.App.ViewModels;

namespace MultiGitGui.App.Views;

public partial class OutputPanelView : UserControl
{
    /// <summary>
    /// Kept so the handler can be detached from the previous model when DataContext changes.
    /// </summary>
    private OutputPanelViewModel? _model;

    public OutputPanelView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_model is not null)
        {
            _model.RowAppended -= OnRowAppended;
        }

        _model = DataContext as OutputPanelViewModel;
        if (_model is not null)
        {
            _model.RowAppended += OnRowAppended;
        }
    }

    private void OnRowAppended(object? sender, OutputEntryViewModel row)
    {
        if (_model?.AutoScroll == true && IsNearBottom())
        {
            // Deferred to Loaded priority so the scroll runs after the list has taken in the
            // appended row.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Rows.ScrollIntoView(row), Avalonia.Threading.DispatcherPriority.Loaded);
        }
    }

    private bool IsNearBottom()
    {
        ScrollViewer? scroller = Rows.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        if (scroller is null)
        {
            // With no ScrollViewer found, this counts as being at the bottom, so scrolling still
            // happens.
            return true;
        }

        // Example: extent 500, viewport 200, offset 295 gives 5 remaining, which counts as near
        // the bottom.
        double remaining = Math.Max(0, scroller.Extent.Height - scroller.Viewport.Height - scroller.Offset.Y);
        return remaining <= 12;
    }
}
