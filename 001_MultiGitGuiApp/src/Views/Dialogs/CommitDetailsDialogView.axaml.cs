/*
 * Handles a double-tap on the dialog's file grid by selecting the tapped row's file change in the
 * view model, then queuing the diff-tool comparison for it.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Models;

namespace MultiGitGui.App.Views.Dialogs;

public partial class CommitDetailsDialogView : UserControl
{
    public CommitDetailsDialogView()
    {
        InitializeComponent();
    }

    private void OnFilesDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not CommitDetailsDialogViewModel model ||
            e.Source is not Control source)
        {
            return;
        }

        // Walks up from the tapped element to its enclosing DataGridRow, falling back to the
        // source itself when it is the row.
        var row = source.GetVisualAncestors().OfType<DataGridRow>().FirstOrDefault() ?? source as DataGridRow;
        if (row?.DataContext is not CommitFileChange file)
        {
            return;
        }

        model.SelectedFile = file;
        if (!model.CompareInDiffToolCommand.CanExecute(null))
        {
            return;
        }

        try
        {
            // Releases pointer capture before the tool launches; any exception from this is
            // ignored.
            e.Pointer.Capture(null);
        }
        catch
        {
        }

        // Runs later at background priority, so CanExecute is checked again before executing.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (model.CompareInDiffToolCommand.CanExecute(null))
            {
                model.CompareInDiffToolCommand.Execute(null);
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
        e.Handled = true;
    }
}
