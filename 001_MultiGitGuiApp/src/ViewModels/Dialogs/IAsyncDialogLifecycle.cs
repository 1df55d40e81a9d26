namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>A dialog that loads once it is shown and has background work to stop when it closes.</summary>
public interface IAsyncDialogLifecycle
{
    /// <summary>Starts loading; the token is cancelled when the dialog completes first.</summary>
    Task OnShownAsync(CancellationToken cancellationToken);

    void CancelAsyncWork();

    /// <summary>Called as the dialog completes, before its result is delivered.</summary>
    void CompleteAsyncWork();
}
