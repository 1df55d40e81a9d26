/*
 * Manages focus for the search and go-to-line boxes, refreshes scrolling and side bars when the
 * view model changes, and reveals the first difference once a pane has a real size.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using MultiGitGui.Core.Editor;
using MultiGitGui.Ui.Controls;

namespace MultiGitGui.DiffTool.Editor;

public partial class DiffEditorView : UserControl
{
    private void FocusSearchBox()
    {
        // Post queues the focus call to run later on the UI thread instead of inline.
        Dispatcher.UIThread.Post(() => SearchBox.Focus());
    }

    private void FocusGoToLineBox()
    {
        Dispatcher.UIThread.Post(() => GoToLineBox.Focus());
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DiffEditorViewModel.InlineView) && ViewModel is { InlineView: false })
        {
            ScrollPrimaryIntoView(ViewModel.Selection.Caret.ViewLine);
        }

        // These refreshes run on every property change, not just InlineView.
        UpdateLocatorViewport();
        UpdateLineDiffBar();
        RecalculateScrollBars();
    }

    private void OnPaneLoaded(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm) return;

        var target = (Control)sender!;

        void OnSizeChanged(object? s, SizeChangedEventArgs e)
        {
            // Size events that arrive while PrimaryPane still has zero height leave the handler
            // attached for a later event.
            if (PrimaryPane is not { Bounds.Height: > 0 }) return;
            // Detaching before the reveal makes it run once per load.
            target.SizeChanged -= OnSizeChanged;
            vm.RevealFirstDifference(true);
        }

        target.SizeChanged += OnSizeChanged;
    }
}
