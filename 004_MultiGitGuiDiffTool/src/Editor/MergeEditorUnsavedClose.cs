/*
 * Guards a merge editor window against closing with unsaved edits. Attach hooks the window's
 * Closing event and cancels the close while the view model reports unsaved edits. It then posts a
 * UI-thread callback that shows the unsaved-edits dialog and acts on the choice: discard closes at
 * once, save closes only if the save succeeded, and cancel keeps the window open. Two captured
 * flags are shared across closing events: closeConfirmed lets the reissued Close pass through, and
 * dialogOpen stops repeated close attempts from stacking dialogs.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using MultiGitGui.Ui.ViewModels;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.DiffTool.Editor;

public static class MergeEditorUnsavedClose
{
    public static bool TryCompleteClose(MergeEditorViewModel vm, DiffEditorUnsavedCloseChoice choice) =>
        choice == DiffEditorUnsavedCloseChoice.DiscardExit;

    /// <summary>
    /// Save-and-exit awaits a save and reports its outcome, discard allows closing, and any other
    /// choice, such as Cancel, keeps the window open.
    /// </summary>
    public static async Task<bool> TryCompleteCloseAsync(
        MergeEditorViewModel vm,
        DiffEditorUnsavedCloseChoice choice)
    {
        switch (choice)
        {
            case DiffEditorUnsavedCloseChoice.SaveAndExit:
                return await TrySaveAndCloseAsync(vm);
            case DiffEditorUnsavedCloseChoice.DiscardExit:
                return true;
            default:
                return false;
        }
    }

    private static async Task<bool> TrySaveAndCloseAsync(MergeEditorViewModel vm)
    {
        // With nothing to save, closing is allowed without running the save command.
        if (!vm.HasUnsavedEdits)
        {
            return true;
        }

        if (vm.SaveCommand is { } asyncSave)
        {
            await asyncSave.ExecuteAsync(null);
        }
        else
        {
            vm.SaveCommand.Execute(null);
        }

        // The result comes from the view model's own flag after the save, so a failed save keeps
        // the window open.
        return vm.LastSaveSucceeded;
    }

    public static void Attach(
        Window window,
        Func<MergeEditorViewModel?> getVm,
        ILocalizationService localization)
    {
        // Both flags live in this closure, so they persist across every Closing event of this one
        // window.
        var closeConfirmed = false;
        var dialogOpen = false;

        window.Closing += (_, e) =>
        {
            if (closeConfirmed)
            {
                return;
            }

            var vm = getVm();
            if (vm is null || !vm.HasUnsavedEdits)
            {
                return;
            }

            // The Closing handler cannot await, so the close is cancelled here and the posted
            // callback decides whether to call Close again.
            e.Cancel = true;
            // A second close request while the dialog is showing is cancelled without opening
            // another dialog.
            if (dialogOpen)
            {
                return;
            }

            dialogOpen = true;
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    // The state is re-read because edits may have been saved or cleared between
                    // the cancel and this callback running.
                    var current = getVm();
                    if (current is null || !current.HasUnsavedEdits)
                    {
                        closeConfirmed = true;
                        window.Close();
                        return;
                    }

                    var choice = await UnsavedEditsDialog.ShowAsync(
                        window,
                        localization,
                        "DiffEditorUnsavedTitle",
                        "DiffToolMergeUnsaved",
                        "DiffToolMergeSaveClose",
                        "DiffToolMergeDiscardClose");
                    if (choice == DiffEditorUnsavedCloseChoice.Cancel)
                    {
                        return;
                    }

                    if (choice == DiffEditorUnsavedCloseChoice.DiscardExit)
                    {
                        // Discarding records exit code 1 before the confirmed close.
                        DiffToolApp.ProgramExitCode = 1;
                        closeConfirmed = true;
                        window.Close();
                        return;
                    }

                    // If the save fails, closeConfirmed stays false and the window stays open.
                    if (choice == DiffEditorUnsavedCloseChoice.SaveAndExit
                        && await TryCompleteCloseAsync(current, choice))
                    {
                        closeConfirmed = true;
                        window.Close();
                    }
                }
                finally
                {
                    // This is reset in finally so a later close attempt can show the dialog again,
                    // even if the dialog or the save throws.
                    dialogOpen = false;
                }
            });
        };
    }
}
