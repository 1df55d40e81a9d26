namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>A view model the dialog service can show: it reports its result through Completed.</summary>
public interface IDialogViewModel
{
    /// <summary>Set by the dialog service while the dialog is shown; invoked with the result.</summary>
    Action<object?>? Completed { get; set; }

    /// <summary>Asks the dialog to close as cancelled (Escape, window closing).</summary>
    void RequestCancel();
}
