/*
 * Intercepts a window's closing to prompt about unsaved diff edits. Attach cancels each close
 * attempt while the view model reports unsaved edits and posts the dialog to the UI thread, with
 * its closures sharing closeConfirmed and dialogOpen flags. Once the chosen action succeeds,
 * closeConfirmed lets the reissued Close pass straight through the handler.
 */
using Avalonia.Controls;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.DiffTool.Editor;

public static class DiffEditorUnsavedClose
{
    /// <summary>
    /// Returns true only for a discard, or for a save that is allowed and leaves no unsaved edits;
    /// Cancel and a save that cannot run both return false, which keeps the window open.
    /// </summary>
    public static bool TryCompleteClose(DiffEditorViewModel vm, DiffEditorUnsavedCloseChoice choice) =>
        choice switch
        {
            DiffEditorUnsavedCloseChoice.SaveAndExit when vm.CanSave => TrySaveAndClose(vm),
            DiffEditorUnsavedCloseChoice.DiscardExit => true,
            _ => false
        };

    /// <summary>
    /// A dialog dismissed without a button click, or a click that carries no choice, resolves to
    /// Cancel.
    /// </summary>
    public static DiffEditorUnsavedCloseChoice ResolveCloseChoice(
        bool buttonClicked,
        DiffEditorUnsavedCloseChoice? buttonChoice) =>
        buttonClicked && buttonChoice is { } choice
            ? choice
            : DiffEditorUnsavedCloseChoice.Cancel;

    public static void Attach(
        Window window,
        Func<DiffEditorViewModel?> getVm,
        ILocalizationService localization)
    {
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

            // The close is cancelled even while a dialog is already open, so repeated close
            // requests are swallowed instead of slipping past the prompt.
            e.Cancel = true;
            if (dialogOpen)
            {
                return;
            }

            dialogOpen = true;
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    // The view model is read again because the edits may have been saved or
                    // discarded between the close request and the moment the posted work runs.
                    var current = getVm();
                    if (current is null || !current.HasUnsavedEdits)
                    {
                        closeConfirmed = true;
                        window.Close();
                        return;
                    }

                    var choice = await UnsavedEditsDialog.ShowAsync(window, localization);
                    if (choice == DiffEditorUnsavedCloseChoice.Cancel)
                    {
                        return;
                    }

                    if (TryCompleteClose(current, choice))
                    {
                        closeConfirmed = true;
                        window.Close();
                    }
                }
                finally
                {
                    // Resetting the flag in finally lets a later close reopen the dialog after a
                    // Cancel, a failed save or an exception.
                    dialogOpen = false;
                }
            });
        };
    }

    /// <summary>
    /// Reports success by checking HasUnsavedEdits right after Execute returns.
    /// </summary>
    private static bool TrySaveAndClose(DiffEditorViewModel vm)
    {
        vm.SaveCommand.Execute(null);
        return !vm.HasUnsavedEdits;
    }
}
